/*
 * Sync record used for both directory and cloud users. Equals decides whether a matched cloud user
 * needs an update.
 */
using System;
using System.Collections.Generic;

namespace ADImporter
{
    public class UserSync
    {
        public string ActiveDirectoryId { get; set; }
        public string Department { get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public string Id { get; set; }
        public bool IsEnabled { get; set; }
        public int? Pin { get; set; }
        public string SingleSignOnUsername { get; set; }
        public string Surname { get; set; }

        public UserSync()
        {
        }

        /// <summary>
        /// Ignores ActiveDirectoryId and Id, compares Department case-insensitively through
        /// null-safe ToLower, and compares the other fields exactly. For example, Department Sales
        /// and sales match, but a changed IsEnabled does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserSync other = obj as UserSync;

            return other != null &&
                   string.Equals(Department?.ToLower(), other.Department?.ToLower()) &&
                   Email == other.Email &&
                   GivenName == other.GivenName &&
                   EqualityComparer<int?>.Default.Equals(Pin, other.Pin) &&
                   Surname == other.Surname &&
                   SingleSignOnUsername == other.SingleSignOnUsername &&
                   IsEnabled == other.IsEnabled;

        }
    }
}
