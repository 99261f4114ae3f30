/*
 * Registers file-backed storage for four record types under FileDataProviderBase.ExternalName.
 * Each registration pairs a provider type of this module with a nested private class that persists
 * its records. Each nested class derives from the generic FileDataProvider with that record's key
 * type: string for ServerEntry and int for the rest. Each one keeps its files in a folder named
 * after its dataset under the site data folder. Register must run before these mappings exist.
 */
using System.Collections.Generic;
using System.IO;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Support;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.DataProvider.File {
    public class FileDataProvider : IExternalDataProvider {

        public FileDataProvider() { }

        public void Register() {
            // The outer provider types are fully qualified because, inside this class, the nested
            // classes with the same names hide them.
            DataProviderImpl.RegisterExternalDataProvider(FileDataProviderBase.ExternalName, typeof(Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntryDataProvider), typeof(ServerEntryDataProvider));
            DataProviderImpl.RegisterExternalDataProvider(FileDataProviderBase.ExternalName, typeof(Alnonix.Modules.DBBackupRestore.DataProvider.FTPServerEntryDataProvider), typeof(FTPServerEntryDataProvider));
            DataProviderImpl.RegisterExternalDataProvider(FileDataProviderBase.ExternalName, typeof(Alnonix.Modules.DBBackupRestore.DataProvider.ConfigDataProvider), typeof(ConfigDataProvider));
            DataProviderImpl.RegisterExternalDataProvider(FileDataProviderBase.ExternalName, typeof(Alnonix.Modules.DBBackupRestore.DataProvider.SkinConfigDataProvider), typeof(SkinConfigDataProvider));
        }

        private class ServerEntryDataProvider : FileDataProvider<string, ServerEntry> {

            public ServerEntryDataProvider(Dictionary<string, object> options) : base(options) { }

            /// <summary>
            /// All four overrides use this same layout, so two datasets with the same name would
            /// share one folder.
            /// </summary>
            public override string GetBaseFolder() {
                return Path.Combine(YetaWFManager.DataFolder, Dataset);
            }
        }
        private class FTPServerEntryDataProvider : FileDataProvider<int, FTPServerEntry> {

            public FTPServerEntryDataProvider(Dictionary<string, object> options) : base(options) { }

            public override string GetBaseFolder() {
                return Path.Combine(YetaWFManager.DataFolder, Dataset);
            }
        }
        private class ConfigDataProvider : FileDataProvider<int, Config> {

            public ConfigDataProvider(Dictionary<string, object> options) : base(options) { }

            public override string GetBaseFolder() {
                return Path.Combine(YetaWFManager.DataFolder, Dataset);
            }
        }
        private class SkinConfigDataProvider : FileDataProvider<int, SkinConfig> {

            public SkinConfigDataProvider(Dictionary<string, object> options) : base(options) { }

            public override string GetBaseFolder() {
                return Path.Combine(YetaWFManager.DataFolder, Dataset);
            }
        }

    }
}
