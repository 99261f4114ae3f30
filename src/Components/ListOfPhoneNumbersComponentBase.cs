/*
 * Shared base for the phone-number list components. It ties them to the module's package and to
 * the "ListOfPhoneNumbers" template name, and provides localized string lookup.
 */
using System.ComponentModel.DataAnnotations;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using YetaWF.Core.Views.Shared;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Components {
    public abstract class ListOfPhoneNumbersComponentBase : YetaWF.Modules.ComponentsHTML.Components.YetaWFComponent {

        public const string TemplateName = "ListOfPhoneNumbers";

        /// <summary>
        /// Strings are looked up against this base type, so derived components share keys such as
        /// "n/a".
        /// </summary>
        protected static string __ResStr(string name, string defaultValue, params object[] parms) { return ResourceAccess.GetResourceString(typeof(ListOfPhoneNumbersComponentBase), name, defaultValue, parms); }

        public override Package GetPackage() { return AreaRegistration.CurrentPackage; }
        public override string GetTemplateName() { return TemplateName; }
    }
}
