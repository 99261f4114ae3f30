/*
 * Schedules a restore of a SQL Server database from a backup file onto a configured server entry.
 * The GET action loads the entry by name, rejects types other than Sql, fills EditModel and titles
 * the module. The POST action reloads the entry by the hidden ServerName and refreshes the
 * connection settings and upload control through UpdateData before validation. It then passes the
 * server name, the chosen database name and the file to ScheduledRestore.ScheduleRestoreAsync. The
 * restore is only scheduled; the request does not wait for it. NewDB decides whether the database
 * name is typed in as a new one or selected from existing databases.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Alnonix.Modules.DBBackupRestore.Scheduler;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    [SuppressMessage("YetaWFLint", "YW901:Inline Localization", Justification = "YetaWF Module")]
    [SuppressMessage("YetaWFLint", "YW903:Class with localized properties are not using model binding", Justification = "YetaWF Module")]
    public class EditRestoreModuleController : ControllerImpl<EditRestoreModule> {
        public EditRestoreModuleController() { }

        [AllowGet]
        public async Task<ActionResult> EditRestore(string name) {
            using (ServerEntryDataProvider serverEntryDP = new ServerEntryDataProvider()) {
                EditModel model = new EditModel();
                ServerEntry? se = await serverEntryDP.GetItemAsync(name);
                if (se == null)
                    throw new Error(this.__ResStr("notFound", "Server entry {0} not found"), name);
                // Only entries of type Sql can be restored here. Any other type throws before a
                // form is shown.
                if (se.ServerType != ServerEntry.ServerTypeEnum.Sql)
                    throw new Error(this.__ResStr("notSql", "Server entry {0} is not a SQL Server - Only SQL Server database restores are currently supported"), name);
                // SetData copies the matching entry properties, and UpdateData then sets the SQL
                // connection fields, ServerName and the upload control explicitly.
                model.SetData(se);
                model.UpdateData(se);
                Module.Title = this.__ResStr("modTitle", "Restore To Server \"{0}\"", name);
                return View(model);
            }
        }

        [ExcludeDemoMode]
        [AllowPost]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> EditRestore_Partial(EditModel model) {
            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {

                // The entry is reloaded by the hidden ServerName. If it no longer exists, the
                // action throws instead of redisplaying the form.
                ServerEntry? se = await serverDP.GetItemAsync(model.ServerName);
                if (se == null)
                    throw new Error(this.__ResStr("noServer", "Server {0} not found", model.ServerName));
                // UpdateData runs before the validity check so that a redisplayed form again has
                // the connection settings for the database picker and a configured upload control.
                model.UpdateData(se);
                if (!ModelState.IsValid)
                    return PartialView(model);

                // process the restore
                await ScheduledRestore.ScheduleRestoreAsync(model.ServerName, model.NewDB ? model.SQLDatabaseNew : model.SQLDatabase, model.RestoreFile);

                // ReloadNothing leaves the parent page as it is, since scheduling changes nothing
                // it shows.
                return FormProcessed(model, this.__ResStr("okRestore", "Restore successfully scheduled"), OnClose: OnCloseEnum.Return, OnPopupClose: OnPopupCloseEnum.ReloadNothing);
            }
        }

        [Trim]
        public class EditModel {

            /// <summary>
            /// NewDB selects the database field. When it is true, SQLDatabaseNew is required and
            /// used, so typing "Sales2" schedules a restore into "Sales2". When it is false, a
            /// SQLDatabase selection is required instead.
            /// </summary>
            [Caption("New Database"), Category("Restore")]
            [UIHint("Boolean")]
            [Description("Select if this restore is creating a new database")]
            public bool NewDB { get; set; }

            [Caption("Database"), Category("Restore")]
            [UIHint("Text40")]
            [Description("Enter the name of the SQL database to be restored")]
            [StringLength(80)]
            [RequiredIf(nameof(NewDB), true)]
            [ProcessIf(nameof(NewDB), true)]
            public string? SQLDatabaseNew { get; set; }

            [Caption("Database"), Category("Restore")]
            [UIHint("Alnonix_DBBackupRestore_Database")]
            [Description("Select the SQL database to be restored")]
            [SelectionRequiredIf(nameof(NewDB), false)]
            [ProcessIf(nameof(NewDB), false)]
            public string? SQLDatabase { get; set; }

            /// <summary>
            /// A new Info is built on every read from the four SQL fields. The database selection
            /// component uses it to list the databases on that server.
            /// </summary>
            public DatabaseComponentBase.Info SQLDatabase_Info {
                get {
                    return new DatabaseComponentBase.Info {
                        Type = ServerEntry.ServerTypeEnum.Sql,
                        Server = SQLServer,
                        Port = SQLPort,
                        UserName = SQLUserName,
                        Password = SQLPassword,
                    };
                }
            }
            /// <summary>
            /// These connection values come from the server entry through UpdateData and feed
            /// SQLDatabase_Info.
            /// </summary>
            public string SQLServer { get; set; }
            public int SQLPort { get; set; }
            public string SQLUserName { get; set; }
            public string SQLPassword { get; set; }

            /// <summary>
            /// A restore file is required whichever database option is chosen.
            /// </summary>
            [Caption("Restore File"), Category("Restore")]
            [UIHint("Alnonix_DBBackupRestore_RestoreFile")]
            [Description("Select the file containing the database backup to restore - Use ZIP, tar or tar.gz files which are automatically decompressed")]
            [Required, Trim]
            public string RestoreFile { get; set; }

            /// <summary>
            /// The upload control itself is configured in UpdateData, which sets the URLs it posts
            /// to and its button texts.
            /// </summary>
            [Caption("")]
            [UIHint("FileUpload1")]
            [Description("Upload Backup File")]
            public FileUpload1 UploadFile { get; set; }

            // Other
            [UIHint("Hidden"), ReadOnly()]
            public string ServerName { get; set; }

            /// <summary>
            /// These members supply the submit button's visibility, caption and tooltip.
            /// </summary>
            public bool __submitShown { get { return true; } }
            public string __submit { get { return this.__ResStr("submit", "Restore"); } }
            public string __submitTT { get { return this.__ResStr("submitTT", "Click to restore the selected file to the database"); } }

            /// <summary>
            /// Copies the model onto the entry including read-only properties, because skipReadOnly
            /// is false.
            /// </summary>
            public ServerEntry GetData(ServerEntry data) {
                ObjectSupport.CopyData(this, data, skipReadOnly:false);
                return data;
            }
            public void SetData(ServerEntry data) {
                ObjectSupport.CopyData(data, this, skipReadOnly:false);
            }

            /// <summary>
            /// Refreshes the connection settings and the upload control from the entry on both GET
            /// and POST. Setting ServerName from the entry's Name is what lets POST find the entry
            /// again.
            /// </summary>
            public void UpdateData(ServerEntry data) {
                SQLServer = data.SQLServer;
                SQLPort = data.SQLPort;
                SQLUserName = data.SQLUserName;
                SQLPassword = data.SQLPassword;
                ServerName = data.Name;

                // Uploads and removals go to UploadedFilesController's UploadFile and RemoveFile
                // actions. SerializeForm sends the form's values along with each upload.
                UploadFile = new FileUpload1 {
                    SelectButtonText = this.__ResStr("btnUpload", "Upload Backup File ..."),
                    DropFilesText = this.__ResStr("textUpload", "Drop files here to upload"),
                    SaveURL = Utility.UrlFor(typeof(UploadedFilesController), nameof(UploadedFilesController.UploadFile)),
                    RemoveURL = Utility.UrlFor(typeof(UploadedFilesController), nameof(UploadedFilesController.RemoveFile)),
                    SerializeForm = true,
                };
            }
        }
    }
}
