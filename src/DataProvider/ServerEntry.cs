/*
 * Defines one stored backup server record, keyed by Name: the connection details for the SQL,
 * PostgreSQL and MySQL server types, the list of databases, the folder and FTP backup targets,
 * notification contacts and the schedule fields. ServerEntryDataProvider stores and reads these
 * records. On add or update, it replaces zero ports with the defaults below and re-sorts the four
 * daily times. GetEarlistBackup combines every schedule field that is set into the earliest next
 * run time for the server.
 */
using System;
using System.Runtime.InteropServices;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Serializers;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {
    public class ServerEntry {

        // GENERAL

        public const int DefaultSQLPort = 1433;
        /// <summary>
        /// UpdateDefaultPorts in the data provider writes these back whenever a stored port is 0,
        /// so a port of 0 is never saved.
        /// </summary>
        public const int DefaultPostgresPort = 5432;
        public const int DefaultMySQLPort = 3306;

        /// <summary>
        /// This value is the record key passed to GetItemAsync, UpdateAsync and RemoveAsync. Its
        /// length limit matches MaxName.
        /// </summary>
        [StringLength(40), Data_PrimaryKey]
        public string Name { get; set; }

        public const int MaxName = 40;
        [StringLength(100)]
        public string Description { get; set; }

        public const int MaxPath = 100;
        public const int MaxDescription = 100;

        // SERVERS

        [StringLength(100)]
        public string StorePath { get; set; }

        /// <summary>
        /// The explicit numbers keep each member's value fixed even if the members are reordered.
        /// </summary>
        public enum ServerTypeEnum {
            [EnumDescription("SQL")]
            Sql = 0,
            [EnumDescription("PostgreSQL")]
            Postgres = 1,
            [EnumDescription("MySQL")]
            MySql = 2,
        }

        public ServerTypeEnum ServerType { get; set; }

        public const int MaxSQLServer = 80;
        [StringLength(80), Data_NewValue]
        public string SQLServer { get; set; }
        [Data_NewValue]
        public int SQLPort { get; set; }
        public const int MaxSQLUserName = 80;
        [Data_NewValue, StringLength(80)]
        public string SQLUserName { get; set; }
        public const int MaxSQLPassword = 80;
        [StringLength(80), Data_NewValue]
        public string SQLPassword { get; set; }

        public const int MaxPostgresConnectionString = 100;

        public const int MaxPostgresServer = 80;
        [Data_NewValue, StringLength(80)]
        public string PostgresServer { get; set; }
        [Data_NewValue]
        public int PostgresPort { get; set; }
        public const int MaxPostgresUserName = 80;
        [Data_NewValue, StringLength(80)]
        public string PostgresUserName { get; set; }
        public const int MaxPostgresPassword = 80;
        [Data_NewValue, StringLength(80)]
        public string PostgresPassword { get; set; }

        public const int MaxMySQLServer = 80;
        [Data_NewValue, StringLength(80)]
        public string MySQLServer { get; set; }
        [Data_NewValue]
        public int MySQLPort { get; set; }
        public const int MaxMySQLUserName = 80;
        [Data_NewValue, StringLength(80)]
        public string MySQLUserName { get; set; }
        public const int MaxMySQLPassword = 80;
        [Data_NewValue, StringLength(80)]
        public string MySQLPassword { get; set; }

        /// <summary>
        /// Data_Binary keeps the whole list in one serialized field rather than in separate rows.
        /// </summary>
        [Data_Binary]
        public SerializableList<string> Databases { get; set; }

        // BACKUP - FOLDER

        public bool FolderEnabled { get; set; }

        [StringLength(1000)]
        public string FolderLocation { get; set; }
        public int FolderRetention { get; set; }
        /// <summary>
        /// The gap between None, Zip and the two tar formats leaves room for more values. TarGzip
        /// is 21, directly after Tar.
        /// </summary>
        public enum CompressFormatEnum {
            [EnumDescription("(none)", "No compression")]
            None = 0,
            [EnumDescription("zip", "Compress to zip file")]
            Zip = 10,
            [EnumDescription("tar", "Compress to tar file")]
            Tar = 20,
            [EnumDescription("tar.gz", "Compress to tar.gz file")]
            TarGzip = 21,
        }
        public CompressFormatEnum FolderCompressFormat { get; set; }

        // BACKUP - FTP

        public bool FTPEnabled { get; set; }

        public int FTPServer { get; set; }
        public const int MaxFTPFolder = 80;
        [StringLength(80)]
        public string FTPFolder { get; set; }
        public int FTPRetention { get; set; }
        public CompressFormatEnum FTPCompressFormat { get; set; }

        // BACKUP - NOTIFICATIONS

        public enum NotificationsEnum {
            [EnumDescription("No Notifications", "No notifications are sent")]
            None = 0,
            [EnumDescription("Email Notifications", "Notifications are sent to the defined email addresses")]
            Email = 1,
            [EnumDescription("SMS Notifications", "Notifications are sent to the defined phone numbers")]
            SMS = 2,
            [EnumDescription("Email and SMS Notifications", "Notifications are sent to the defined email addresses and phone numbers")]
            EmailSMS = 3,
        }

        /// <summary>
        /// Success and failure use separate settings, so a server can, for example, report failures
        /// by SMS but successes only by email.
        /// </summary>
        public NotificationsEnum NotificationsSuccess { get; set; }
        public NotificationsEnum NotificationsFailure { get; set; }

        [Data_Binary]
        public SerializableList<EmailEntry> NotificationEmails { get; set; }
        [Data_Binary]
        public SerializableList<PhoneEntry> NotificationPhones { get; set; }

        public class EmailEntry {
            [StringLength(100)]
            public string Email { get; set; }
        }
        public class PhoneEntry {
            [StringLength(20)]
            public string PhoneNumber { get; set; }
            public string DisplayNumber { get; set; }
            public int SMSUnits { get; set; }
        }

        // BACKUP - INTERVAL, LAST RUN, NEXT RUN

        public DateTime? LastBackup { get; set; }

        [StringLength(0)]
        public string Log { get; set; }

        [StringLength(0)]
        public string Errors { get; set; }

        /// <summary>
        /// Interval through Monthly are numbered 0 to 3, while DateTime jumps to 10.
        /// </summary>
        public enum RunTypeEnum { // keep these in the correct order
            Interval = 0,
            Daily = 1,
            Weekly = 2,
            Monthly = 3,
            DateTime = 10, 
        }

        /// <summary>
        /// If LastBackup is set, the next run is LastBackup plus this span. If not, the run is due
        /// at the time passed in as now.
        /// </summary>
        [Data_NewValue]
        public TimeSpan? Interval { get; set; }
        /// <summary>
        /// A set time yields today's local time, or the same time tomorrow if that has passed.
        /// Nulls are skipped.
        /// </summary>
        [Data_NewValue]
        public TimeOfDay DailyTimeOfDay1 { get; set; }
        [Data_NewValue]
        public TimeOfDay DailyTimeOfDay2 { get; set; }
        [Data_NewValue]
        public TimeOfDay DailyTimeOfDay3 { get; set; }
        [Data_NewValue]
        public TimeOfDay DailyTimeOfDay4 { get; set; }
        /// <summary>
        /// With a day set, the scheduler steps forward one day at a time until it reaches that
        /// weekday at or after the current local time. WeeklyTimeOfDay is read at that point.
        /// </summary>
        [Data_NewValue]
        public DayOfWeek? WeeklyDay { get; set; }
        [Data_NewValue]
        public TimeOfDay WeeklyTimeOfDay { get; set; }
        /// <summary>
        /// The day is clamped to the length of the month. For example, 31 in April becomes 30, and
        /// the following month's date is clamped to that month's own length.
        /// </summary>
        [Data_NewValue]
        public int? MonthlyDay { get; set; }
        [Data_NewValue]
        public TimeOfDay MonthlyTimeOfDay { get; set; }
        /// <summary>
        /// This is compared as UTC and counts only when strictly later than now, so a past value no
        /// longer schedules anything.
        /// </summary>
        [Data_NewValue]
        public DateTime? RunDateTime { get; set; }
        [Data_NewValue]
        public DateTime? RunForcedDateTime { get; set; }

        // DATA INFO

        public DateTime Created { get; set; }

        public DateTime? Updated { get; set; }

        // OBJECT

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ServerEntry() {
            // A new entry starts with empty lists, so callers such as SaveContactsAsync can call
            // Select on them without a null check.
            Databases = new SerializableList<string>();
            SQLPort = DefaultSQLPort;
            PostgresPort = DefaultPostgresPort;
            MySQLPort = DefaultMySQLPort;
            WeeklyDay = null;
            // Both the folder and FTP targets default to a retention of 14.
            FolderRetention = 14;
            FTPFolder = "/";
            FTPRetention = 14;
            // Windows defaults to zip and every other platform to tar.gz, for both the folder and
            // FTP targets.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                FolderCompressFormat = CompressFormatEnum.Zip;
                FTPCompressFormat = CompressFormatEnum.Zip;
            } else {
                FolderCompressFormat = CompressFormatEnum.TarGzip;
                FTPCompressFormat = CompressFormatEnum.TarGzip;
            }
            // Email is the default for both outcomes, but the email list starts empty, so no
            // addresses exist until some are added.
            NotificationsSuccess = NotificationsEnum.Email;
            NotificationsFailure = NotificationsEnum.Email;
            NotificationEmails = new SerializableList<EmailEntry>();
            NotificationPhones = new SerializableList<PhoneEntry>();
        }
    }
}
