using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Views;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Packages;
using YetaWF.Core.Pages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Skins;
using YetaWF.Core.Support;
using YetaWF.Core.Utility;

namespace Alnonix.Modules.DBBackupRestore.Modules {
    /// <summary>
    /// Carries no settings or members of its own; the announcement list is built entirely by
    /// DisplayAnnouncementsModuleController.
    /// </summary>
    [ModuleGuid("{d98c24d0-6977-4785-957c-5e391a33009f}")]
    public class DisplayAnnouncementsModule : ModuleDefinition {
    }
}
