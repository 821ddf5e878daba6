using System;

namespace ADImporter.Tests
{
    /// <summary>
    /// UserImporter built as Program builds it, from settings.json with the test's changes.
    /// </summary>
    public static class TestSettings
    {
        public static UserImporter Importer(Action<AdConfig> change)
        {
            AdConfig config = Program.ReadSettings("settings.json");
            change(config);
            return Program.CreateImporter(config);
        }
    }
}
