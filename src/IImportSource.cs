/*
 * Disposable user source that is connected, loaded, and asked for a per-user identifier.
 */
using System;
using System.Collections.Generic;

namespace ADImporter
{
    public interface IImportSource : IDisposable
    {
        void Connect();
        List<ImportedUser> LoadUsers();

        string Identifier(ImportedUser user);
    }
}
