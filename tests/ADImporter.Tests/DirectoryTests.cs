/*
 * Tests Import against the sample domain: how attributes map into ImportedUser, the user sets
 * chosen by DeleteUsers and by Filter, and a refused bind. Expected logins carry the
 * UsernamePrefix from settings.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ADImporter.Tests
{
    /// <summary>
    /// Import against the sample domain that scripts/start-ad.sh starts.
    /// </summary>
    public class DirectoryTests
    {
        [Fact]
        public void ImportReadsTheSampleUsers()
        {
            IList<ImportedUser> users = TestSettings.Importer(c => { }).Import();

            ImportedUser john = users.Single(u => u.Login == @"CORP\jdoe");
            Assert.Equal("john.doe@corp.example.test", john.Email);
            Assert.Equal("Sales", john.Department);
            Assert.Equal("1001", john.Pin);
            Assert.True(Guid.TryParse(john.Guid, out _));
            // UserAccountControl stays raw text: 512 is the enabled user and 514 the disabled one.
            Assert.Equal("512", john.UserAccountControl);
            Assert.Equal("514", users.Single(u => u.Login == @"CORP\asmith").UserAccountControl);
        }

        [Fact]
        public void FiltersChooseTheUsers()
        {
            // DeleteUsers is expected to limit the import to enabled accounts, leaving out the 514
            // user.
            IList<ImportedUser> enabled = TestSettings.Importer(c => c.DeleteUsers = true).Import();
            Assert.Contains(enabled, u => u.Login == @"CORP\jdoe");
            Assert.DoesNotContain(enabled, u => u.Login == @"CORP\asmith");

            IList<ImportedUser> filtered = TestSettings.Importer(c => c.Filter = "(sAMAccountName=jdoe)").Import();
            Assert.Equal(new[] { @"CORP\jdoe" }, filtered.Select(u => u.Login));
        }

        [Fact]
        public void WrongDirectoryPasswordThrowsConnectionException()
        {
            UserImporter importer = TestSettings.Importer(c => c.CredentialsAD.Password = "wrong");

            // The bind happens inside Import, so the importer builds without error and only Import
            // throws.
            Assert.Throws<ConnectionException>(() => importer.Import());
        }
    }
}
