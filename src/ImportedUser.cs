namespace ADImporter
{
    /// <summary>
    /// One directory user as the import source reads it; every value is the attribute's text.
    /// </summary>
    public class ImportedUser
    {
        public string Login { get; set; }
        public string Department { get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public string Guid { get; set; }
        public string Pin { get; set; }
        public string Surname { get; set; }
        public string UserAccountControl { get; set; }
    }
}
