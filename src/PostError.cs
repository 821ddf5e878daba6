/*
 * One rejected user from a post reply, whose email and message CreateUsersAsync logs.
 */
namespace ADImporter
{
    public class PostError
    {
        public string UserId { get; set; }
        public string UserEmail { get; set; }
        public string ErrorMessage { get; set; }
        public PostError()
        {
        }
    }
}
