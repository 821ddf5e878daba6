/*
 * Tests the preview and Synchronize on the sample directory against the cloud API at
 * CLOUD_API_URL, which keeps one user list per Basic login. Each test starts from a fresh login,
 * so every test sees only the users it creates. Preview rebuilds Program's rows as sorted "name:
 * status" strings. Get and Post call the API directly to seed or inspect a login's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace ADImporter.Tests
{
    /// <summary>
    /// Preview and Synchronize on the sample directory against the cloud API stand-in; each test has
    /// its own cloud login, so its own company account.
    /// </summary>
    public class CloudTests
    {
        /// <summary>
        /// Used as the complete request URI by Get and Post, so it must name the UserImport
        /// endpoint itself.
        /// </summary>
        static readonly string url = Environment.GetEnvironmentVariable("CLOUD_API_URL");

        [Fact]
        public void PreviewListsTheDirectoryUsersAsNew()
        {
            // A fresh login has an empty cloud list, so every directory user is New, and the user
            // disabled in the directory shows New/Disabled.
            Assert.Equal(new[] { "Anna Smith: New/Disabled", "John Doe: New" }, Preview(Importer(NewLogin())));
        }

        [Fact]
        public void SynchronizeCreatesTheUsers()
        {
            string login = NewLogin();
            UserImporter importer = Importer(login);
            // The comparison must run first, because Synchronize sends what it decided.
            Preview(importer);
            importer.Synchronize();

            IList<UserSync> cloud = Get(login);
            Assert.Equal(new[] { "anna.smith@corp.example.test", "john.doe@corp.example.test" }, cloud.Select(u => u.Email).OrderBy(e => e));
            Assert.All(cloud, u => Assert.True(Guid.TryParse(u.ActiveDirectoryId, out _)));
            // A new importer on the same login now finds each user by ActiveDirectoryId, so
            // nothing is left to change.
            Assert.Equal(new[] { "Anna Smith: Unchanged/Disabled", "John Doe: Unchanged" }, Preview(Importer(login)));
        }

        [Fact]
        public void RemovedUserIsDisabledOrDeleted()
        {
            string login = NewLogin();
            // A random ActiveDirectoryId matches no directory entry, so this user counts as
            // removed from the directory.
            Post(login, new UserSync { GivenName = "Old", Surname = "User", Email = "old.user@corp.example.test",
                                       ActiveDirectoryId = Guid.NewGuid().ToString(), IsEnabled = true });

            UserImporter keep = Importer(login);
            Assert.Contains("Old User: Disabled", Preview(keep));
            keep.Synchronize();
            Assert.False(Get(login).Single(u => u.GivenName == "Old").IsEnabled);

            // With DeleteUsers, the same unmatched user is deleted instead of being kept as
            // disabled.
            UserImporter delete = Importer(login, c => c.DeleteUsers = true);
            Preview(delete);
            delete.Synchronize();
            Assert.DoesNotContain(Get(login), u => u.GivenName == "Old");
        }

        [Fact]
        public void CloudUserWithTheSameEmailIsMergedOnlyWhenAsked()
        {
            string login = NewLogin();
            // Same Email as a directory user, but no ActiveDirectoryId, so only an Email match can
            // link them.
            Post(login, new UserSync { GivenName = "Johnny", Surname = "Doe", Email = "john.doe@corp.example.test", IsEnabled = true });
            string id = Get(login).Single().Id;

            UserImporter separate = Importer(login);
            Assert.Contains("John Doe: New", Preview(separate));
            // The API refuses a new user whose Email another user already has, so the existing
            // cloud user stays untouched.
            separate.Synchronize();
            UserSync johnny = Get(login).Single(u => u.Email == "john.doe@corp.example.test");
            Assert.Equal("Johnny", johnny.GivenName);
            Assert.Null(johnny.ActiveDirectoryId);

            // With MergeAccounts, the cloud user is matched by Email and keeps its cloud Id while
            // taking the directory values.
            UserImporter merge = Importer(login, c => c.MergeAccounts = true);
            Assert.Contains("John Doe: Updated", Preview(merge));
            merge.Synchronize();
            UserSync john = Get(login).Single(u => u.Email == "john.doe@corp.example.test");
            Assert.Equal(id, john.Id);
            Assert.Equal("John", john.GivenName);
            Assert.NotNull(john.ActiveDirectoryId);
        }

        [Fact]
        public void RefusedCloudLoginFailsThePreview()
        {
            // The API answers 401 to an empty login. Import reads only the directory and succeeds,
            // while the cloud read in TestImportSync fails.
            UserImporter importer = Importer("");
            IList<ImportedUser> imported = importer.Import();

            Assert.ThrowsAny<Exception>(() => importer.TestImportSync(imported));
        }

        static string NewLogin()
        {
            return "test-" + Guid.NewGuid();
        }

        static UserImporter Importer(string login, Action<AdConfig> change = null)
        {
            return TestSettings.Importer(c =>
            {
                c.CredentialsC.Login = login;
                if (change != null) change(c);
            });
        }

        /// <summary>
        /// The rows that Program prints, as "GivenName Surname: Status", sorted.
        /// </summary>
        static IList<string> Preview(UserImporter importer)
        {
            IList<UserSync> users = importer.TestImportSync(importer.Import());
            return importer.ConvertUserSyncToUserSyncDG(users, importer.status)
                           .Select(u => u.GivenName + " " + u.Surname + ": " + u.Status).OrderBy(r => r).ToList();
        }

        static HttpClient Client(string login)
        {
            HttpClient client = new HttpClient();
            // The password is arbitrary, because the API uses only the text before the first
            // colon.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes(login + ":password")));
            return client;
        }

        static IList<UserSync> Get(string login)
        {
            return Client(login).GetAsync(url).Result.Content.ReadAsAsync<IList<UserSync>>().Result;
        }

        static void Post(string login, UserSync user)
        {
            UsersPost post = new UsersPost();
            post.Users.Add(user);
            // A refused user still gets a success status, with InvalidUserCount set, so a seeding
            // error only shows up in later assertions.
            Client(login).PostAsJsonAsync(url, post).Result.EnsureSuccessStatusCode();
        }
    }
}
