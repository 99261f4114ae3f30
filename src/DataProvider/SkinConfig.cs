/*
 * Holds the skin settings record, which has an integer key and a logo reference, and serves that
 * logo as an image. At startup it registers RetrieveImageAsync for ImageType. The Logo getter
 * builds names of the form module guid, "Logo", image guid, and the handler splits such a name
 * back into a file path under that module's data folder. A request with a location, a malformed
 * name or a path that leaves the module folder gets a default result instead of a file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using YetaWF.Core;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Components;
using YetaWF.Core.Image;
using YetaWF.Core.IO;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Audit;
using Alnonix.Modules.DBBackupRestore;
using Alnonix.Skins.ToolsSkin.DataProvider;
using YetaWF.Core.Pages;
using Alnonix.Modules.DBBackupRestore.Modules;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {
    public class SkinConfig : IInitializeApplicationStartup {

        public Task InitializeApplicationStartupAsync() {
            ImageSupport.AddHandler(ImageType, null, RetrieveImageAsync);
            return Task.CompletedTask;
        }
        private Task<ImageSupport.GetImageAsFileInfo> RetrieveImageAsync(string name, string location) {
            Task<ImageSupport.GetImageAsFileInfo> error = Task.FromResult<ImageSupport.GetImageAsFileInfo>(new ImageSupport.GetImageAsFileInfo());
            // must be a download request since we don't have an action to supply the image
            if (!string.IsNullOrWhiteSpace(location)) return error;
            if (string.IsNullOrWhiteSpace(name)) return error;
            // Example: "<guid>,Logo,<imageguid>" splits into three tokens and resolves to <module
            // data folder>/Logo/<imageguid>. Any other token count is rejected.
            string[] tokens = name.Split(new char[] { ',' });
            if (tokens.Length != 3) return error;
            string sguid = tokens[0];
            string sprop = tokens[1];
            string srest = tokens[2];
            if (!Guid.TryParse(sguid, out Guid guid)) return error;
            string baseFolder = ModuleDefinition.GetModuleDataFolder(guid);
            string file = Path.Combine(baseFolder, sprop, srest);
            if (!IsInFolder(baseFolder, file)) return error;
            return Task.FromResult<ImageSupport.GetImageAsFileInfo>(new ImageSupport.GetImageAsFileInfo { File = file, Success = true });
        }
        private static bool IsInFolder(string baseFolder, string file) {
            // Both paths are made absolute before the comparison, so any ".." segments in the name
            // are resolved first. A trailing separator is added so that a base of /data/mod does
            // not match /data/mod2/x.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullFile = Path.GetFullPath(file);
            return fullFile.StartsWith(fullBase, StringComparison.Ordinal);
        }

        public const string ImageType = "Alnonix_DBBackupRestore_SkinConfig";

        [Data_PrimaryKey]
        public int Id { get; set; }

        [AdditionalMetadata("File", true)]
        [UIHint("Image")]
        [RequiresPageReload]
        public string Logo {
            get {
                // The name is built from Logo_Guid only while no value has been set. Once a value
                // is assigned, the stored string is returned even if Logo_Guid changes.
                if (_Logo == null && Logo_Guid != Guid.Empty)
                    _Logo = string.Format("{0},Logo,{1}", ModuleDefinition.GetPermanentGuid(typeof(SkinConfigModule)), Logo_Guid);
                return _Logo;
            }
            set {
                _Logo = value;
            }
        }
        private string _Logo = null;


        [DontSave]
        public Guid Logo_Guid { get; set; }
    }
}
