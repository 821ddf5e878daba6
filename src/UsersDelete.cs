/*
 * Request body for removing cloud users: the constructor copies each UserSync's cloud Id in list
 * order, and IdentificationCode is set separately.
 */
using System.Collections.Generic;

namespace ADImporter
{
    public class UsersDelete
    {
        public string IdentificationCode { get; set; }
        public IList<string> UserIds { get; set; }

        public UsersDelete(IList<UserSync> usersToDelete)
        {
            UserIds = new List<string>();

            foreach(UserSync u in usersToDelete)
            {
                UserIds.Add(u.Id);
            }
        }
    }
}
