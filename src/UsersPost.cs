/*
 * Request body for posting users: the users to create or update, plus the SendPassword flag.
 */
using System.Collections.Generic;

namespace ADImporter
{
    public class UsersPost
    {
        public bool SendPassword { get; set; }
        public IList<UserSync> Users { get; set; }

        public UsersPost()
        {
            Users = new List<UserSync>();
        }
    }
}
