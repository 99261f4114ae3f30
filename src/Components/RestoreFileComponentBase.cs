/*
 * Shared base for the RestoreFile display and edit templates. It fixes the template name to
 * "RestoreFile", ties both templates to the module's package, and resolves localized strings
 * against this base type, so both derived templates share one set of resources.
 */
namespace Alnonix.Modules.DBBackupRestore.Components {
    using YetaWF.Core.Components;
    using YetaWF.Core.Localize;
    using YetaWF.Core.Models;
    using YetaWF.Core.Models.Attributes;
    using YetaWF.Core.Packages;
    using YetaWF.Core.Support;
    using YetaWF.Core.Views.Shared;
    using YetaWF.Modules.ComponentsHTML.Components;
    using Controller = Alnonix.Modules.DBBackupRestore.Controllers.RestoreFileController;

    public abstract class RestoreFileComponentBase : YetaWFComponent {

        public const string TemplateName = "RestoreFile";

        /// <summary>
        /// Extra parameters fill the {0}-style placeholders in the default or localized text.
        /// </summary>
        protected static string __ResStr(string name, string defaultValue, params object[] parms) { return ResourceAccess.GetResourceString(typeof(RestoreFileComponentBase), name, defaultValue, parms); }

        public override Package GetPackage() { return Controllers.AreaRegistration.CurrentPackage; }

        public override string GetTemplateName() { return TemplateName; }
    }
}
