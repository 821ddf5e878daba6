/*
 * Tests UserImporter's comparison steps on hand-built lists with no directory or cloud call:
 * converting imported users, giving each user a status, filling usersToPost and usersToDelete,
 * merging by Email, and Credentials equality. Importers come from settings.json through
 * TestSettings, with DeleteUsers or MergeAccounts switched on per test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ADImporter.Tests
{
    /// <summary>
    /// The comparison rules on hand-made lists; UserImporter's constructor connects to nothing.
    /// </summary>
    public class ComparisonTests
    {
        [Fact]
        public void ImportedToSyncReadsPinAndDisabledBit()
        {
            // 512 is a normal account; 514 and 546 both include the 2 bit, which should read as
            // disabled. "12a" and null are expected to give a null Pin rather than an error.
            List<ImportedUser> imported = new List<ImportedUser>
            {
                Imported("enabled", "1001", "512"),
                Imported("disabled", "12a", "514"),
                Imported("nopassword", null, "546")
            };

            IList<UserSync> users = TestSettings.Importer(c => { }).ImportedToSync(imported);
            Assert.Equal(new int?[] { 1001, null, null }, users.Select(u => u.Pin));
            Assert.Equal(new[] { true, false, false }, users.Select(u => u.IsEnabled));

            // With DeleteUsers, disabled accounts are dropped from the list entirely, not just
            // marked disabled.
            IList<UserSync> enabled = TestSettings.Importer(c => c.DeleteUsers = true).ImportedToSync(imported);
            Assert.Equal(new[] { "enabled" }, enabled.Select(u => u.GivenName));
        }

        [Fact]
        public void CompareImportSyncGivesEachUserItsStatus()
        {
            UserImporter importer = TestSettings.Importer(c => { });
            // Matches the cloud user with id c4 by ActiveDirectoryId but differs in name, and has
            // an empty Department and no Pin.
            UserSync changed = User("Changed", "ad4");
            changed.Department = "";
            changed.Pin = null;
            UserSync changedCloud = User("Old", "ad4", id: "c4");
            changedCloud.Department = "IT";
            changedCloud.Pin = 42;
            UserSync gone = User("Gone", "ad5", id: "c5");
            List<UserSync> directory = new List<UserSync> { User("New", "ad1"), User("Off", "ad2", false), User("Same", "ad3"), changed };

            // The cloud user without an ActiveDirectoryId is never matched, so it gets no status
            // and is not returned.
            IList<UserSync> unmatched = importer.CompareImportSync(directory,
                new List<UserSync> { User("Same", "ad3", id: "c3"), changedCloud, gone, User("Manual", null, id: "c6") });

            // There is one status per directory user in order, then one for the unmatched cloud
            // user.
            Assert.Equal(new[] { "New", "New/Disabled", "Unchanged", "Updated", "Disabled" }, importer.status);
            Assert.Equal(new[] { gone }, unmatched);
            // The unchanged user is not posted. The unmatched cloud user is posted so that it
            // becomes disabled.
            Assert.Equal(new[] { "New", "Off", "Changed", "Gone" }, importer.usersToPost.Select(u => u.GivenName));
            UserSync merged = importer.usersToPost[2];
            Assert.Same(merged, directory[3]);
            // The directory object itself is posted with the cloud Id. Its empty Department and
            // null Pin are expected to take the cloud values "IT" and 42.
            Assert.Equal(("c4", "IT", 42), (merged.Id, merged.Department, merged.Pin));
            Assert.False(gone.IsEnabled);
            Assert.Empty(importer.usersToDelete);
        }

        [Fact]
        public void CompareImportSyncKeepsUsersToDeleteWhenDeleting()
        {
            UserImporter importer = TestSettings.Importer(c => c.DeleteUsers = true);
            UserSync gone = User("Gone", "ad5", id: "c5");

            // With DeleteUsers, both the unmatched cloud user and the cloud copy of the
            // directory-disabled user go to usersToDelete, and nothing is posted.
            importer.CompareImportSync(new List<UserSync> { User("Off", "ad2", false) },
                                       new List<UserSync> { User("Off", "ad2", id: "c2"), gone });

            Assert.Equal(new[] { "Unchanged/Disabled", "Disabled" }, importer.status);
            Assert.Empty(importer.usersToPost);
            Assert.Same(gone, importer.usersToDelete[0]);
            Assert.Equal(("Off", "c2", false), (importer.usersToDelete[1].GivenName, importer.usersToDelete[1].Id, importer.usersToDelete[1].IsEnabled));
            Assert.Equal(2, importer.usersToDelete.Count);
        }

        [Fact]
        public void MergeAccountsAdoptsCloudUserByEmail()
        {
            UserSync cloud = User("John", null, id: "c1");
            UserSync other = User("Other", null, id: "c2");

            // The User helper builds the Email from the lowercased name, so "John" matches by
            // Email, while "Other" has no directory counterpart.
            TestSettings.Importer(c => { }).MergeAccounts(new List<UserSync> { User("John", "ad1") }, new List<UserSync> { cloud, other });

            Assert.Equal("ad1", cloud.ActiveDirectoryId);
            Assert.Null(other.ActiveDirectoryId);
        }

        [Fact]
        public void CredentialsCompareByValue()
        {
            Credentials a = new Credentials { Login = "user", Password = "secret" };
            Credentials same = new Credentials { Login = "user", Password = "secret" };
            Credentials other = new Credentials { Login = "user", Password = "other" };
            Credentials none = null;

            Assert.True(a == same && a.Equals(same) && !(a != same));
            Assert.Equal(a.GetHashCode(), same.GetHashCode());
            Assert.True(a != other && !a.Equals(other));
            // Null is allowed on either side of == and !=, and Equals(null) is false.
            Assert.True(none == null && a != none && none != a && !a.Equals(null));
            Assert.Equal(new Credentials(), new Credentials());
            // Hashing is expected to treat a null Login and an empty Login alike.
            Assert.Equal(new Credentials().GetHashCode(), new Credentials { Login = "" }.GetHashCode());
        }

        static ImportedUser Imported(string name, string pin, string userAccountControl)
        {
            return new ImportedUser { GivenName = name, Surname = "Test", Email = name + "@corp.example.test",
                                      Guid = Guid.NewGuid().ToString(), Pin = pin, UserAccountControl = userAccountControl };
        }

        /// <summary>
        /// All helper users share Surname, Department "Sales" and Pin 1, so any difference between
        /// them comes only from the arguments.
        /// </summary>
        static UserSync User(string name, string activeDirectoryId, bool enabled = true, string id = null)
        {
            return new UserSync { GivenName = name, Surname = "Test", Email = name.ToLower() + "@corp.example.test", Department = "Sales",
                                  Pin = 1, ActiveDirectoryId = activeDirectoryId, IsEnabled = enabled, Id = id };
        }
    }
}
