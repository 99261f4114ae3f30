/*
 * Shows and saves the application's backup settings through a form: an account key and token, a
 * SQL backup query and temp folder, and the paths and argument templates for the PostgreSQL and
 * MySQL dump tools. The GET action loads the single Config record into the nested Model and
 * returns the full view. The POST action validates the posted Model, including whether the dump
 * tool paths for the current OS exist, and then merges it into a freshly read Config. It then
 * stores the result and picks a response from how much the settings changed. Model moves data to
 * and from Config with ObjectSupport.CopyData, and reads ShowInternals from the current user's
 * settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core.Controllers;
using YetaWF.Core.Identity;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;
using YetaWF.Modules.Identity.Support;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    /// <summary>
    /// The controller reads and writes settings only through ConfigDataProvider, opening a new
    /// provider per request inside a using block so it is disposed when the action ends.
    /// </summary>
    public class ConfigModuleController : ControllerImpl<ConfigModule> {

        public ConfigModuleController() { }

        /// <summary>
        /// The form model for the settings page; its property attributes set the captions,
        /// categories, lengths and conditional rules the form uses.
        /// </summary>
        [Trim]
        public class Model {

            /// <summary>
            /// Required and capped at 80 characters after trimming, so an empty or whitespace-only
            /// key fails validation.
            /// </summary>
            [Category("Account")]
            [Caption("Account Key"), Description("Enter the account key - It is required to connect to https://service.example and to provide email and/or SMS services for this application - Free trials are available at https://service.example")]
            [UIHint("Text40"), StringLength(80), Required, Trim]
            [TextBelow(@"Enter the account key/token which you can receive at https://service.example. Free trials are available. Large scale users of ubackup can sign up for additional services, including additional database servers, FTP servers and text message notifications.")]
            public string AuthKey { get; set; }
            [Category("Account")]
            [Caption("Account Token"), Description("Enter the account token - It is required to provide email and/or SMS services for this application - Free trials are available at https://service.example")]
            [UIHint("Text40"), StringLength(80), Required, Trim]
            public string Token { get; set; }

            /// <summary>
            /// Optional; the help text says a blank value disables SQL backups and that {Database}
            /// and {FileName} are the placeholders put into the query.
            /// </summary>
            [Caption("SQL Backup Query"), Description("Defines the query used to take SQL database backups - If not provided, SQL backups are not available")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("SQL")]
            [TextBelow(@"Defines the query used to take SQL database backups. If the query is not provided, SQL backups are not available.
You can customize the query to suit your needs. Make sure to include the token ""{Database}"" which is replaced by the database name and ""{FileName}"" which is replaced by the backup file name.

Default: BACKUP DATABASE [{Database}] TO DISK = '{FileName}'
")]
            public string SQLBackupQuery { get; set; }
            /// <summary>
            /// FolderPathValidation applies to this field; the help text says the folder must be
            /// reachable by both this application and the SQL server.
            /// </summary>
            [Caption("SQL Temp. Folder"), Description("Defines the folder used to hold backup files during the backup process - This folder MUST be accessible by both ubackup and the SQL server where the backup is taken - This must be a shared folder for both Docker and IIS")]
            [UIHint("Text80"), StringLength(200), FolderPathValidation, Trim]
            [Category("SQL")]
            [HelpLink("https://service.example/Documentation/Topic/g_installing_sqlshared")]
            [TextBelow(@"Defines the temporary folder used to create backup files. This folder MUST be accessible by both this instance of ubackup and the SQL server where the backup is taken. This must be a shared folder for both Docker and IIS.")]
            public string SQLTempFolder { get; set; }
            /// <summary>
            /// ProcessIf ties this field to IsWindows being true, and the Linux twin below to
            /// IsLinux, so on a given host only one of the two path fields takes part in the form.
            /// </summary>
            [Caption("PostgreSQL pg_dump"), Description("Defines the path for the pg_dump utility used to take PostgreSQL database backups - If not provided, PostgreSQL backups are not available")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("PostgreSQL")]
            [ProcessIf(nameof(IsWindows), true)]
            [TextBelow(@"Defines the path to the pg_dump utility used to take PostgreSQL database backups. If not provided, PostgreSQL backups are not available.")]
            public string PostgresPgDumpWindows { get; set; }
            [Caption("PostgreSQL pg_dump"), Description("Defines the path for the pg_dump utility used to take PostgreSQL database backups - If not provided, PostgreSQL backups are not available")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("PostgreSQL")]
            [ProcessIf(nameof(IsLinux), true)]
            [TextBelow(@"Defines the path to the pg_dump utility used to take PostgreSQL database backups. The ubackup Docker container includes the pg_dump utility, so this typically does not need to be changed.
If not provided, PostgreSQL backups are not available.")]
            public string PostgresPgDumpLinux { get; set; }
            /// <summary>
            /// RequiredIfSupplied is listed once for each OS-specific path, so the argument
            /// template is required whenever either pg_dump path holds a value.
            /// </summary>
            [Caption("pg_dump Arguments"), Description("Defines the arguments passed to the pg_dump utility - Use {UserName} to substitute the user name, {Password} for the password, {Host} for the host name, {Port} for the port - Both {Database} and {FileName} must be specified and will be replaced by the database name and the target file name respectively")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("PostgreSQL")]
            [TextBelow(@"Defines the arguments passed to the pg_dump utility used to take PostgreSQL database backups. 
You can modify the arguments to suit your needs. Make sure to include {UserName} to substitute the user name, {Password} for the password, {Host} for the host name, {Port} for the port. Both {Database} and {FileName} must be specified and will be replaced by the database name and the target file name respectively.

Default: --dbname=""postgresql://{UserName}:{Password}@{Host}:{Port}/{Database}"" -f ""{FileName}""")]
            [RequiredIfSupplied(nameof(PostgresPgDumpLinux))]
            [RequiredIfSupplied(nameof(PostgresPgDumpWindows))]
            public string PostgresPgDumpArguments { get; set; }
            /// <summary>
            /// Works like the PostgreSQL pair above: a Windows-only and a Linux-only path, and a
            /// blank path disables MySQL backups.
            /// </summary>
            [Caption("MySQL mysqldump"), Description("Defines the path for the mysqldump utility used to take MySQL database backups - If not provided, MySQL backups are not available")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("MySQL")]
            [ProcessIf(nameof(IsWindows), true)]
            [TextBelow(@"Defines the path to the mysqldump utility used to take MySQL database backups. If not provided, MySQL backups are not available.")]
            public string MySQLDumpWindows { get; set; }
            [Caption("MySQL mysqldump"), Description("Defines the path for the mysqldump utility used to take MySQL database backups - If not provided, MySQL backups are not available")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("MySQL")]
            [ProcessIf(nameof(IsLinux), true)]
            [TextBelow(@"Defines the path to the mysqldump utility used to take MySQL database backups. The ubackup Docker container includes the mysqldump utility, so this typically does not need to be changed.
If not provided, MySQL backups are not available.")]
            public string MySQLDumpLinux { get; set; }
            /// <summary>
            /// Required whenever either mysqldump path is supplied, in the same way as the pg_dump
            /// arguments.
            /// </summary>
            [Caption("mysqldump Arguments"), Description("Defines the arguments passed to the mysqldump utility - Use {UserName} to substitute the user name, {Password} for the password, {Host} for the host name, {Port} for the port - Both {Database} and {FileName} must be specified and will be replaced by the database name and the target file name respectively")]
            [UIHint("Text80"), StringLength(200), Trim]
            [Category("MySQL")]
            [TextBelow(@"Defines the arguments passed to the mysqldump utility used to take MySQL database backups. 
You can modify the arguments to suit your needs. Make sure to include {UserName} to substitute the user name, {Password} for the password, {Host} for the host name, {Port} for the port. Both {Database} and {FileName} must be specified and will be replaced by the database name and the target file name respectively.

Default: -h""{Host}"" -P{Port} -u""{UserName}"" -p""{Password}"" --result-file ""{FileName}"" ""{Database}""")]
            [RequiredIfSupplied(nameof(MySQLDumpLinux))]
            [RequiredIfSupplied(nameof(MySQLDumpWindows))]
            public string MySQLDumpArguments { get; set; }

            /// <summary>
            /// These three timestamps are hidden unless ShowInternals is true; when hidden,
            /// Config_Partial restores them from the stored config so a save does not wipe them.
            /// </summary>
            [Caption("Application Dismissed"), Description("The date/time the last application notification was dismissed")]
            [UIHint("DateTime")]
            [Category("Account")]
            [SuppressIf(nameof(ShowInternals), false)]
            public DateTime? ApplicationAnnouncementDismissed { get; set; }
            [Caption("Account Dismissed"), Description("The date/time the last account notification was dismissed")]
            [UIHint("DateTime")]
            [Category("Account")]
            [SuppressIf(nameof(ShowInternals), false)]
            public DateTime? AccountAnnouncementDismissed { get; set; }
            [Caption("New Version Dismissed"), Description("The date/time the last new version notification was dismissed")]
            [UIHint("DateTime")]
            [Category("Account")]
            [SuppressIf(nameof(ShowInternals), false)]
            public DateTime? NewVersionDismissed { get; set; }

            /// <summary>
            /// A plain on/off setting copied straight into Config with the other properties.
            /// </summary>
            [Category("Diagnostics")]
            [Caption("Verbose Logs"), Description("Defines whether backup logs are more detailed")]
            [UIHint("Boolean")]
            public bool VerboseLogs { get; set; }

            /// <summary>
            /// Set by UpdateDataAsync from the user's settings, so any value bound from the request
            /// is overwritten before it is used.
            /// </summary>
            public bool ShowInternals { get; set; }

            /// <summary>
            /// Computed from the running OS on each read rather than stored; on a host that is
            /// neither Windows nor Linux both are false.
            /// </summary>
            [UIHint("Hidden")]
            public bool IsWindows { get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); } }
            [UIHint("Hidden")]
            public bool IsLinux { get { return RuntimeInformation.IsOSPlatform(OSPlatform.Linux); } }

            public bool PostgresSupported { get; set; }
            public bool MySQLSupported { get; set; }

            /// <summary>
            /// Copies this model's values onto the given Config and returns that same instance, so
            /// the caller's object is changed in place.
            /// </summary>
            public Config GetData(Config data) {
                ObjectSupport.CopyData(this, data);
                return data;
            }
            /// <summary>
            /// The reverse copy, filling this model from a Config.
            /// </summary>
            public void SetData(Config data) {
                ObjectSupport.CopyData(data, this);
            }
            /// <summary>
            /// Needs no await; it finishes synchronously and returns a completed task.
            /// </summary>
            public Task UpdateDataAsync() {
                ShowInternals = UserSettings.GetProperty<bool>("ShowInternals");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Loads the stored settings and shows them; a missing record is an error, not an empty
        /// form.
        /// </summary>
        [AllowGet]
        public async Task<ActionResult> Config() {
            using (ConfigDataProvider dataProvider = new ConfigDataProvider()) {
                Model model = new Model();
                Config l = await dataProvider.GetItemAsync();
                // Throwing here, not falling back to a new Config, means the page cannot be shown
                // until a settings record exists.
                if (l == null)
                    throw new Error(this.__ResStr("notFound", "The {0} settings could not be found", "ubackup"));
                model.SetData(l);
                // Runs after SetData so that ShowInternals reflects the user's setting, whatever
                // was copied from the stored config.
                await model.UpdateDataAsync();
                return View(model);
            }
        }

        /// <summary>
        /// Handles the settings form post; anti-forgery checking and demo-mode exclusion come from
        /// the attributes.
        /// </summary>
        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> Config_Partial(Model model) {
            using (ConfigDataProvider configDP = new ConfigDataProvider()) {

                // ShowInternals must be set before anything reads it, because it decides below
                // whether the hidden timestamps are kept.
                await model.UpdateDataAsync();
                // Attribute validation (required fields, lengths, folder path) is checked first,
                // so the file checks only run on an otherwise valid form.
                if (!ModelState.IsValid) return PartialView(model);

                // check if specified files exist
                if (model.IsWindows) {
                    // A blank path is skipped, since it means the tool is disabled; for example, a
                    // Windows path to a pg_dump.exe that does not exist adds an error to that
                    // field, while a blank MySQL path adds none.
                    if (!string.IsNullOrWhiteSpace(model.PostgresPgDumpWindows) && !System.IO.File.Exists(model.PostgresPgDumpWindows)) {
                        ModelState.AddModelError(nameof(Model.PostgresPgDumpWindows), this.__ResStr("pgdumpWin", "The pg_dump utility is not located at {0}", model.PostgresPgDumpWindows));
                    }
                    // Each tool is checked on its own, so both fields can get an error in the same
                    // post.
                    if (!string.IsNullOrWhiteSpace(model.MySQLDumpWindows) && !System.IO.File.Exists(model.MySQLDumpWindows)) {
                        ModelState.AddModelError(nameof(Model.MySQLDumpWindows), this.__ResStr("mysqldumpWin", "The mysqldump utility is not located at {0}", model.MySQLDumpWindows));
                    }
                } else if (model.IsLinux) {
                    // The Linux branch runs only when the host is not Windows; on any other OS no
                    // path is checked.
                    if (!string.IsNullOrWhiteSpace(model.PostgresPgDumpLinux) && !System.IO.File.Exists(model.PostgresPgDumpLinux)) {
                        ModelState.AddModelError(nameof(Model.PostgresPgDumpLinux), this.__ResStr("pgdumpWin", "The pg_dump utility is not located at {0}", model.PostgresPgDumpLinux));
                    }
                    // Same check for the Linux mysqldump path.
                    if (!string.IsNullOrWhiteSpace(model.MySQLDumpLinux) && !System.IO.File.Exists(model.MySQLDumpLinux)) {
                        ModelState.AddModelError(nameof(Model.MySQLDumpLinux), this.__ResStr("mysqldumpWin", "The mysqldump utility is not located at {0}", model.MySQLDumpLinux));
                    }
                }
                // Returns the form with the file-existence errors, if any were added, before
                // anything is saved.
                if (!ModelState.IsValid) return PartialView(model);

                // get original config, save new config
                Config origConfig = await configDP.GetItemAsync();

                // A second read gives the object to be edited, while origConfig is kept both for
                // restoring hidden fields and for the change comparison below; that comparison
                // relies on the two being separate objects.
                Config config = await configDP.GetItemAsync();
                // Writes every posted model value onto the fresh config, including timestamp
                // fields that may have posted as null.
                config = model.GetData(config);

                // When the timestamps were not shown, their posted values do not reflect user
                // input, so the stored values are put back.
                if (!model.ShowInternals) {
                    // preserve internals
                    config.ApplicationAnnouncementDismissed = origConfig.ApplicationAnnouncementDismissed;
                    // All three dismissed timestamps are restored together; dropping one would let
                    // a normal save clear that notification state.
                    config.AccountAnnouncementDismissed = origConfig.AccountAnnouncementDismissed;
                    config.NewVersionDismissed = origConfig.NewVersionDismissed;
                }
                // Copies the final config back into the model, so the returned form shows exactly
                // what was saved, including any restored timestamps.
                model.SetData(config);
                // Saving happens before the change check, so the response below only controls how
                // the UI reacts, not whether the data is stored.
                await configDP.UpdateConfigAsync(config);

                // Compares the stored and the new config to decide whether a plain message, a page
                // reload or a restart notice fits.
                switch (ObjectSupport.EvaluateModelChanges(origConfig, config)) {
                    // No change needing extra action: the form just reports that the settings were
                    // saved.
                    case ObjectSupport.ModelDisposition.None:
                        return FormProcessed(model, this.__ResStr("okSaved", "{0} settings saved", "ubackup"));
                    // Closing the form reloads the page, and a redirect is forced, so changed
                    // settings show up at once.
                    case ObjectSupport.ModelDisposition.PageReloadRequired:
                        return FormProcessed(model, this.__ResStr("okSaved", "{0} settings saved", "ubackup"), OnClose: OnCloseEnum.ReloadPage, ForceRedirect: true);
                    // Saved, but the message warns that the change only applies after the
                    // application restarts.
                    case ObjectSupport.ModelDisposition.SiteRestartRequired:
                        return FormProcessed(model, this.__ResStr("okSavedRestart", "{0} settings saved - These settings won't take effect until {0} is restarted", "ubackup"));
                }
            }
            // Reached for any disposition not handled in the switch, and answers with the plain
            // saved message.
            return FormProcessed(model, this.__ResStr("okSaved", "{0} settings saved", "ubackup"));
        }
    }
}
