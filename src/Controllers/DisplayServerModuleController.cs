/*
 * Shows one configured database server with its backup settings and its backup log, and serves the
 * log again on request so the page can refresh it. DisplayServer looks up the server by name,
 * copies the entry into DisplayModel and attaches the log text. GetServerLog returns only the log
 * text as a JSON result. Both use GetLogFileAsync, which takes the log path from the backup
 * logging class and falls back to a placeholder message when no file exists.
 */
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using System;
using System.Threading.Tasks;
using YetaWF.Core.Controllers;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Pages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class DisplayServerModuleController : ControllerImpl<Modules.DisplayServerModule> {

        public DisplayServerModuleController() { }

        [AllowGet]
        public async Task<ActionResult> DisplayServer(string name) {
            using (ServerEntryDataProvider dataProvider = new ServerEntryDataProvider()) {

                ServerEntry item = await dataProvider.GetItemAsync(name);
                // A missing server raises an error for the page instead of showing an empty form.
                if (item == null)
                    throw new Error(this.__ResStr("notFound", "Server {0} not found", name));

                DisplayModel model = new DisplayModel();
                model.SetData(item);
                model.Log = await GetLogFileAsync(name);

                // The module title is replaced per request so it carries the server name.
                Module.Title = this.__ResStr("modTitle", "Database Server {0}", name);
                return View(model);
            }
        }
        [AllowPost]
        public async Task<ActionResult> GetServerLog(string name) {
            YJsonResult result = new YJsonResult();
            using (ServerEntryDataProvider dataProvider = new ServerEntryDataProvider()) {
                ServerEntry item = await dataProvider.GetItemAsync(name);
                // An unknown server name returns the placeholder text instead of an error, so a
                // refresh request for a deleted server simply shows no log.
                if (item == null) {
                    result.Data = this.__ResStr("noLog", "** No Log Available **");
                    return result;
                }
            }
            result.Data = await GetLogFileAsync(name);
            return result;
        }
        /// <summary>
        /// The path is built from the server name alone; existence is checked with System.IO, while
        /// the read goes through the platform's FileSystemProvider.
        /// </summary>
        private async Task<string> GetLogFileAsync(string name) {
            BackupLog.BackupLogging logging = new BackupLog.BackupLogging();
            string fileName = logging.GetFileName(name);
            if (!System.IO.File.Exists(fileName))
                return this.__ResStr("noLog", "** No Log Available **");
            else
                return await YetaWF.Core.IO.FileSystem.FileSystemProvider.ReadAllTextAsync(fileName);
        }


        public class DisplayModel {

            [Caption("Description"), Description("The description for this server"), UIHint("String"), ReadOnly]
            public string Description { get; set; }
            [Caption("Server Type"), Description("The type of this server"), UIHint("Enum"), ReadOnly]
            public ServerEntry.ServerTypeEnum ServerType { get; set; }
            //folder
            public bool FolderEnabled { get; set; }
            [Caption("Backup Folder"), Description("Defines the local folder where backups are saved"), UIHint("String"), ReadOnly, Category("Folder Backup"), SuppressIf("FolderEnabled", false)]
            public string FolderLocation { get; set; }
            //ftp
            public bool FTPEnabled { get; set; }
            [Caption("FTP Server"), Description("Defines the FTP server where backups are uploaded"), UIHint("Alnonix_DBBackupRestore_FTPServerId"), ReadOnly, SuppressIf("FTPEnabled", false)]
            public int FTPServer { get; set; }

            /// <summary>
            /// This is the only field without ReadOnly, so the user can switch the periodic log
            /// refresh off.
            /// </summary>
            [Caption("Refresh Log"), Description("Defines whether the log is refreshed every 5 seconds"), UIHint("Boolean")]
            public bool LogRefresh { get; set; }
            [Caption("Log"), Description("Shows all informational and error messages generated while the backup was taken"), UIHint("TextAreaSourceOnly"), ReadOnly, AdditionalMetadata("EmHeight", 20), SuppressEmpty]
            public string Log { get; set; }

            /// <summary>
            /// The hidden name is rendered with the form, which gives the page the server name for
            /// GetServerLog requests.
            /// </summary>
            [UIHint("Hidden")]
            public string Name { get; set; }

            /// <summary>
            /// CopyData fills the model from the entry, and LogRefresh is then forced on, so every
            /// view of a server starts with refreshing enabled.
            /// </summary>
            public void SetData(ServerEntry data) {
                ObjectSupport.CopyData(data,this);
                LogRefresh = true;
            }
        }
    }
}
