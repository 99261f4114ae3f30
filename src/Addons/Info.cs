/*
 * Supplies the package add-on hook, which adds nothing and completes at once, plus shared integer
 * constants ChName, ChDescription, ChServerType and a resource key string.
 */
using System.Threading.Tasks;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Addons {

    public class Info : YetaWF.Core.Addons.IAddOnSupport {

        public const int ChName = 30;
        public const int ChDescription = 40;
        public const int ChServerType = 15;

        public const string Resource_AllowRestoreFileAjax = "Alnonix_DBBackupRestore-AllowRestoreFileAjax";

        public Task AddSupportAsync(YetaWFManager manager) {
            return Task.CompletedTask;
        }
    }
}
