/*
 * Lets a user load and edit one stored database server backup entry, including its connection,
 * backup targets, notifications and schedule. The GET action reads the entry by name, fills an
 * EditModel through SetDataAsync and then adds the configuration-dependent flags through
 * UpdateDataAsync. The POST action locks the entry under the name it had when the form was loaded,
 * reloads it and tests the connection for the selected server type. Unless the post is an Apply,
 * it then checks the targets, the database selection and the schedule. Finally it merges the form
 * into the stored entry with GetData and saves it under the old name, which lets a save rename the
 * entry. EditModel holds three parallel groups of connection fields, and only the group that
 * matches ServerType is copied to or from the entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.DataProvider.MySQL;
using Alnonix.Modules.DBBackupRestore.DataProvider.Postgres;
using Alnonix.Modules.DBBackupRestore.DataProvider.SQL;
using Alnonix.Modules.DBBackupRestore.Modules;
using Alnonix.Modules.DBBackupRestore.Models.Attributes;

using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    /// <summary>
    /// Controller for the edit module; one GET action builds the form and one POST action validates
    /// and saves it, both opening their own ServerEntryDataProvider for the length of the request.
    /// </summary>
    public class EditServerModuleController : ControllerImpl<EditServerModule> {
        public EditServerModuleController() { }

        /// <summary>
        /// Returns the full edit view for the entry whose key is name. A missing entry throws an
        /// Error rather than showing an empty form. SetDataAsync must run before UpdateDataAsync,
        /// since UpdateDataAsync only adds the supported flags and not-available texts on top of
        /// the copied data.
        /// </summary>
        [AllowGet]
        public async Task<ActionResult> EditServer(string name) {

            using (ServerEntryDataProvider dataProvider = new ServerEntryDataProvider()) {
                EditModel model = new EditModel();

                // The lookup is by the entry's name, which is the same key that EditServer_Partial
                // later locks and updates.
                ServerEntry item = await dataProvider.GetItemAsync(name);
                if (item == null) throw new Error(this.__ResStr("notFound", "Server entry {0} not found"), name);

                await model.SetDataAsync(item);

                // The page title shows the requested name, not a name read back from the entry.
                Module.Title = this.__ResStr("modTitle", "Database Server {0}", name);
                await model.UpdateDataAsync();
                return View(model);
            }
        }

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> EditServer_Partial(EditModel model) {

            // Captured before anything else touches the model, because SetDataAsync near the end
            // sets OriginalName to the new Name. The lock, the reload, the error messages and
            // UpdateItemAsync all need the key the entry had when the form was loaded.
            string originalName = model.OriginalName;
            // The hidden supported flags and not-available texts come back from the browser; they
            // are recomputed from the current configuration so every returned view shows fresh
            // values.
            await model.UpdateDataAsync();

            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                // Locking on the original name covers the whole read-validate-update sequence, so
                // another edit of the same entry cannot slip in between the reload and the update.
                using (ILockObject lockObject = await serverDP.LockAsync(originalName)) {

                    // The entry is reloaded under the lock. If it was deleted after the form was
                    // loaded, the error is attached to Name and the form is shown again without
                    // saving.
                    ServerEntry data = await serverDP.GetItemAsync(originalName);
                    if (data == null) {
                        ModelState.AddModelError(nameof(model.Name), this.__ResStr("alreadyDeleted", "Database server {0} has been removed and can no longer be updated", originalName));
                        return PartialView(model);
                    }
                    // Copies from the stored entry into the posted model, under the setting given
                    // by the third argument, before any validation runs.
                    ObjectSupport.CopyData(data, model, true);

                    // Attribute-based validation errors stop processing here, before any
                    // connection attempt is made.
                    if (!ModelState.IsValid)
                        return PartialView(model);

                    // Only the server type selected in the form is tested. Each
                    // ValidateServerAsync returns an error text, and a null, empty or
                    // whitespace-only result counts as success. The error is attached to that
                    // type's Server field. A ServerType outside the three cases skips the
                    // connection test.
                    switch (model.ServerType) {
                        case ServerEntry.ServerTypeEnum.Sql:
                            string error = await SQLDataProvider.ValidateServerAsync(model.SQLServer, model.SQLPort, model.SQLUserName, model.SQLPassword);
                            if (!string.IsNullOrWhiteSpace(error)) ModelState.AddModelError(nameof(model.SQLServer), this.__ResStr("sqlBad", "The SQL database server cannot be accessed - {0}", error));
                            break;
                        case ServerEntry.ServerTypeEnum.Postgres:
                            string errorP = await PostgresDataProvider.ValidateServerAsync(model.PostgresServer, model.PostgresPort, model.PostgresUserName, model.PostgresPassword);
                            if (!string.IsNullOrWhiteSpace(errorP)) ModelState.AddModelError(nameof(model.PostgresServer), this.__ResStr("postgresBad", "The PostgreSQL database server cannot be accessed - {0}", errorP));
                            break;
                        case ServerEntry.ServerTypeEnum.MySql:
                            string errorMy = await MySQLDataProvider.ValidateServerAsync(model.MySQLServer, model.MySQLPort, model.MySQLUserName, model.MySQLPassword);
                            if (!string.IsNullOrWhiteSpace(errorMy)) ModelState.AddModelError(nameof(model.MySQLServer), this.__ResStr("mysqlBad", "The MySQL database server cannot be accessed - {0}", errorMy));
                            break;
                    }

                    if (!ModelState.IsValid)
                        return PartialView(model);

                    // An Apply post stops here once the connection test has passed. It returns the
                    // form without saving and without the target, database and schedule rules
                    // below, so a half-finished form can be refreshed.
                    if (IsApply)
                        return PartialView(model);

                    if (!ModelState.IsValid)
                        return PartialView(model);

                    // At least one backup target must be on. The same message goes on both
                    // checkboxes so that both are marked.
                    if (!model.FTPEnabled && !model.FolderEnabled) {
                        ModelState.AddModelError(nameof(model.FTPEnabled), this.__ResStr("noTarget", "Both FTP and folder backups are disabled - At least one should be enabled"));
                        ModelState.AddModelError(nameof(model.FolderEnabled), this.__ResStr("noTarget", "Both FTP and folder backups are disabled - At least one should be enabled"));
                    }
                    // Only the database list for the selected type must be non-empty; lists kept
                    // for the other types are ignored, and GetData drops them anyway.
                    switch (model.ServerType) {
                        case ServerEntry.ServerTypeEnum.Sql:
                            if (model.SQLDatabases.Count == 0)
                                ModelState.AddModelError(nameof(model.SQLDatabases), this.__ResStr("noSQLDBs", "No SQL databases have been selected for backup - At least one should be selected"));
                            break;
                        case ServerEntry.ServerTypeEnum.Postgres:
                            if (model.PostgresDatabases.Count == 0)
                                ModelState.AddModelError(nameof(model.PostgresDatabases), this.__ResStr("noPostgresDBs", "No PostgreSQL databases have been selected for backup - At least one should be selected"));
                            break;
                        case ServerEntry.ServerTypeEnum.MySql:
                            if (model.MySQLDatabases.Count == 0)
                                ModelState.AddModelError(nameof(model.MySQLDatabases), this.__ResStr("noMySqlDBs", "No MySQL databases have been selected for backup - At least one should be selected"));
                            break;
                    }

                    // Interval, daily and one-time backups count through their Enable flags, while
                    // weekly and monthly count whenever a day is chosen. For example, all three
                    // flags false with WeeklyDay set to Monday passes, while everything false or
                    // null fails.
                    if (!model.EnableInterval && !model.EnableDailyBackups && model.WeeklyDay == null && model.MonthlyDay == null && !model.EnableRunDateTime) {
                        ModelState.AddModelError(nameof(model.EnableInterval), this.__ResStr("noSchedule", "No backup schedule has been selected - At least one backup schedule must be selected"));
                    }
                    // RunDateTime is compared with DateTime.UtcNow, so the posted value is
                    // expected in UTC. A value one second in the past is rejected. Only an enabled
                    // one time backup is checked.
                    if (model.EnableRunDateTime && model.RunDateTime != null) {
                        if (model.RunDateTime.Value < DateTime.UtcNow)
                            ModelState.AddModelError(nameof(model.RunDateTime), this.__ResStr("badRunTime", "The date/time for the one time backup is in the past"));
                    }

                    // All of the target, database and schedule errors are gathered first, so a
                    // single post reports every one of them together.
                    if (!ModelState.IsValid)
                        return PartialView(model);

                    // GetData writes the form over the stored entry and clears the schedules that
                    // are turned off. SetDataAsync then refreshes the model from that merged
                    // entry, so the Enable flags, OriginalName and notification texts shown
                    // afterwards match what is saved.
                    data = model.GetData(data);
                    await model.SetDataAsync(data);

                    // The update is keyed by the original name, so a changed Name renames the
                    // entry. NewKeyExists means another entry already uses the new name, and
                    // RecordDeleted means the entry disappeared before the update. Any other
                    // status falls through to a successful save.
                    switch (await serverDP.UpdateItemAsync(originalName, data, true, true)) {
                        case UpdateStatusEnum.NewKeyExists:
                            ModelState.AddModelError(nameof(model.Name), this.__ResStr("alreadyExists", "Database server {0} already exists", model.Name));
                            return PartialView(model);
                        case UpdateStatusEnum.RecordDeleted:
                            ModelState.AddModelError(nameof(model.Name), this.__ResStr("alreadyDeleted", "Database server {0} has been removed and can no longer be updated", originalName));
                            return PartialView(model);
                    }
                    // The early returns above rely on the using block to release the lock; on
                    // success it is released explicitly before the form is reported as processed.
                    await lockObject.UnlockAsync();
                }
                return FormProcessed(model, this.__ResStr("okSaved", "Database server saved"));
            }
        }
        /// <summary>
        /// Form model for one database server entry. The property attributes drive rendering and
        /// validation, GetData and SetDataAsync convert to and from ServerEntry, and
        /// UpdateDataAsync fills in the values that depend on configuration.
        /// </summary>
        [Trim]
        public class EditModel {

            [Caption("Name"), Description("The name of this database server"),
             Category("DB Server"), TextBelow("Enter a name for this backup set. This name is used in backup reports."), UIHint("Text40"), StringLength(40), Required, Trim]
            public string Name { get; set; }

            [UIHint("Text80"), StringLength(100), Caption("Description"), Description("The description for this database server"), Trim,
             Category("DB Server"), TextBelow("Enter a description for this backup set. This description is intended for your own use and is not otherwise used by ubackup.")]
            public string Description { get; set; }

            /// <summary>
            /// Chooses which of the three connection groups the entry uses; the ProcessIf and
            /// RequiredIf attributes of those groups and the switches in the controller and in
            /// GetData/SetDataAsync all key off this value.
            /// </summary>
            [Caption("Type"), Description("The type of this database server"),
             Category("DB Server"), UIHint("Enum")]
            public ServerEntry.ServerTypeEnum ServerType { get; set; }

            /// <summary>
            /// Read-only message whose text is always set by UpdateDataAsync; it is tied to
            /// ServerType being Sql together with SQLSupported.
            /// </summary>
            [Caption(" "), Description(""),
             Category("DB Server"), UIHint("String"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql, nameof(SQLSupported), false)]
            public string SQLNotAvailable { get; set; }
            /// <summary>
            /// Required only while ServerType is Sql, so an entry of another type can leave the SQL
            /// fields blank.
            /// </summary>
            [Category("DB Server"), Caption("Server"), Description("Defines the SQL database server"), TextAbove("Enter the server's name as it is used to connect to the SQL database server. This can be a Docker container name or a SQL server name, depending on your setup."), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql), RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            public string SQLServer { get; set; }
            /// <summary>
            /// Limited to 0..65535, the range of a TCP port; like the server name, it is required
            /// only for the Sql type.
            /// </summary>
            [Category("DB Server"), Caption("Port"), Description("Defines the SQL database server's port"), TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 1433."), UIHint("IntValue6"), Range(0, 65535), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql), RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            public int SQLPort { get; set; }
            [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the SQL database server"), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            public string SQLUserName { get; set; }
            [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the SQL database server"), UIHint("Password20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            public string SQLPassword { get; set; }
            /// <summary>
            /// A button only, it carries no data; it is marked ReadOnly and shown only for the Sql
            /// type.
            /// </summary>
            [Category("DB Server"), Caption(" "), Description(" "), TextAbove("Click Apply to refresh the list of available databases after making changes to the SQL server connection information above or if new databases have been created."), UIHint("FormButton"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            public FormButton ApplySQL { get; set; }

            /// <summary>
            /// Names of the SQL databases to back up; GetData copies this list to the entry only
            /// when ServerType is Sql.
            /// </summary>
            [Category("DB Server"), Caption("Databases"), Description("The SQL databases for this database server"), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
            [UIHint("Alnonix_DBBackupRestore_Databases")]
            public SerializableList<string> SQLDatabases { get; set; }
            /// <summary>
            /// Rebuilt on every read from the current SQL connection fields, so it carries whatever
            /// the form holds at that moment, unsaved changes included.
            /// </summary>
            public DatabasesComponentBase.Info SQLDatabases_Info {
                get {
                    return new DatabasesComponentBase.Info {
                        Type = ServerEntry.ServerTypeEnum.Sql,
                        Server = SQLServer,
                        Port = SQLPort,
                        UserName = SQLUserName,
                        Password = SQLPassword
                    };
                }
            }

            /// <summary>
            /// Read-only message whose text is always set by UpdateDataAsync; it is tied to
            /// ServerType being Postgres together with PostgresSupported.
            /// </summary>
            [Caption(" "), Description(""),
             Category("DB Server"), UIHint("String"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres, nameof(PostgresSupported), false)]
            public string PostgresNotAvailable { get; set; }
            /// <summary>
            /// Required only while ServerType is Postgres.
            /// </summary>
            [Category("DB Server"), Caption("Server"), Description("Defines the PostgreSQL database server"), TextAbove("Enter the server's name as it is used to connect to the PostgreSQL database server. This can be a Docker container name or a PostgreSQL server name, depending on your setup."), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres),
                RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            public string PostgresServer { get; set; }
            /// <summary>
            /// Limited to 0..65535 and required only for the Postgres type.
            /// </summary>
            [Category("DB Server"), Caption("Port"), Description("Defines the PostgreSQL database server's port"), TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 5432."), UIHint("IntValue6"), Range(0, 65535), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres),
                RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            public int PostgresPort { get; set; }
            [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the PostgreSQL database server"), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            public string PostgresUserName { get; set; }
            [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the PostgreSQL database server"), UIHint("Password20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            public string PostgresPassword { get; set; }
            [Category("DB Server"), Caption(" "), Description(" "), TextAbove("Click Apply to refresh the list of available databases after making changes to the PostgreSQL server connection information above or if new databases have been created."), UIHint("FormButton"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            public FormButton ApplyPostgres { get; set; }

            /// <summary>
            /// Names of the PostgreSQL databases to back up; GetData stores this list only when
            /// ServerType is Postgres.
            /// </summary>
            [Category("DB Server"), Caption("Databases"), Description("The PostgreSQL databases for this database server"), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
            [UIHint("Alnonix_DBBackupRestore_Databases")]
            public SerializableList<string> PostgresDatabases { get; set; }
            /// <summary>
            /// Rebuilt on every read from the current PostgreSQL connection fields.
            /// </summary>
            public DatabasesComponentBase.Info PostgresDatabases_Info {
                get {
                    return new DatabasesComponentBase.Info {
                        Type = ServerEntry.ServerTypeEnum.Postgres,
                        Server = PostgresServer,
                        Port = PostgresPort,
                        UserName = PostgresUserName,
                        Password = PostgresPassword
                    };
                }
            }

            /// <summary>
            /// Read-only message whose text is always set by UpdateDataAsync; it is tied to
            /// ServerType being MySql together with MySQLSupported.
            /// </summary>
            [Caption(" "), Description(""),
             Category("DB Server"), UIHint("String"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql, nameof(MySQLSupported), false)]
            public string MySQLNotAvailable { get; set; }
            /// <summary>
            /// Required only while ServerType is MySql.
            /// </summary>
            [Category("DB Server"), Caption("Server"), Description("Defines the MySQL database server"), TextAbove("Enter the server's name as it is used to connect to the MySQL database server. This can be a Docker container name or a MySQL server name, depending on your setup."), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql),
                RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            public string MySQLServer { get; set; }
            /// <summary>
            /// Limited to 0..65535 and required only for the MySql type.
            /// </summary>
            [Category("DB Server"), Caption("Port"), Description("Defines the MySQL database server's port"), TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 3306."), UIHint("IntValue6"), Range(0, 65535), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql),
                RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            public int MySQLPort { get; set; }
            [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the MySQL database server"), UIHint("Text20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            public string MySQLUserName { get; set; }
            [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the MySQL database server"), UIHint("Password20"), StringLength(80), Trim, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            public string MySQLPassword { get; set; }
            [Category("DB Server"), Caption(" "), Description(" "), TextAbove("Click Apply to refresh the list of available databases after making changes to the MySQL server connection information above or if new databases have been created."), UIHint("FormButton"), ReadOnly, ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            public FormButton ApplyMySQL { get; set; }

            /// <summary>
            /// Names of the MySQL databases to back up; GetData stores this list only when
            /// ServerType is MySql.
            /// </summary>
            [Category("DB Server"), Caption("Databases"), Description("The MySQL databases for this database server"), ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
            [UIHint("Alnonix_DBBackupRestore_Databases")]
            public SerializableList<string> MySQLDatabases { get; set; }
            /// <summary>
            /// Rebuilt on every read from the current MySQL connection fields.
            /// </summary>
            public DatabasesComponentBase.Info MySQLDatabases_Info {
                get {
                    return new DatabasesComponentBase.Info {
                        Type = ServerEntry.ServerTypeEnum.MySql,
                        Server = MySQLServer,
                        Port = MySQLPort,
                        UserName = MySQLUserName,
                        Password = MySQLPassword
                    };
                }
            }

            /// <summary>
            /// Together with FTPEnabled, at least one of the two must be true for the POST action
            /// to save.
            /// </summary>
            [Category("Folder Backup"), Caption("Enabled"), Description("Defines whether backups to the local folder are enabled"), UIHint("Boolean")]
            public bool FolderEnabled { get; set; }
            /// <summary>
            /// Required only when folder backups are on, and checked by FolderPathValidation; up to
            /// 1000 characters.
            /// </summary>
            [Category("Folder Backup"), Caption("Backup Folder"), Description("Defines the local folder where backups are saved - The local folder must already exist"), UIHint("Text80"), StringLength(1000), FolderPathValidation, RequiredIf(nameof(FolderEnabled), true), Trim]
            public string FolderLocation { get; set; }
            /// <summary>
            /// Limited to 0..9999 days, where 0 keeps every backup; required only when folder
            /// backups are on.
            /// </summary>
            [Category("Folder Backup"), Caption("Retention Days"), Description("Defines how many days a backup is saved - After the specified number of days, expired backups are removed - Set to 0 to keep all backups indefinitely"), UIHint("IntValue4"), Range(0, 9999), RequiredIf(nameof(FolderEnabled), true)]
            public int FolderRetention { get; set; }
            [Category("Folder Backup"), Caption("Compression"), Description("Defines whether backups are compressed before saving"), UIHint("Enum")]
            public ServerEntry.CompressFormatEnum FolderCompressFormat { get; set; }

            [Category("FTP Backup"), Caption("Enabled"), Description("Defines whether backups to the defined FTP server are enabled"), UIHint("Boolean")]
            public bool FTPEnabled { get; set; }
            /// <summary>
            /// Holds the numeric id of the chosen FTP server, not its name; a selection is required
            /// only when FTP backups are on.
            /// </summary>
            [Category("FTP Backup"), Caption("FTP Server"), Description("Defines the FTP server where backups are uploaded"), UIHint("Alnonix_DBBackupRestore_FTPServerId"), AdditionalMetadata("ShowSelect", true), SelectionRequiredIf(nameof(FTPEnabled), true)]
            public int FTPServer { get; set; }
            /// <summary>
            /// This field is only required when FTPEnabled is true.
            /// </summary>
            [Category("FTP Backup"), Caption("Remote Folder"), Description("Defines the name of the remote folder - Must begin with / - If the remote folder doesn't exist, it is created when the next backup takes place"), UIHint("Text40"), StringLength(80), FTPFolderValidation, RequiredIf(nameof(FTPEnabled), true), Trim]
            public string FTPFolder { get; set; }
            /// <summary>
            /// Unlike FolderRetention, this has no RequiredIf, so only the 0..9999 range applies.
            /// </summary>
            [Category("FTP Backup"), Caption("Retention Days"), Description("Defines how many days a backup is saved - After the specified number of days, expired backups are removed - Set to 0 to keep all backups indefinitely"), UIHint("IntValue4"), Range(0, 9999)]
            public int FTPRetention { get; set; }
            [Category("FTP Backup"), Caption("Compression"), Description("Defines whether backups are compressed before uploading"), UIHint("Enum")]
            public ServerEntry.CompressFormatEnum FTPCompressFormat { get; set; }

            [Category("Notifications"), Caption("Success Notifications"), Description("Defines whether notifications for successful backups are enabled"), UIHint("Enum")]
            public ServerEntry.NotificationsEnum NotificationsSuccess { get; set; }
            [Category("Notifications"), Caption("Failure Notifications"), Description("Defines whether notifications for failed backups are enabled - Notifications are sent for any failures, including partial failures"), UIHint("Enum")]
            public ServerEntry.NotificationsEnum NotificationsFailure { get; set; }

            /// <summary>
            /// Set by SetDataAsync only when the account has email notifications off; otherwise it
            /// stays null.
            /// </summary>
            [Category("Notifications"), Caption("Enable Emails"), Description("Email notifications are not enabled - Click the Help link to register your email address"), UIHint("String"), ReadOnly, SuppressEmpty, HelpLink("https://backupservice.example/User/Register")]
            public string EnableEmailText { get; set; }

            /// <summary>
            /// Starts empty in the constructor and is copied to and from the entry by CopyData
            /// together with the other matching properties.
            /// </summary>
            [Category("Notifications"), Caption("Email Addresses"), Description("Defines the email addresses that receive notifications"), UIHint("Alnonix_DBBackupRestore_ListOfEmailAddresses")]
            [TextBelow("Once saved, newly added email addresses will receive an opt-in message. In order to receive notifications, confirm the email address with the link provided in the opt-in message.")]
            public SerializableList<ServerEntry.EmailEntry> NotificationEmails { get; set; }

            /// <summary>
            /// Set by SetDataAsync only when the account has text messages off; otherwise it stays
            /// null.
            /// </summary>
            [Category("Notifications"), Caption("Enable Text Messages"), Description(""), UIHint("String"), ReadOnly, SuppressEmpty, HelpLink("https://backupservice.example/Plans")]
            public string EnableSMSText { get; set; }
            [Category("Notifications"), Caption("Phone Numbers"), Description("Defines the phone numbers that receive text message notifications"), UIHint("Alnonix_DBBackupRestore_ListOfPhoneNumbers")]
            [TextBelow("Once saved, newly added phone numbers will receive an opt-in message. In order to receive notifications, reply START from that phone number.")]
            public SerializableList<ServerEntry.PhoneEntry> NotificationPhones { get; set; }

            /// <summary>
            /// Not kept separately in the entry; SetDataAsync derives it from whether Interval is
            /// set, and GetData clears Interval when it is false.
            /// </summary>
            [Category("Schedule"), Caption("Enable Backup Frequency"), Description("If specified, the server is backed up at the specified interval"), UIHint("Boolean")]
            public bool EnableInterval { get; set; }
            /// <summary>
            /// Accepted from one minute up to 999999 days, and required while EnableInterval is
            /// true.
            /// </summary>
            [Category("Schedule"), Caption("Backup Frequency"), Description("If specified, the server is backed up at the specified interval"), UIHint("TimeSpanDHM"), TimeSpanRange("00.00:01:00", "999999.00:00:00"), RequiredIf(nameof(EnableInterval), true), ProcessIf(nameof(EnableInterval), true, Disable=false)]
            public TimeSpan? Interval { get; set; }

            /// <summary>
            /// Derived in SetDataAsync from whether any of the four daily times is set; when false,
            /// GetData clears all four of them.
            /// </summary>
            [Category("Schedule"), Caption("Enable Daily Backups"), Description("If specified, the server is backed up daily at the defined times"), UIHint("Boolean")]
            public bool EnableDailyBackups { get; set; }
            /// <summary>
            /// Up to four daily times can be given in slots 1 to 4, and any of them may stay empty.
            /// </summary>
            [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay"), ProcessIf(nameof(EnableDailyBackups), true, Disable=false)]
            public TimeOfDay DailyTimeOfDay1 { get; set; }
            [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay"), ProcessIf(nameof(EnableDailyBackups), true, Disable=false)]
            public TimeOfDay DailyTimeOfDay2 { get; set; }
            [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay"), ProcessIf(nameof(EnableDailyBackups), true, Disable=false)]
            public TimeOfDay DailyTimeOfDay3 { get; set; }
            [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay"), ProcessIf(nameof(EnableDailyBackups), true, Disable=false)]
            public TimeOfDay DailyTimeOfDay4 { get; set; }

            /// <summary>
            /// Null means no weekly backup; any chosen day counts as a schedule in the POST check,
            /// whatever the other flags are.
            /// </summary>
            [Category("Schedule"), Caption("Weekly Backup"), Description("If specified, the server is backed on the selected weekday at the specified time \"Time Of Day (Weekly)\""), UIHint("DayOfWeek")]
            public DayOfWeek? WeeklyDay { get; set; }
            /// <summary>
            /// Required and processed only when WeeklyDay has a value.
            /// </summary>
            [Category("Schedule"), Caption("Time Of Day (Weekly)"), Description("If specified, the server is backed up at the specified time on the selected weekday"), UIHint("TimeOfDay"), RequiredIfSupplied(nameof(WeeklyDay)), ProcessIfSupplied(nameof(WeeklyDay), Disable=false)]
            public TimeOfDay WeeklyTimeOfDay { get; set; }

            /// <summary>
            /// Null means no monthly backup; any value counts as a schedule in the POST check.
            /// </summary>
            [Category("Schedule"), Caption("Monthly Backup"), Description("If specified, the server is backed on the selected day of the month at the specified time \"Time Of Day (Monthly)\" - If a month has fewer days than the specified day of the month, the server is backed up on the last day"), UIHint("DayOfMonth")]
            public int? MonthlyDay { get; set; }
            /// <summary>
            /// Required and processed only when MonthlyDay has a value.
            /// </summary>
            [Category("Schedule"), Caption("Time Of Day (Monthly)"), Description("If specified, the server is backed up at the specified time on the selected day of the month"), UIHint("TimeOfDay"), RequiredIfSupplied(nameof(MonthlyDay)), ProcessIfSupplied(nameof(MonthlyDay), Disable=false)]
            public TimeOfDay MonthlyTimeOfDay { get; set; }

            /// <summary>
            /// Derived in SetDataAsync from whether RunDateTime is set; when false, GetData clears
            /// RunDateTime.
            /// </summary>
            [Category("Schedule"), Caption("Enable One Time Backup"), Description("If specified, the server is backed at the specified date and time (once)"), UIHint("Boolean")]
            public bool EnableRunDateTime { get; set; }
            /// <summary>
            /// Required while EnableRunDateTime is true.
            /// </summary>
            [Category("Schedule"), Caption("One Time Backup"), Description("If specified, the server is backed at the specified date and time (once)"), UIHint("DateTime"), RequiredIf(nameof(EnableRunDateTime), true), ProcessIf(nameof(EnableRunDateTime), true, Disable=false)]
            public DateTime? RunDateTime { get; set; }

            /// <summary>
            /// These three flags are posted back hidden, but UpdateDataAsync recomputes them from
            /// the configuration on every request.
            /// </summary>
            [UIHint("Hidden")]
            public bool SQLSupported { get; set; }
            [UIHint("Hidden")]
            public bool PostgresSupported { get; set; }
            [UIHint("Hidden")]
            public bool MySQLSupported { get; set; }

            /// <summary>
            /// The entry's key when the form was loaded, posted back hidden so the POST action can
            /// find the entry even after Name has been edited.
            /// </summary>
            [UIHint("Hidden")]
            public string OriginalName { get; set; }

            /// <summary>
            /// Copies the form onto the given entry and returns that same instance. Only the
            /// database list of the selected type becomes data.Databases; for example, a Postgres
            /// entry with SQLDatabases [a] and PostgresDatabases [b] stores [b].
            /// </summary>
            public ServerEntry GetData(ServerEntry data) {
                ObjectSupport.CopyData(this, data);
                // A schedule turned off keeps no values, since its values alone turn it on.
                if (!EnableInterval) data.Interval = null;
                if (!EnableDailyBackups) data.DailyTimeOfDay1 = data.DailyTimeOfDay2 = data.DailyTimeOfDay3 = data.DailyTimeOfDay4 = null;
                if (!EnableRunDateTime) data.RunDateTime = null;
                // A ServerType outside the three cases leaves data.Databases as CopyData left it.
                switch (data.ServerType) {
                    case ServerEntry.ServerTypeEnum.Sql:
                        data.Databases = SQLDatabases;
                        break;
                    case ServerEntry.ServerTypeEnum.Postgres:
                        data.Databases = PostgresDatabases;
                        break;
                    case ServerEntry.ServerTypeEnum.MySql:
                        data.Databases = MySQLDatabases;
                        break;
                }
                return data;
            }
            /// <summary>
            /// Fills the form from an entry, the reverse of GetData, and also queries the account
            /// state for notification messages. The entry's Databases list goes into the list for
            /// its type only, and the lists of the other types keep their current contents.
            /// </summary>
            public async Task SetDataAsync(ServerEntry data) {
                ObjectSupport.CopyData(data, this);
                switch (data.ServerType) {
                    case ServerEntry.ServerTypeEnum.Sql:
                        SQLDatabases = data.Databases;
                        break;
                    case ServerEntry.ServerTypeEnum.Postgres:
                        PostgresDatabases = data.Databases;
                        break;
                    case ServerEntry.ServerTypeEnum.MySql:
                        MySQLDatabases = data.Databases;
                        break;
                }
                // Records the loaded key, so the next post can use it for the lock and the update.
                OriginalName = Name;
                // The Enable flags are derived from the stored values. For example, Interval of
                // one hour gives EnableInterval true, all four daily times null give
                // EnableDailyBackups false, and a null RunDateTime gives EnableRunDateTime false.
                EnableInterval = Interval != null;
                EnableDailyBackups = DailyTimeOfDay1 != null || DailyTimeOfDay2 != null || DailyTimeOfDay3 != null || DailyTimeOfDay4 != null;
                EnableRunDateTime = RunDateTime != null;

                // Cached account information decides whether the email and text-message prompts
                // are shown; each prompt text is set only when that channel is disabled, and
                // otherwise left as it was.
                CommDataProvider cmp = new CommDataProvider();
                CommDataProvider.AccountInfoDated ai = await cmp.GetCachedAccountInfo(false);

                if (!ai.AccountInfo.Email.Enabled) {
                    EnableEmailText = this.__ResStr("noEmail", "Email notifications are not enabled - Click the Help link to register your email address to enable email notifications");
                }
                if (!ai.AccountInfo.SMS.Enabled) {
                    EnableSMSText = this.__ResStr("noSMS", "Text message notifications are not enabled - Click the Help link to upgrade your account to enable text message notifications");
                }
            }
            /// <summary>
            /// Reads the three supported flags from ConfigDataProvider and sets all three
            /// not-available texts, whether the matching flag is true or false. Both the GET and
            /// the POST actions call it.
            /// </summary>
            public async Task UpdateDataAsync() {
                SQLSupported = await ConfigDataProvider.GetSQLSupportedAsync();
                SQLNotAvailable = this.__ResStr("noSQL", "SQL backups are not available because the SQL query is not available. Use Backup > Settings to update the SQL query.");

                PostgresSupported = await ConfigDataProvider.GetPostgresSupportedAsync();
                PostgresNotAvailable = this.__ResStr("noPostgres", "PostgreSQL backups are not available because the pg_dump utility is not available. Use Backup > Settings to update the path to the pg_dump utility.");

                MySQLSupported = await ConfigDataProvider.GetMySQLSupportedAsync();
                MySQLNotAvailable = this.__ResStr("noMySQL", "MySQL backups are not available because the mysqldump utility is not available. Use Backup > Settings to update the path to the mysqldump utility.");

            }

            /// <summary>
            /// Starts every list as an empty, non-null collection and builds the three Apply
            /// buttons, all as small custom toggle buttons that differ only in their title text.
            /// </summary>
            public EditModel() {
                SQLDatabases = new SerializableList<string>();
                PostgresDatabases = new SerializableList<string>();
                MySQLDatabases = new SerializableList<string>();
                ApplySQL = new FormButton() {
                    ButtonType = ButtonTypeEnum.ButtonCustomToggle,
                    CssClass = "btn-sm",
                    Title = this.__ResStr("sqlApply", "Refresh the list of SQL databases"),
                };
                ApplyPostgres = new FormButton() {
                    ButtonType = ButtonTypeEnum.ButtonCustomToggle,
                    CssClass = "btn-sm",
                    Title = this.__ResStr("postgresApply", "Refresh the list of databases"),
                };
                ApplyMySQL = new FormButton() {
                    ButtonType = ButtonTypeEnum.ButtonCustomToggle,
                    CssClass = "btn-sm",
                    Title = this.__ResStr("mysqlApply", "Refresh the list of databases"),
                };
                // Empty notification lists by default, so a new model has no recipients until data
                // is copied in.
                NotificationEmails = new SerializableList<ServerEntry.EmailEntry>();
                NotificationPhones = new SerializableList<ServerEntry.PhoneEntry>();
            }
        }
    }
}
