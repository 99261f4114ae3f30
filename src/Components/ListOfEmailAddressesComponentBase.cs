/*
 * Base for the email address list components, supplying their template name and package. Resource
 * strings are looked up against this base type, so derived components read the same localized
 * strings.
 */
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Packages;
using YetaWF.Modules.ComponentsHTML.Components;

namespace Alnonix.Modules.DBBackupRestore.Components {
    public abstract class ListOfEmailAddressesComponentBase : YetaWFComponent {

        public const string TemplateName = "ListOfEmailAddresses";

        protected static string __ResStr(string name, string defaultValue, params object[] parms) { return ResourceAccess.GetResourceString(typeof(ListOfEmailAddressesComponentBase), name, defaultValue, parms); }

        public override Package GetPackage() { return Controllers.AreaRegistration.CurrentPackage; }
        public override string GetTemplateName() { return TemplateName; }
    }
}
