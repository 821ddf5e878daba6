/*
 * Reads the settings file named by the first argument, builds a UserImporter from it, imports the
 * directory users and compares them with the cloud, then prints one aligned row per user with its
 * status. The rows are built from importer.status, which is read only after TestImportSync has
 * run. Only a second argument of exactly "sync" makes Synchronize send the changes, and that
 * happens after the preview has printed. Exit code 2 means no arguments, 1 means any exception
 * (only its message goes to stderr), and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ADImporter
{
    /// <summary>
    /// Lists the directory users with their status against the cloud, and with "sync" sends the changes.
    /// </summary>
    public static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ADImporter <settings.json> [sync]");
                return 2;
            }

            try
            {
                UserImporter importer = CreateImporter(ReadSettings(args[0]));
                IList<UserSync> users = importer.TestImportSync(importer.Import());

                Console.WriteLine(Row("GivenName", "Surname", "Email", "Department", "Pin", "Status"));
                foreach (UserSyncDG user in importer.ConvertUserSyncToUserSyncDG(users, importer.status))
                {
                    Console.WriteLine(Row(user.GivenName, user.Surname, user.Email, user.Department, user.Pin, user.Status));
                }

                // The comparison is case-sensitive, so "Sync" only previews; any arguments after
                // the second are ignored.
                if (args.Length > 1 && args[1] == "sync") importer.Synchronize();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        public static AdConfig ReadSettings(string path)
        {
            return JsonConvert.DeserializeObject<AdConfig>(File.ReadAllText(path));
        }

        public static UserImporter CreateImporter(AdConfig config)
        {
            // Arguments are passed by position. A settings file without CredentialsAD or
            // CredentialsC throws NullReferenceException here, which Main reports with exit code
            // 1.
            return new UserImporter(config.Domain, config.Directory, config.CredentialsAD.Login, config.CredentialsAD.Password,
                                    config.DepartmentAttribute, config.PinAttribute, config.IdentificationCode,
                                    config.CredentialsC.Login, config.CredentialsC.Password,
                                    config.SendPassword, config.DeleteUsers, config.MergeAccounts, config.Filter, config.UsernamePrefix);
        }

        private static string Row(object givenName, object surname, object email, object department, object pin, object status)
        {
            // Columns are left-aligned and padded to 15, 15, 32, 15 and 6 characters. Longer
            // values are not cut, so they shift the columns after them.
            return string.Format("{0,-15} {1,-15} {2,-32} {3,-15} {4,-6} {5}", givenName, surname, email, department, pin, status);
        }
    }
}
