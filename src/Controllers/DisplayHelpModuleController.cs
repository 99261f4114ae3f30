/*
 * Renders the help module's content and tags the module with CSS classes that describe the
 * installation's state. The help content can use these classes to show or hide sections.
 * DisplayHelp reads Config and, when an account key is set, the cached account info. It then adds
 * classes for subscription, connection, version, configured database and FTP servers, supported
 * database engines, and email and SMS status. It also fills module properties with account
 * details, versions, the operating system label and an upgrade link. The view shows the module's
 * Contents unencoded in a read-only text area.
 */
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Pages;
using YetaWF.Core.Support;
using YetaWF.Core.Utility;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class DisplayHelpModuleController : ControllerImpl<Modules.DisplayHelpModule> {

        public DisplayHelpModuleController() { }

        [AllowGet]
        public async Task<ActionResult> DisplayHelp() {

            DisplayModel model = new DisplayModel();

            // Classes are accumulated in this string and merged into the module's own CssClass at
            // the end, so classes already set on the module are kept.
            string css = null;

            Config config = await ConfigDataProvider.GetConfigAsync();
            if (string.IsNullOrWhiteSpace(config.AuthKey)) {
                css = CssManager.CombineCss(css, "x_needsubscription");
            } else {
                css = CssManager.CombineCss(css, "x_hassubscription");
                CommDataProvider commDP = new CommDataProvider();
                // Unlike the announcements module, exceptions here are not caught; a null result
                // only adds x_noconn.
                CommDataProvider.AccountInfoDated accountInfoDated = await commDP.GetCachedAccountInfo(true);
                if (accountInfoDated != null) {
                    CommDataProvider.AccountInfo accountInfo = accountInfoDated.AccountInfo;
                    CommDataProvider.FeaturesInfo features = accountInfoDated.Features;

                    // These module properties are set only when account info is available; without
                    // it they keep whatever values the module already had.
                    Module.AccountInfo = accountInfo;
                    Module.EmailAddress = accountInfo.EmailAddress;
                    Module.Features = features;
                    Module.Email = accountInfo.Email;
                    Module.SMS = accountInfo.SMS;

                    // The same version comparison as in the announcements module: the installed
                    // package version being older adds x_newversion and fills both version
                    // properties.
                    if (!string.IsNullOrWhiteSpace(accountInfo.CurrentVersion) && Package.CompareVersion(AreaRegistration.CurrentPackage.Version, accountInfo.CurrentVersion) < 0) {
                        css = CssManager.CombineCss(css, "x_newversion");
                        Module.NewVersion = accountInfo.CurrentVersion;
                        Module.CurrentVersion = AreaRegistration.CurrentPackage.Version;
                    } else {
                        css = CssManager.CombineCss(css, "x_currentversion");
                    }

                    using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider())
                    using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                        // Asks for at most one record just to read Total, so the check stays cheap
                        // however many servers exist.
                        DataProviderGetRecords<ServerEntry> servers = await serverDP.GetItemsAsync(0, 1, null, null);
                        css = CssManager.CombineCss(css, (servers.Total == 0) ? "x_nodb" : "x_hasdb");
                        DataProviderGetRecords<FTPServerEntry> ftpServers = await ftpServerDP.GetItemsAsync(0, 1, null, null);
                        css = CssManager.CombineCss(css, (ftpServers.Total == 0) ? "x_noftp" : "x_hasftp");
                        bool sql = await ConfigDataProvider.GetSQLSupportedAsync();
                        bool postgres = await ConfigDataProvider.GetPostgresSupportedAsync();
                        bool mysql = await ConfigDataProvider.GetMySQLSupportedAsync();
                        css = CssManager.CombineCss(css, (sql ? "x_sql" : "x_nosql"));
                        css = CssManager.CombineCss(css, (postgres ? "x_postgres" : "x_nopostgres"));
                        css = CssManager.CombineCss(css, (mysql ? "x_mysql" : "x_nomysql"));
                        // x_new marks an installation with neither database nor FTP servers
                        // defined yet; having either one gives x_old.
                        css = CssManager.CombineCss(css, (servers.Total == 0 && ftpServers.Total == 0) ? "x_new" : "x_old");
                        css = CssManager.CombineCss(css, (accountInfo.Email.Enabled) ? "x_hasemail" : "x_noemail");
                        css = CssManager.CombineCss(css, (accountInfo.SMS.Enabled) ? "x_hassms" : "x_nosms");
                    }
                } else {
                    css = CssManager.CombineCss(css, "x_noconn");
                }

            }
            // Every non-Windows platform is labelled Docker and gets the Docker upgrade link; this
            // runs whether or not a subscription exists.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                Module.Opsys = "Windows";
                Module.UpgradeLink = "https://service-portal.example/Documentation/Topic/g_installing_upgradingiis";
            } else {
                Module.Opsys = "Docker";
                Module.UpgradeLink = "https://service-portal.example/Documentation/Topic/g_installing_docker#upgradingdocker";
            }

            Module.CssClass = CssManager.CombineCss(css, Module.CssClass);

            model.Help = Module.Contents;
            return View(model);
        }

        public class DisplayModel {

            /// <summary>
            /// Encode set to false lets the help HTML from the module contents render as markup.
            /// </summary>
            [Caption(""), Description(""), UIHint("TextArea"), AdditionalMetadata("Encode", false), ReadOnly]
            public string Help { get; set; }
        }
    }
}
