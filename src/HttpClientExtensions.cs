using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace ADImporter
{
    /// <summary>
    /// The DELETE counterpart of PostAsJsonAsync.
    /// </summary>
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Sends a DELETE whose body is value as JSON.
        /// </summary>
        public static Task<HttpResponseMessage> DeleteAsJsonAsync<T>(this HttpClient client, string requestUri, T value)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
            request.Content = new ObjectContent<T>(value, new JsonMediaTypeFormatter());
            return client.SendAsync(request);
        }
    }
}
