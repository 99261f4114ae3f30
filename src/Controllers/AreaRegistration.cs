/*
 * Captures this module's package in a static field when the area is registered, so the components
 * can return it from GetPackage.
 */
using YetaWF.Core.Controllers;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class AreaRegistration : AreaRegistrationBase {

        public static Package CurrentPackage;

        public AreaRegistration() : base() {
            CurrentPackage = GetCurrentPackage(); 
        }
    }
}
