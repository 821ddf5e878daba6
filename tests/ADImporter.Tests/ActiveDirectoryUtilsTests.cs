/*
 * Checks that ParseDistinguishedName splits only at unescaped commas. The backslash-escaped comma,
 * with its backslash, stays inside the CN value.
 */
using System.Collections.Generic;
using Xunit;

// UserImporter's HttpClient is static and every constructor resets its headers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADImporter.Tests
{
    public class ActiveDirectoryUtilsTests
    {
        [Fact]
        public void ParseDistinguishedNameKeepsEscapedComma()
        {
            List<KeyValuePair<string, string>> parts = ActiveDirectoryUtils.ParseDistinguishedName(@"CN=Smith\, John,OU=Staff");

            Assert.Equal(new[]
            {
                new KeyValuePair<string, string>("CN", @"Smith\, John"),
                new KeyValuePair<string, string>("OU", "Staff")
            }, parts);
        }
    }
}
