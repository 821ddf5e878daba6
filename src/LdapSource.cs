using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace ADImporter
{
    /// <summary>
    /// Users of an Active Directory, read over LDAP with a simple bind and paged searches.
    /// </summary>
    public class LdapSource : IImportSource
    {
        /// <summary>
        /// Active Directory returns at most 1000 entries a page.
        /// </summary>
        private const int PageSize = 1000;

        private readonly string filter;
        private LdapConnection connection;

        public AdConfig Config { get; set; }

        public LdapSource(string filter)
        {
            this.filter = filter;
        }

        /// <summary>
        /// Binds to Config.Domain; a refused bind or an unreachable server throws ConnectionException.
        /// </summary>
        public void Connect()
        {
            try
            {
                connection = new LdapConnection(new LdapDirectoryIdentifier(Config.Domain),
                                                Config.CredentialsAD.ToNetworkCredential(), AuthType.Basic);
                connection.SessionOptions.ProtocolVersion = 3;
                connection.Bind();
            }
            catch (LdapException ex)
            {
                throw new ConnectionException(string.Format("Cannot connect to {0}", Config.Domain), ex);
            }
        }

        /// <summary>
        /// One user per entry under Config.Directory that the filter matches, all pages read.
        /// </summary>
        public List<ImportedUser> LoadUsers()
        {
            List<ImportedUser> users = new List<ImportedUser>();
            SearchRequest request = new SearchRequest(Config.Directory, filter, SearchScope.Subtree);
            PageResultRequestControl paging = new PageResultRequestControl(PageSize);
            request.Controls.Add(paging);

            while (true)
            {
                SearchResponse response = (SearchResponse)connection.SendRequest(request);
                foreach (SearchResultEntry entry in response.Entries)
                {
                    ImportedUser user = new ImportedUser();
                    user.Login = Config.UsernamePrefix + Value(entry, "sAMAccountName");
                    user.Email = Value(entry, "mail");
                    user.GivenName = Value(entry, "givenName");
                    user.Surname = Value(entry, "sn");
                    user.Department = Value(entry, Config.DepartmentAttribute);
                    user.Pin = Value(entry, Config.PinAttribute);
                    byte[] guid = (byte[])entry.Attributes["objectGUID"].GetValues(typeof(byte[]))[0];
                    user.Guid = new Guid(guid).ToString();
                    user.UserAccountControl = Value(entry, "userAccountControl");
                    users.Add(user);
                }

                PageResultResponseControl page = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (page == null || page.Cookie.Length == 0) break;
                paging.Cookie = page.Cookie;
            }
            return users;
        }

        public string Identifier(ImportedUser user)
        {
            return user.Guid;
        }

        public void Dispose()
        {
            if (connection != null) connection.Dispose();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Config.Domain, Config.Directory);
        }

        /// <summary>
        /// The first value of the attribute, or null when no attribute is named or the entry lacks it.
        /// </summary>
        private static string Value(SearchResultEntry entry, string attribute)
        {
            if (string.IsNullOrEmpty(attribute) || !entry.Attributes.Contains(attribute)) return null;
            return (string)entry.Attributes[attribute].GetValues(typeof(string))[0];
        }
    }
}
