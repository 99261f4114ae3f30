/*
 * Lets a user create a database server backup entry through a YetaWF form, with one action that
 * shows the form and one that accepts its post. The GET action builds an AddModel from a fresh
 * ServerEntry and fills in which server types are supported. The POST action refreshes those
 * flags, runs attribute validation, tests the connection for the chosen server type, and either
 * re-renders the form for an Apply post or checks the backup rules and stores the entry. AddModel
 * is the form's view of a ServerEntry: GetData and SetData convert between the two and keep the
 * schedule Enable switches consistent with the schedule values they control.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core;
using YetaWF.Core.Components;
using Alnonix.Modules.DBBackupRestore.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.DataProvider.MySQL;
using Alnonix.Modules.DBBackupRestore.DataProvider.Postgres;
using Alnonix.Modules.DBBackupRestore.DataProvider.SQL;
using Alnonix.Modules.DBBackupRestore.Models.Attributes;
using YetaWF.Core.Controllers;
using YetaWF.Core.Extensions;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
/// <summary>
/// Module controller for AddServerModule. Both actions open a ServerEntryDataProvider and call
/// VerifyAddDatabaseServerAsync before they build or save anything.
/// </summary>
public class AddServerModuleController : ControllerImpl<Modules.AddServerModule> {

    /// <summary>
    /// Parameterless constructor; the controller holds no state of its own.
    /// </summary>
    public AddServerModuleController() { }

    [AllowGet]
    public async Task<ActionResult> AddServer() {
        // The provider is disposed when the block ends, so here it is used only for the
        // verification call.
        using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
            await serverDP.VerifyAddDatabaseServerAsync();
        }
        // Defaults come from a new ServerEntry, copied by matching property names, so the form
        // starts with the same values a new entry has.
        AddModel model = new AddModel();
        ObjectSupport.CopyData(new ServerEntry(), model);
        // Sets the three Supported flags and the three "not available" messages; the ProcessIf
        // attributes on the NotAvailable fields read these to decide what is shown.
        await model.UpdateDataAsync();
        return View(model);
    }
    [ConditionalAntiForgeryToken]
    [AllowPost]
    [ExcludeDemoMode]
    public async Task<ActionResult> AddServer_Partial(AddModel model) {

        // Runs before any return below, so every partial view sent back carries current support
        // flags and messages instead of whatever was posted for them.
        await model.UpdateDataAsync();

        // The provider stays open for the whole post because the insert at the end uses it after
        // all checks pass.
        using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
            await serverDP.VerifyAddDatabaseServerAsync();
            // Copies from a fresh ServerEntry into the posted model with the third argument set,
            // before ModelState is first read.
            ObjectSupport.CopyData(new ServerEntry(), model, true);

            // Stops on attribute errors such as Required, RequiredIf, Range or StringLength before
            // any connection to a database server is tried.
            if (!ModelState.IsValid)
                return PartialView(model);

            // Only the selected server type is tested. A non-empty, non-whitespace string from
            // ValidateServerAsync means failure, and its text is added to the error on that type's
            // Server field. Any other enum value skips the test.
            switch (model.ServerType) {
                case ServerEntry.ServerTypeEnum.Sql: {
                    string? err = await SQLDataProvider.ValidateServerAsync(model.SQLServer, model.SQLPort, model.SQLUserName, model.SQLPassword);
                    if (!string.IsNullOrWhiteSpace(err))
                        ModelState.AddModelError(nameof(model.SQLServer), this.__ResStr("sqlBad", "The SQL database server cannot be accessed - {0}", err));
                } break;
                case ServerEntry.ServerTypeEnum.Postgres: {
                    string? err = await PostgresDataProvider.ValidateServerAsync(model.PostgresServer, model.PostgresPort, model.PostgresUserName, model.PostgresPassword);
                    if (!string.IsNullOrWhiteSpace(err))
                        ModelState.AddModelError(nameof(model.PostgresServer), this.__ResStr("PostgresBad", "The PostgreSQL database server cannot be accessed - {0}", err));
                } break;
                case ServerEntry.ServerTypeEnum.MySql: {
                    string? err = await MySQLDataProvider.ValidateServerAsync(model.MySQLServer, model.MySQLPort, model.MySQLUserName, model.MySQLPassword);
                    if (!string.IsNullOrWhiteSpace(err))
                        ModelState.AddModelError(nameof(model.MySQLServer), this.__ResStr("mysqlBad", "The MySQL database server cannot be accessed - {0}", err));
                } break;
            }
            // A failed connection test ends the request here, so the backup target, database and
            // schedule rules below are checked only against a server that answered.
            if (!ModelState.IsValid)
                return PartialView(model);

            // An Apply post (the Refresh buttons) ends once the connection test passes and
            // re-renders the form without saving. The databases lists then get the posted
            // connection values through the _Info properties.
            if (IsApply)
                return PartialView(model);

            if (!ModelState.IsValid)
                return PartialView(model);

            // At least one backup target is required. The same message goes on both checkboxes so
            // that both fields are marked in the form.
            if (!model.FTPEnabled && !model.FolderEnabled) {
                ModelState.AddModelError(nameof(model.FTPEnabled), this.__ResStr("noTarget", "Both FTP and folder backups are disabled - At least one should be enabled"));
                ModelState.AddModelError(nameof(model.FolderEnabled), this.__ResStr("noTarget", "Both FTP and folder backups are disabled - At least one should be enabled"));
            }
            // Only the database list for the selected server type is checked. For example,
            // ServerType Postgres with an empty PostgresDatabases list adds an error, even if
            // SQLDatabases has entries.
            switch (model.ServerType) {
                case ServerEntry.ServerTypeEnum.Sql:
                    if (model.SQLDatabases.Count == 0)
                        ModelState.AddModelError(nameof(model.SQLDatabases), this.__ResStr("noSQLDBs", "No SQL databases have been selected for backup - At least one should be selected"));
                    break;
                case ServerEntry.ServerTypeEnum.Postgres:
                    if (model.PostgresDatabases.Count == 0)
                        ModelState.AddModelError(nameof(model.PostgresDatabases), this.__ResStr("noSPostgresDBs", "No PostgreSQL databases have been selected for backup - At least one should be selected"));
                    break;
                case ServerEntry.ServerTypeEnum.MySql:
                    if (model.MySQLDatabases.Count == 0)
                        ModelState.AddModelError(nameof(model.MySQLDatabases), this.__ResStr("noMySqlDBs", "No MySQL databases have been selected for backup - At least one should be selected"));
                    break;
            }

            // Weekly and monthly schedules have no Enable switch, so a non-null WeeklyDay or
            // MonthlyDay counts as selected. The error is attached to EnableInterval only.
            if (!model.EnableInterval && !model.EnableDailyBackups && model.WeeklyDay == null && model.MonthlyDay == null && !model.EnableRunDateTime) {
                ModelState.AddModelError(nameof(model.EnableInterval), this.__ResStr("noSchedule", "No backup schedule has been selected - At least one backup schedule must be selected"));
            }
            // Only an enabled one time backup is checked. The comparison is against UtcNow, so the
            // posted value is expected in UTC.
            if (model.EnableRunDateTime && model.RunDateTime != null) {
                if (model.RunDateTime.Value < DateTime.UtcNow) {
                    ModelState.AddModelError(nameof(model.RunDateTime), this.__ResStr("badRunTime", "The date/time for the one time backup is in the past"));
                }
            }

            // The three rule blocks above add their errors without returning, so the user sees
            // every broken rule in one response.
            if (!ModelState.IsValid)
                return PartialView(model);

            // GetData builds the stored entry; a false result is reported as a name clash, and the
            // message shows the posted Name.
            if (!await serverDP.AddItemAsync(model.GetData())) {
                ModelState.AddModelError(nameof(model.Name), this.__ResStr("alreadyExists", "A database server entry named {0} already exists", model.Name));
                return PartialView(model);
            }
            // Reached only when the entry was added; the form is reported as processed together
            // with the confirmation text.
            return FormProcessed(model, this.__ResStr("okSaved", "New database server entry saved"));
        }
    }

    /// <summary>
    /// Form model for a new server entry. Its properties share names with ServerEntry so CopyData
    /// can move values both ways. There is one parallel group of fields for each server type, and
    /// ProcessIf on ServerType means only the selected group is processed.
    /// </summary>
    [Trim]
    public class AddModel {

        [Category("DB Server"), Caption("Name"), Description("The name of this database server"), UIHint("Text40"), StringLength(40), Required, Trim]
        [TextBelow("Enter a name for this backup set. This name is used in backup reports.")]
        public string? Name { get; set; }

        [Category("DB Server"), Caption("Description"), Description("The description for this database server"), UIHint("Text80"), StringLength(100), Trim]
        [TextBelow("Enter a description for this backup set. This description is intended for your own use and is not otherwise used by ubackup.")]
        public string? Description { get; set; }

        [Category("DB Server"), Caption("Type"), Description("The type of this database server"), UIHint("Enum")]
        public ServerEntry.ServerTypeEnum ServerType { get; set; }

        /// <summary>
        /// Message row shown only when ServerType is Sql and SQLSupported is false; the text itself
        /// is set in UpdateDataAsync.
        /// </summary>
        [Category("DB Server"), Caption(" "), Description(""), UIHint("String"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql, nameof(SQLSupported), false)]
        public string? SQLNotAvailable { get; set; }

        /// <summary>
        /// Required only while ServerType is Sql; passed to SQLDataProvider.ValidateServerAsync and
        /// to SQLDatabases_Info.
        /// </summary>
        [Category("DB Server"), Caption("Server"), Description("Defines the SQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [TextAbove("Enter the server's name as it is used to connect to the SQL database server. This can be a Docker container name or a SQL server name, depending on your setup.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        public string? SQLServer { get; set; }

        /// <summary>
        /// A non-nullable int, so it is 0 until a value is posted. Range limits it to 0 through
        /// 65535.
        /// </summary>
        [Category("DB Server"), Caption("Port"), Description("Defines the SQL database server's port"), UIHint("IntValue6"), Range(0, 65535)]
        [TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 1433.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        public int SQLPort { get; set; }

        /// <summary>
        /// May be empty, as no Required attribute applies; it is passed to the connection test
        /// unchanged.
        /// </summary>
        [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the SQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        public string? SQLUserName { get; set; }

        [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the SQL database server"), UIHint("Password20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        public string? SQLPassword { get; set; }

        /// <summary>
        /// Read-only button for refreshing the SQL database list; pressing it leads to the IsApply
        /// branch in AddServer_Partial.
        /// </summary>
        [Category("DB Server"), Caption(" "), Description(" "), UIHint("FormButton"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        [TextAbove("Click Apply to refresh the list of available databases after making changes to the SQL server connection information above or if new databases have been created.")]
        public FormButton ApplySQL { get; set; }

        /// <summary>
        /// The selected SQL database names. GetData moves this list into ServerEntry.Databases only
        /// when ServerType is Sql.
        /// </summary>
        [Category("DB Server"), Caption("Databases"), Description("The SQL databases for this database server"), UIHint("Alnonix_DBBackupRestore_Databases")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Sql)]
        public SerializableList<string> SQLDatabases { get; set; }
        /// <summary>
        /// Builds a new Info on every read from the current connection fields. After an Apply post,
        /// the databases component therefore gets the values just posted and not the ones first
        /// loaded.
        /// </summary>
        public DatabasesComponentBase.Info SQLDatabases_Info {
            get {
                return new DatabasesComponentBase.Info {
                    Type = ServerEntry.ServerTypeEnum.Sql,
                    Server = SQLServer,
                    Port = SQLPort,
                    UserName = SQLUserName,
                    Password = SQLPassword,
                };
            }
        }

        /// <summary>
        /// Same pattern as SQLNotAvailable, shown when ServerType is Postgres and PostgresSupported
        /// is false.
        /// </summary>
        [Category("DB Server"), Caption(" "), Description(""), UIHint("String"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres, nameof(PostgresSupported), false)]
        public string? PostgresNotAvailable { get; set; }

        /// <summary>
        /// Required only while ServerType is Postgres; used by the Postgres connection test and by
        /// PostgresDatabases_Info.
        /// </summary>
        [Category("DB Server"), Caption("Server"), Description("Defines the PostgreSQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [TextAbove("Enter the server's name as it is used to connect to the PostgreSQL database server. This can be a Docker container name or a PostgreSQL server name, depending on your setup.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        public string? PostgresServer { get; set; }

        /// <summary>
        /// Same 0 through 65535 range and default of 0 as SQLPort.
        /// </summary>
        [Category("DB Server"), Caption("Port"), Description("Defines the PostgreSQL database server's port"), UIHint("IntValue6"), Range(0, 65535)]
        [TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 5432.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        public int PostgresPort { get; set; }

        [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the PostgreSQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        public string? PostgresUserName { get; set; }

        [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the PostgreSQL database server"), UIHint("Password20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        public string? PostgresPassword { get; set; }

        /// <summary>
        /// Refresh button for the Postgres database list, handled by the same IsApply branch.
        /// </summary>
        [Category("DB Server"), Caption(" "), Description(" "), UIHint("FormButton"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        [TextAbove("Click Apply to refresh the list of available databases after making changes to the PostgreSQL server connection information above or if new databases have been created.")]
        public FormButton ApplyPostgres { get; set; }

        /// <summary>
        /// The selected PostgreSQL database names; they become ServerEntry.Databases only when
        /// ServerType is Postgres.
        /// </summary>
        [Category("DB Server"), Caption("Databases"), Description("The PostgreSQL databases for this database server"), UIHint("Alnonix_DBBackupRestore_Databases")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.Postgres)]
        public SerializableList<string> PostgresDatabases { get; set; }
        /// <summary>
        /// Fresh Info built on each read from the Postgres connection fields, tagged with the
        /// Postgres type.
        /// </summary>
        public DatabasesComponentBase.Info PostgresDatabases_Info {
            get {
                return new DatabasesComponentBase.Info {
                    Type = ServerEntry.ServerTypeEnum.Postgres,
                    Server = PostgresServer,
                    Port = PostgresPort,
                    UserName = PostgresUserName,
                    Password = PostgresPassword,
                };
            }
        }

        /// <summary>
        /// Same pattern as SQLNotAvailable, shown when ServerType is MySql and MySQLSupported is
        /// false.
        /// </summary>
        [Category("DB Server"), Caption(" "), Description(""), UIHint("String"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql, nameof(MySQLSupported), false)]
        public string? MySQLNotAvailable { get; set; }

        /// <summary>
        /// Required only while ServerType is MySql; used by the MySQL connection test and by
        /// MySQLDatabases_Info.
        /// </summary>
        [Category("DB Server"), Caption("Server"), Description("Defines the MySQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [TextAbove("Enter the server's name as it is used to connect to the MySQL database server. This can be a Docker container name or a MySQL server name, depending on your setup.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        public string? MySQLServer { get; set; }

        /// <summary>
        /// Same 0 through 65535 range and default of 0 as SQLPort.
        /// </summary>
        [Category("DB Server"), Caption("Port"), Description("Defines the MySQL database server's port"), UIHint("IntValue6"), Range(0, 65535)]
        [TextBelow("Enter the server's port number as it is used to connect to the database server. The typical default port number is 3306.")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        [RequiredIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        public int MySQLPort { get; set; }

        [Category("DB Server"), Caption("User Name"), Description("Defines the user name used to access the MySQL database server"), UIHint("Text20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        public string? MySQLUserName { get; set; }

        [Category("DB Server"), Caption("Password"), Description("Defines the password used to access the MySQL database server"), UIHint("Password20"), StringLength(80), Trim]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        public string? MySQLPassword { get; set; }

        [Category("DB Server"), Caption(" "), Description(" "), UIHint("FormButton"), ReadOnly]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        [TextAbove("Click Apply to refresh the list of available databases after making changes to the MySQL server connection information above or if new databases have been created.")]
        public FormButton? ApplyMySQL { get; set; }

        /// <summary>
        /// The selected MySQL database names; they become ServerEntry.Databases only when
        /// ServerType is MySql.
        /// </summary>
        [Category("DB Server"), Caption("Databases"), Description("The MySQL databases for this database server"), UIHint("Alnonix_DBBackupRestore_Databases")]
        [ProcessIf(nameof(ServerType), ServerEntry.ServerTypeEnum.MySql)]
        public SerializableList<string> MySQLDatabases { get; set; }
        /// <summary>
        /// Fresh Info built on each read from the MySQL connection fields, tagged with the MySql
        /// type.
        /// </summary>
        public DatabasesComponentBase.Info MySQLDatabases_Info {
            get {
                return new DatabasesComponentBase.Info {
                    Type = ServerEntry.ServerTypeEnum.MySql,
                    Server = MySQLServer,
                    Port = MySQLPort,
                    UserName = MySQLUserName,
                    Password = MySQLPassword,
                };
            }
        }

        /// <summary>
        /// One of the two backup targets; AddServer_Partial rejects a post where this and
        /// FTPEnabled are both false.
        /// </summary>
        [Category("Folder Backup"), Caption("Enabled"), Description("Defines whether backups to the local folder are enabled"), UIHint("Boolean")]
        public bool FolderEnabled { get; set; }

        /// <summary>
        /// Required only while FolderEnabled is true, and checked by FolderPathValidation.
        /// </summary>
        [Category("Folder Backup"), Caption("Backup Folder"), Description("Defines the local folder where backups are saved - The local folder must already exist"), UIHint("Text80"), StringLength(1000), FolderPathValidation, Trim]
        [RequiredIf(nameof(FolderEnabled), true)]
        public string? FolderLocation { get; set; }

        /// <summary>
        /// Required only while folder backups are enabled; Range allows 0 through 9999 days.
        /// </summary>
        [Category("Folder Backup"), Caption("Retention Days"), Description("Defines how many days a backup is saved - After the specified number of days, expired backups are removed - Set to 0 to keep all backups indefinitely"), UIHint("IntValue4"), Range(0, 9999)]
        [RequiredIf(nameof(FolderEnabled), true)]
        public int FolderRetention { get; set; }

        [Category("Folder Backup"), Caption("Compression"), Description("Defines whether backups are compressed before saving"), UIHint("Enum")]
        public ServerEntry.CompressFormatEnum FolderCompressFormat { get; set; }

        [Category("FTP Backup"), Caption("Enabled"), Description("Defines whether backups to the defined FTP server are enabled"), UIHint("Boolean")]
        public bool FTPEnabled { get; set; }

        /// <summary>
        /// Holds the selected FTP server as an int; a selection is required only while FTPEnabled
        /// is true.
        /// </summary>
        [Category("FTP Backup"), Caption("FTP Server"), Description("Defines the FTP server where backups are uploaded"), UIHint("Alnonix_DBBackupRestore_FTPServerId"), AdditionalMetadata("ShowSelect", true)]
        [SelectionRequiredIf(nameof(FTPEnabled), true)]
        public int FTPServer { get; set; }

        /// <summary>
        /// Like the folder fields, which are only RequiredIf FolderEnabled, this field is only
        /// required when FTP is enabled.
        /// </summary>
        [Category("FTP Backup"), Caption("Remote Folder"), Description("Defines the name of the remote folder - Must begin with / - If the remote folder doesn't exist, it is created when the next backup takes place"), UIHint("Text40"), StringLength(80), FTPFolderValidation, RequiredIf(nameof(FTPEnabled), true), Trim]
        public string? FTPFolder { get; set; }

        /// <summary>
        /// Range allows 0 through 9999 days.
        /// </summary>
        [Category("FTP Backup"), Caption("Retention Days"), Description("Defines how many days a backup is saved - After the specified number of days, expired backups are removed - Set to 0 to keep all backups indefinitely"), UIHint("IntValue4"), Range(0, 9999)]
        public int FTPRetention { get; set; }

        [Category("FTP Backup"), Caption("Compression"), Description("Defines whether backups are compressed before uploading"), UIHint("Enum")]
        public ServerEntry.CompressFormatEnum FTPCompressFormat { get; set; }

        /// <summary>
        /// Success and failure notification settings are separate enum values and are copied to
        /// ServerEntry by name.
        /// </summary>
        [Category("Notifications"), Caption("Success Notifications"), Description("Defines whether notifications for successful backups are enabled"), UIHint("Enum")]
        public ServerEntry.NotificationsEnum NotificationsSuccess { get; set; }
        [Category("Notifications"), Caption("Failure Notifications"), Description("Defines whether notifications for failed backups are enabled - Notifications are sent for any failures, including partial failures"), UIHint("Enum")]
        public ServerEntry.NotificationsEnum NotificationsFailure { get; set; }

        /// <summary>
        /// ReadOnly and SuppressEmpty, so this row appears only when the string has a value.
        /// </summary>
        [Category("Notifications"), Caption("Enable Emails"), Description("Email notifications are not enabled - Click the Help link to register your email address"), UIHint("String"), ReadOnly, SuppressEmpty]
        [HelpLink("https://service.example/User/Register")]
        public string? EnableEmailText { get; set; }

        /// <summary>
        /// Starts as an empty list from the constructor; entries are copied to ServerEntry by name.
        /// </summary>
        [Category("Notifications"), Caption("Email Addresses"), Description("Defines the email addresses that receive notifications"), UIHint("Alnonix_DBBackupRestore_ListOfEmailAddresses")]
        [TextBelow("Once saved, newly added email addresses will receive an opt-in message. In order to receive notifications, confirm the email address with the link provided in the opt-in message.")]
        public SerializableList<ServerEntry.EmailEntry> NotificationEmails { get; set; }

        /// <summary>
        /// Same SuppressEmpty display rule as EnableEmailText.
        /// </summary>
        [Category("Notifications"), Caption("Enable Text Messages"), Description(""), UIHint("String"), ReadOnly, SuppressEmpty]
        [HelpLink("https://service.example/Plans")]
        public string? EnableSMSText { get; set; }

        [Category("Notifications"), Caption("Phone Numbers"), Description("Defines the phone numbers that receive text message notifications"), UIHint("Alnonix_DBBackupRestore_ListOfPhoneNumbers")]
        [TextBelow("Once saved, newly added phone numbers will receive an opt-in message. In order to receive notifications, reply START from that phone number.")]
        public SerializableList<ServerEntry.PhoneEntry> NotificationPhones { get; set; }

        /// <summary>
        /// Switch for the interval schedule. When it is off, GetData stores a null Interval, and
        /// SetData turns it back on from a non-null Interval.
        /// </summary>
        [Category("Schedule"), Caption("Enable Backup Frequency"), Description("If specified, the server is backed up at the specified interval"), UIHint("Boolean")]
        public bool EnableInterval { get; set; }

        /// <summary>
        /// TimeSpanRange allows one minute up to 999999 days. The value is required and processed
        /// only while EnableInterval is true.
        /// </summary>
        [Category("Schedule"), Caption("Backup Frequency"), Description("If specified, the server is backed up at the specified interval"), UIHint("TimeSpanDHM"), TimeSpanRange("00.00:01:00", "999999.00:00:00")]
        [ProcessIf(nameof(EnableInterval), true, Disable = false)]
        [RequiredIf(nameof(EnableInterval), true)]
        public TimeSpan? Interval { get; set; }

        /// <summary>
        /// Switch for the four daily time slots. Any of the slots may be left empty, and none is
        /// required even when this is on.
        /// </summary>
        [Category("Schedule"), Caption("Enable Daily Backups"), Description("If specified, the server is backed up daily at the defined times"), UIHint("Boolean")]
        public bool EnableDailyBackups { get; set; }

        /// <summary>
        /// One of four independent daily times; GetData clears all four when EnableDailyBackups is
        /// false.
        /// </summary>
        [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay")]
        [ProcessIf(nameof(EnableDailyBackups), true, Disable = false)]
        public TimeOfDay? DailyTimeOfDay1 { get; set; }

        [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay")]
        [ProcessIf(nameof(EnableDailyBackups), true, Disable = false)]
        public TimeOfDay? DailyTimeOfDay2 { get; set; }

        [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay")]
        [ProcessIf(nameof(EnableDailyBackups), true, Disable = false)]
        public TimeOfDay? DailyTimeOfDay3 { get; set; }

        [Category("Schedule"), Caption("Time Of Day (Daily)"), Description("If specified, the server is backed up at the specified time every day"), UIHint("TimeOfDay")]
        [ProcessIf(nameof(EnableDailyBackups), true, Disable = false)]
        public TimeOfDay? DailyTimeOfDay4 { get; set; }

        /// <summary>
        /// A non-null weekday both turns on the weekly schedule and makes WeeklyTimeOfDay required.
        /// </summary>
        [Category("Schedule"), Caption("Weekly Backup"), Description("If specified, the server is backed on the selected weekday at the specified time \"Time Of Day (Weekly)\""), UIHint("DayOfWeek")]
        public DayOfWeek? WeeklyDay { get; set; }

        /// <summary>
        /// Required and processed only once WeeklyDay has a value.
        /// </summary>
        [Category("Schedule"), Caption("Time Of Day (Weekly)"), Description("If specified, the server is backed up at the specified time on the selected weekday"), UIHint("TimeOfDay")]
        [RequiredIfSupplied(nameof(WeeklyDay))]
        [ProcessIfSupplied(nameof(WeeklyDay), Disable = false)]
        public TimeOfDay? WeeklyTimeOfDay { get; set; }

        /// <summary>
        /// A nullable int; a non-null value turns on the monthly schedule and makes
        /// MonthlyTimeOfDay required.
        /// </summary>
        [Category("Schedule"), Caption("Monthly Backup"), Description("If specified, the server is backed on the selected day of the month at the specified time \"Time Of Day (Monthly)\" - If a month has fewer days than the specified day of the month, the server is backed up on the last day"), UIHint("DayOfMonth")]
        public int? MonthlyDay { get; set; }

        /// <summary>
        /// Required and processed only once MonthlyDay has a value.
        /// </summary>
        [Category("Schedule"), Caption("Time Of Day (Monthly)"), Description("If specified, the server is backed up at the specified time on the selected day of the month"), UIHint("TimeOfDay")]
        [RequiredIfSupplied(nameof(MonthlyDay))]
        [ProcessIfSupplied(nameof(MonthlyDay), Disable = false)]
        public TimeOfDay? MonthlyTimeOfDay { get; set; }

        /// <summary>
        /// Switch for the one-time backup; the post checks RunDateTime against the current UTC time
        /// only while this is on.
        /// </summary>
        [Category("Schedule"), Caption("Enable One Time Backup"), Description("If specified, the server is backed at the specified date and time (once)"), UIHint("Boolean")]
        public bool EnableRunDateTime { get; set; }

        /// <summary>
        /// Required and processed only while EnableRunDateTime is true; GetData stores null when it
        /// is off.
        /// </summary>
        [Category("Schedule"), Caption("One Time Backup"), Description("If specified, the server is backed at the specified date and time (once)"), UIHint("DateTime")]
        [ProcessIf(nameof(EnableRunDateTime), true, Disable = false)]
        [RequiredIf(nameof(EnableRunDateTime), true)]
        public DateTime? RunDateTime { get; set; }

        /// <summary>
        /// Hidden fields post the support flags back, but UpdateDataAsync overwrites them at the
        /// start of every post.
        /// </summary>
        [UIHint("Hidden")]
        public bool SQLSupported { get; set; }
        [UIHint("Hidden")]
        public bool PostgresSupported { get; set; }
        [UIHint("Hidden")]
        public bool MySQLSupported { get; set; }

        /// <summary>
        /// Converts the form into a ServerEntry. Name-matched values are copied first, then
        /// schedules that are switched off are cleared and the database list for the selected type
        /// is mapped. For example, EnableInterval false with a posted Interval of 2 hours stores
        /// Interval as null.
        /// </summary>
        public ServerEntry GetData() {
            ServerEntry entry = new ServerEntry { };
            ObjectSupport.CopyData(this, entry);
            // A schedule turned off keeps no values, since its values alone turn it on.
            if (!EnableInterval) entry.Interval = null;
            // Clears all four daily slots together, so a disabled daily schedule stores no times
            // at all.
            if (!EnableDailyBackups) entry.DailyTimeOfDay1 = entry.DailyTimeOfDay2 = entry.DailyTimeOfDay3 = entry.DailyTimeOfDay4 = null;
            if (!EnableRunDateTime) entry.RunDateTime = null;
            // The entry has a single Databases list, so only the list for the stored ServerType is
            // kept. Lists for the other types are dropped.
            switch (entry.ServerType) {
                case ServerEntry.ServerTypeEnum.Sql:
                    entry.Databases = SQLDatabases;
                    break;
                case ServerEntry.ServerTypeEnum.Postgres:
                    entry.Databases = PostgresDatabases;
                    break;
                case ServerEntry.ServerTypeEnum.MySql:
                    entry.Databases = MySQLDatabases;
                    break;
            }
            return entry;
        }
        /// <summary>
        /// Loads an existing entry into the form: the reverse of GetData. Name-matched values are
        /// copied first, then the entry's Databases list is placed in the list for its type.
        /// </summary>
        public void SetData(ServerEntry data) {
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
            // The Enable switches are not taken from the entry; they are rebuilt from the values,
            // which GetData clears whenever a switch is off. For example, Interval null with
            // DailyTimeOfDay3 set gives EnableInterval false and EnableDailyBackups true.
            EnableInterval = Interval != null;
            EnableDailyBackups = DailyTimeOfDay1 != null || DailyTimeOfDay2 != null || DailyTimeOfDay3 != null || DailyTimeOfDay4 != null;
            // A stored one-time date turns the one-time switch back on.
            EnableRunDateTime = RunDateTime != null;
        }
        /// <summary>
        /// Queries the three support flags one after another. The three messages are always
        /// assigned, but the ProcessIf rules show each one only when its flag is false and its
        /// server type is selected.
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
        /// Lists start empty rather than null, so the Count checks in AddServer_Partial and the
        /// mapping in GetData have a list to read.
        /// </summary>
        public AddModel() {
            SQLDatabases = new SerializableList<string>();
            PostgresDatabases = new SerializableList<string>();
            MySQLDatabases = new SerializableList<string>();
            // The three Apply buttons are plain buttons (ButtonTypeEnum.Button) with small
            // styling. Only the SQL title names its database type.
            ApplySQL = new FormButton {
                ButtonType = ButtonTypeEnum.Button,
                CssClass = "btn-sm",
                Title = this.__ResStr("sqlApply", "Refresh the list of SQL databases"),
            };
            ApplyPostgres = new FormButton {
                ButtonType = ButtonTypeEnum.Button,
                CssClass = "btn-sm",
                Title = this.__ResStr("postgresApply", "Refresh the list of databases"),
            };
            ApplyMySQL = new FormButton {
                ButtonType = ButtonTypeEnum.Button,
                CssClass = "btn-sm",
                Title = this.__ResStr("mysqlApply", "Refresh the list of databases"),
            };
            // Notification lists also start empty, so a new entry begins with no email addresses
            // or phone numbers.
            NotificationEmails = new SerializableList<ServerEntry.EmailEntry>();
            NotificationPhones = new SerializableList<ServerEntry.PhoneEntry>();
        }
    }
}
}
