/*
 * Row pairing a user's name, email, department and PIN with a status text, filled by
 * ConvertUserSyncToUserSyncDG.
 */
namespace ADImporter
{
    public class UserSyncDG
    {
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public int? Pin { get; set; }
        public string Status { get; set; }
        public UserSyncDG()
        {
        }
    }
}
