/*
 * Synchronizes directory users with a cloud user-import API over HTTP. The constructor builds the
 * LDAP filter and config, and it sets JSON and Basic auth headers on the shared HttpClient. Import
 * then connects, loads and disposes the LDAP source. TestImportSync converts and filters those
 * users, fetches the cloud list and calls CompareImportSync, which fills usersToPost,
 * usersToDelete and status as shared state. Synchronize sends those lists afterwards, so the
 * expected order is Import, TestImportSync, optionally ConvertUserSyncToUserSyncDG with status,
 * then Synchronize.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.DirectoryServices.Protocols;
using NLog;

namespace ADImporter
{
    public class UserImporter
    {
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One HttpClient is shared by every instance, with a timeout of 600 seconds (ten minutes)
        /// for each request.
        /// </summary>
        static HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(600) };

        /// <summary>
        /// The cloud user-import API: CLOUD_API_URL when it is set.
        /// </summary>
        static readonly string cloudApiUrl = Environment.GetEnvironmentVariable("CLOUD_API_URL") ?? "https://cloud.example/api/UserImport";

        /// <summary>
        /// Import disposes this source itself, and every later step reads only its Config.
        /// </summary>
        private LdapSource source;
        /// <summary>
        /// Holds one status text per entry of the list TestImportSync returns, in the same order,
        /// and is rebuilt by each CompareImportSync call.
        /// </summary>
        public List<string> status = new List<string>();
        /// <summary>
        /// CompareImportSync fills both lists and Synchronize sends them. After a compare,
        /// usersToDelete is the same list object as the filtered cloud list.
        /// </summary>
        public IList<UserSync> usersToPost = new List<UserSync>();
        public IList<UserSync> usersToDelete = new List<UserSync>();

        public UserImporter(string domain, string directory, string loginAD, string passwordAD,
                            string department, string pin, string identificationCode, string loginC, string passwordC,
                            bool sendPassword, bool deleteUsers, bool mergeAccounts, string configFilter, string usernamePrefix)
        {
            AdConfig config = new AdConfig();

            config.Domain = domain;
            config.Directory = directory;
            config.Filter = configFilter;

            config.CredentialsAD = new Credentials();
            config.CredentialsAD.Login = loginAD;
            config.CredentialsAD.Password = passwordAD;

            config.DepartmentAttribute = department;
            config.PinAttribute = pin;
            config.IdentificationCode = identificationCode;

            config.CredentialsC = new Credentials();
            config.CredentialsC.Login = loginC;
            config.CredentialsC.Password = passwordC;

            config.SendPassword = sendPassword;
            config.DeleteUsers = deleteUsers;
            config.MergeAccounts = mergeAccounts;

            config.UsernamePrefix = usernamePrefix;

            // Both filters select person entries with an account name. With deleteUsers the filter
            // also excludes entries whose UserAccountControl has the bit that ImportedToSync
            // treats as disabled.
            string filter;
            if (deleteUsers)
            {
                filter = "(&(objectCategory=Person)(sAMAccountName=*)" +
                                "(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))";
            }
            else
            {
                filter = "(&(objectCategory=Person)(sAMAccountName=*))";
            }

            // A non-empty configFilter replaces either built filter entirely instead of being
            // combined with it.
            if (!string.IsNullOrEmpty(configFilter)) filter = configFilter;

            source = new LdapSource(filter);
            source.Config = config;

            // Because client is static, these headers are shared by every UserImporter, and the
            // most recently constructed instance's cloud credentials apply to all requests. Accept
            // is cleared first so repeated construction doesn't stack duplicate JSON entries. The
            // Basic value is Base64 of the ASCII bytes of login:password.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                                                            Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", loginC, passwordC))));
        }

        /// <summary>
        /// Each kind of failure is logged with its own message and rethrown with throw, so the
        /// caller gets the original exception and stack trace. The finally block disposes the
        /// source on success and failure alike.
        /// </summary>
        public IList<ImportedUser> Import()
        {
            _log.Info("Starting synchronization of {0}", source.ToString());
            IList<ImportedUser> imported = null;
            try
            {
                source.Connect();
                _log.Info("Connected. Loading users...");
                imported = source.LoadUsers();
                _log.Info("Users loading has been finished...");
            }
            catch (ConnectionException ex)
            {
                _log.Error(ex, "Error while loading users from source.");
                throw;
            }
            catch (DirectoryOperationException ex)
            {
                _log.Error(ex, "Error while requesting source.");
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error while loading users from source.");
                throw;
            }
            finally
            {
                // Ensure source is disposed properly
                source.Dispose();
            }
            return imported;
        }

        /// <summary>
        /// Returns the AD users that have a given name, surname and email, followed by the cloud
        /// users no AD entry matched (marked disabled). This order lines up index for index with
        /// status. Because of this filter, CompareImportSync's No name and No email branches are
        /// not reached on this path.
        /// </summary>
        public IList<UserSync> TestImportSync(IList<ImportedUser> imported)
        {
            IList<UserSync> usersAD;

            usersAD = ImportedToSync(imported);

            usersAD = usersAD.Where(x => x.GivenName != null && x.GivenName != string.Empty && x.Surname != null && x.Surname != string.Empty &&
                                    x.Email != null && x.Email != string.Empty).ToList();

            _log.Info("Valid users to import: {0}", usersAD.Count.ToString());

            IList<UserSync> usersCloud = null;

            try
            {
                // .Result blocks until the GET completes and wraps any failure in an
                // AggregateException, which is logged and rethrown.
                usersCloud = GetUsersAsync(source.Config.IdentificationCode).Result;
            }
            catch (Exception e)
            {
                _log.Error(e, "There has been a problem getting users from cloud");
                throw;
            }

            // CompareImportSync may replace entries of usersAD in place with merged records, so
            // the concatenated list already holds the updated users.
            IList<UserSync> usersCloudDeleted = CompareImportSync(usersAD, usersCloud);

            usersAD = usersAD.Concat(usersCloudDeleted).ToList();

            return usersAD;
        }

        /// <summary>
        /// Both lists start empty, so calling this before a compare sends nothing. The POST
        /// finishes before the DELETE starts, and Wait() wraps HTTP failures in an
        /// AggregateException.
        /// </summary>
        public void Synchronize()
        {
            try
            {
                if (usersToPost.Count > 0) CreateUsersAsync().Wait();
                if (usersToDelete.Count > 0 && source.Config.DeleteUsers) DeleteUsersAsync().Wait();
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while executing HTTP requests");
                throw;
            }
        }

        /// <summary>
        /// Copies each ImportedUser field by field: Guid becomes ActiveDirectoryId and Login
        /// becomes SingleSignOnUsername.
        /// </summary>
        public IList<UserSync> ImportedToSync(IList<ImportedUser> imported)
        {
            IList<UserSync> usersS = new List<UserSync>();

            foreach (ImportedUser temp in imported)
            {
                UserSync t = new UserSync();

                t.SingleSignOnUsername = temp.Login;

                t.Department = temp.Department;
                t.Email = temp.Email;
                t.GivenName = temp.GivenName;
                t.ActiveDirectoryId = temp.Guid;

                // A Pin that isn't a whole number, such as empty or "12a", leaves Pin null rather
                // than zero.
                int n = 0;
                if (int.TryParse(temp.Pin, out n))
                {
                    t.Pin = n;
                }

                t.Surname = temp.Surname;

                // If UserAccountControl doesn't parse, IsEnabled keeps its default of false and
                // the user is still added. For example, 512 & 2 is 0, so that account stays
                // enabled.
                int userAccountControl = 0;
                if (int.TryParse(temp.UserAccountControl, out userAccountControl))
                {
                    // Bit 2 (ACCOUNTDISABLE) marks a disabled account, as in the filter that
                    // deleteUsers builds: 514, 546 and 66050 among others.
                    if ((userAccountControl & 2) != 0)
                    {
                        t.IsEnabled = false;
                        // With DeleteUsers, disabled accounts are dropped here, so any cloud copy
                        // of them stays unmatched and ends up in usersToDelete.
                        if (source.Config.DeleteUsers) continue;
                    }
                    else
                    {
                        t.IsEnabled = true;
                    }
                }

                usersS.Add(t);
            }
            return usersS;
        }

        /// <summary>
        /// Matches AD users to cloud users by ActiveDirectoryId and decides for each whether to
        /// post, keep or delete. It appends exactly one status per importedAD entry, then one
        /// Disabled per unmatched cloud user. It returns those unmatched users so the caller can
        /// append them in the same order.
        /// </summary>
        public IList<UserSync> CompareImportSync(IList<UserSync> importedAD, IList<UserSync> cloud)
        {
            // Resetting these keeps repeated calls from accumulating entries.
            usersToPost = new List<UserSync>();
            status = new List<string>();

            if (source.Config.MergeAccounts)
            {
                // MergeAccounts runs before the filter below, so a cloud user without an
                // ActiveDirectoryId can gain one through a matching email and take part in the
                // comparison.
                MergeAccounts(importedAD, cloud);
            }

            cloud = cloud.Where(x => x.ActiveDirectoryId != null).ToList();
            _log.Debug("{0} imported users in cloud", cloud.Count);
            // The copy tracks cloud users that no AD entry matches. usersToDelete is the filtered
            // cloud list itself, so removing a user from it also hides that user from later
            // lookups in this loop.
            IList<UserSync> usersFirebirdEnabled = new List<UserSync>(cloud);
            usersToDelete = cloud;

            for (int i = 0; i < importedAD.Count; i++)
            {
                if (importedAD[i].GivenName == null || importedAD[i].GivenName == String.Empty ||
                    importedAD[i].Surname == null || importedAD[i].Surname == String.Empty)
                {
                    status.Add("No name");
                }
                else if (importedAD[i].Email == null || importedAD[i].Email == String.Empty)
                {
                    status.Add("No email");
                }
                else
                {
                    UserSync shared = cloud.Where(u => u.ActiveDirectoryId == importedAD[i].ActiveDirectoryId).FirstOrDefault();
                    if (shared == null)
                    {
                        usersToPost.Add(importedAD[i]);
                        if (importedAD[i].IsEnabled) status.Add("New");
                        else status.Add("New/Disabled");
                    }
                    else
                    {
                        usersFirebirdEnabled.Remove(shared);
                        // Equals ignores both ids, compares Department case-insensitively and
                        // includes IsEnabled. An AD user that differs only by being disabled
                        // therefore goes to CompareUserADCloud.
                        if (shared.Equals(importedAD[i]))
                        {
                            // An identical disabled user stays in usersToDelete. It is later
                            // deleted or re-posted as disabled, depending on DeleteUsers.
                            if (shared.IsEnabled)
                            {
                                status.Add("Unchanged");
                                usersToDelete.Remove(shared);
                            }
                            else status.Add("Unchanged/Disabled");
                        }
                        else
                        {
                            UserSync updatedUser = CompareUserADCloud(importedAD[i], shared);
                            // Writing the merged record back into importedAD puts it into the list
                            // TestImportSync returns.
                            importedAD[i] = updatedUser;
                            if (updatedUser.IsEnabled)
                            {
                                usersToPost.Add(updatedUser);
                                usersToDelete.Remove(shared);
                            }
                            else
                            {
                                // A disabled user is swapped in usersToDelete for the merged
                                // record, which carries the cloud Id that UsersDelete sends.
                                usersToDelete.Remove(shared);
                                usersToDelete.Add(updatedUser);
                            }
                        }
                    }
                }
            }


            // Unmatched cloud users were never removed from usersToDelete. Marking them disabled
            // here means the block below posts them disabled when DeleteUsers is off.
            foreach (UserSync user in usersFirebirdEnabled)
            {
                user.IsEnabled = false;
                status.Add("Disabled");
            }

            // Without DeleteUsers nothing is deleted: every remaining candidate is posted with
            // IsEnabled false instead, and the delete list is emptied.
            if (!source.Config.DeleteUsers)
            {
                foreach (UserSync user in usersToDelete)
                {
                    user.IsEnabled = false;
                    usersToPost.Add(user);
                }
                usersToDelete.Clear();
            }

            return usersFirebirdEnabled;
        }

        /// <summary>
        /// Pairs usersS[i] with stats[i] by position, matching the order CompareImportSync writes
        /// status for the list TestImportSync returns. A stats list shorter than usersS throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IList<UserSyncDG> ConvertUserSyncToUserSyncDG(IList<UserSync> usersS, List<string> stats)
        {
            IList<UserSyncDG> usersDG = new List<UserSyncDG>();
            for (int i = 0; i < usersS.Count; ++i)
            {
                UserSyncDG t = new UserSyncDG();

                t.Department = usersS[i].Department;
                t.Email = usersS[i].Email;
                t.GivenName = usersS[i].GivenName;
                t.Pin = usersS[i].Pin;
                t.Surname = usersS[i].Surname;
                t.Status = stats[i];

                usersDG.Add(t);
            }

            return usersDG;
        }

        /// <summary>
        /// Builds a new merged record. ActiveDirectoryId, Email and IsEnabled come from AD, and Id
        /// comes from the cloud user. Every other field takes the AD value when it is non-empty and
        /// differs, and the cloud value otherwise.
        /// </summary>
        public UserSync CompareUserADCloud(UserSync userAD, UserSync userCloud)
        {
            UserSync t = new UserSync();

            t.ActiveDirectoryId = userAD.ActiveDirectoryId;
            t.Email = userAD.Email;
            t.Id = userCloud.Id;

            t.IsEnabled = userAD.IsEnabled;

            t.SingleSignOnUsername = userAD.SingleSignOnUsername;

            bool isDifferent = false;

            // Email always comes from AD, so a difference here only affects the status.
            if (userAD.Email != userCloud.Email) isDifferent = true;

            if (userAD.SingleSignOnUsername != null && userAD.SingleSignOnUsername != string.Empty &&
                    userAD.SingleSignOnUsername != userCloud.SingleSignOnUsername)
            {
                t.SingleSignOnUsername = userAD.SingleSignOnUsername;
                isDifferent = true;
            }
            else
            {
                t.SingleSignOnUsername = userCloud.SingleSignOnUsername;
            }

            if (userAD.GivenName != null && userAD.GivenName != string.Empty && userAD.GivenName != userCloud.GivenName)
            {
                t.GivenName = userAD.GivenName;
                isDifferent = true;
            }
            else
            {
                t.GivenName = userCloud.GivenName;
            }

            if (userAD.Surname != null && userAD.Surname != string.Empty && userAD.Surname != userCloud.Surname)
            {
                t.Surname = userAD.Surname;
                isDifferent = true;
            }
            else
            {
                t.Surname = userCloud.Surname;
            }

            if (userAD.Department != null && userAD.Department != string.Empty && userAD.Department != userCloud.Department)
            {
                t.Department = userAD.Department;
                isDifferent = true;
            }
            else
            {
                t.Department = userCloud.Department;
            }

            // Pin is int?, so only a null AD Pin keeps the cloud value. For example, AD 1234
            // against cloud null counts as a change.
            if (userAD.Pin != null && userAD.Pin != userCloud.Pin)
            {
                t.Pin = userAD.Pin;
                isDifferent = true;
            }
            else
            {
                t.Pin = userCloud.Pin;
            }

            // Appends exactly one status per call, which CompareImportSync relies on to keep
            // status aligned. IsEnabled never sets isDifferent, so a user changed only by being
            // disabled reports Unchanged/Disabled. Department is compared case-sensitively here,
            // unlike in UserSync.Equals.
            if (isDifferent)
            {
                if (t.IsEnabled) status.Add("Updated");
                else status.Add("Updated/Disabled");
            }
            else
            {
                if (t.IsEnabled) status.Add("Unchanged");
                else status.Add("Unchanged/Disabled");
            }

            return t;
        }

        /// <summary>
        /// Each cloud user takes the ActiveDirectoryId of the first AD user with the same Email,
        /// overwriting any id it had. Cloud users with no matching email keep theirs. For example,
        /// a cloud user with email E and no id gets id G from an AD user with email E and id G.
        /// </summary>
        public void MergeAccounts(IList<UserSync> usersAD, IList<UserSync> usersCloud)
        {
            foreach (UserSync mCloud in usersCloud)
            {
                UserSync mAD = usersAD.Where(u => u.Email == mCloud.Email).FirstOrDefault();
                if (mAD != null) mCloud.ActiveDirectoryId = mAD.ActiveDirectoryId;
            }
        }

        /// <summary>
        /// A non-success status leaves iSync null and ends in a plain Exception, so callers never
        /// receive null.
        /// </summary>
        async Task<IList<UserSync>> GetUsersAsync(string identificationCode)
        {
            _log.Info("HTTP-GET");
            IList<UserSync> iSync = null;
            // Adds TLS 1.2 to the process-wide ServicePointManager protocols, and |= keeps any
            // protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpResponseMessage response = await client.GetAsync(cloudApiUrl).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                iSync = await response.Content.ReadAsAsync<IList<UserSync>>();
                _log.Info("HTTPSuccessStatusCode: {0}", response.StatusCode.ToString());
                _log.Info("Users in cloud: {0}", iSync.Count.ToString());
            }
            else
            {
                _log.Info("HTTPUnsuccessStatusCode: {0}", response.StatusCode.ToString());
            }

            if (iSync == null) throw new Exception("Failed to get users from cloud");

            return iSync;
        }

        /// <summary>
        /// Posts usersToPost as JSON with the SendPassword flag. EnsureSuccessStatusCode throws
        /// HttpRequestException on a non-success status, so only a successful reply is read as a
        /// PostResponse, whose errors are logged user by user.
        /// </summary>
        async Task<HttpResponseMessage> CreateUsersAsync()
        {
            _log.Info("HTTP-POST");
            PostResponse pr = null;
            UsersPost up = new UsersPost();
            up.Users = usersToPost;
            up.SendPassword = source.Config.SendPassword;
            HttpResponseMessage response = await client.PostAsJsonAsync(cloudApiUrl, up).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            if (response.IsSuccessStatusCode)
            {
                pr = await response.Content.ReadAsAsync<PostResponse>();
                _log.Info("HTTPSuccessStatusCode: {0}", response.StatusCode.ToString());
                _log.Info("Valid user count: {0}", pr.ValidUserCount.ToString());
                _log.Info("Invalid user count: {0}", pr.InvalidUserCount.ToString());
                foreach (PostError pe in pr.Errors)
                {
                    _log.Info("User email: {0}", pe.UserEmail);
                    _log.Info("Error message: {0}", pe.ErrorMessage);
                }
            }
            else
            {
                _log.Info("HTTPUnsuccessStatusCode: {0}", response.StatusCode.ToString());
            }

            return response;
        }

        /// <summary>
        /// Sends the cloud Ids of usersToDelete together with the IdentificationCode. A non-success
        /// status throws HttpRequestException.
        /// </summary>
        async Task<HttpResponseMessage> DeleteUsersAsync()
        {
            _log.Info("HTTP-DELETE");
            UsersDelete ud = new UsersDelete(usersToDelete);
            ud.IdentificationCode = source.Config.IdentificationCode;
            HttpResponseMessage response = await client.DeleteAsJsonAsync(cloudApiUrl, ud).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            _log.Info("HTTPStatusCode: {0}", response.StatusCode.ToString());
            return response;
        }
    }
}
