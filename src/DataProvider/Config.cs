/*
 * Holds the single per-site settings record for database backups and the provider that reads,
 * creates and updates it. The record carries the SQL backup query, temp folder, pg_dump and
 * mysqldump paths and argument templates, a logging flag and dismissal timestamps. Reading creates
 * and stores a default record when none exists yet. Static nullable flags cache whether SQL,
 * PostgreSQL and MySQL backups are available. Adding or updating the record clears all three
 * flags, so the next availability query recomputes them from the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Localize;
using YetaWF.Core.Log;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Core.Models;
using YetaWF.Core.IO;
using System.IO;
using YetaWF.Core.Audit;
using YetaWF.Core.Serializers;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.DataProvider.Attributes;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {
    /// <summary>
    /// Settings row; the constructor supplies the defaults that are stored on first read, and the
    /// text templates use brace-delimited tokens such as {Database} and {FileName}.
    /// </summary>
    public class Config {
        /// <summary>
        /// These limits feed the StringLength attributes below, so the defaults assigned in the
        /// constructor must stay within them.
        /// </summary>
        public const int MaxAuthKey = 80;
        public const int MaxToken = 80;
        public const int MaxSQLBackupQuery = 200;
        public const int MaxArgs = 200;

        [Data_PrimaryKey]
        public int Id { get; set; }

        [StringLength(MaxAuthKey), RequiresPageReload]
        public string AuthKey { get; set; }
        [StringLength(MaxToken), RequiresPageReload]
        public string Token { get; set; }

        [StringLength(MaxSQLBackupQuery), Data_NewValue]
        public string SQLBackupQuery { get; set; }
        [StringLength(1000)]
        public string SQLTempFolder { get; set; }

        [StringLength(MaxArgs), Data_NewValue]
        public string PostgresPgDumpWindows { get; set; }
        [StringLength(MaxArgs), Data_NewValue]
        public string PostgresPgDumpLinux { get; set; }
        [StringLength(MaxArgs), Data_NewValue]
        public string PostgresPgDumpArguments { get; set; }

        [StringLength(MaxArgs), Data_NewValue]
        public string MySQLDumpWindows { get; set; }
        [StringLength(MaxArgs), Data_NewValue]
        public string MySQLDumpLinux { get; set; }
        [StringLength(MaxArgs), Data_NewValue]
        public string MySQLDumpArguments { get; set; }

        [Data_NewValue]
        public bool VerboseLogs { get; set; }

        [Data_NewValue, RequiresPageReload]
        public DateTime? ApplicationAnnouncementDismissed { get; set; }
        [Data_NewValue, RequiresPageReload]
        public DateTime? AccountAnnouncementDismissed { get; set; }

        [Data_NewValue, RequiresPageReload]
        public DateTime? NewVersionDismissed { get; set; }

        public Config() {
            // The default query is non-blank, so GetSQLSupportedAsync reports true until an
            // administrator clears this field.
            SQLBackupQuery = "BACKUP DATABASE [{Database}] TO DISK = '{FileName}'";
            // The folder is chosen only by a Windows check when the object is built, so every
            // non-Windows platform gets /var/tmp.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                SQLTempFolder = "C:\\Temp";
            else
                SQLTempFolder = "/var/tmp";
            // These default paths count toward availability only if the file actually exists on
            // the server, as checked in the Get*SupportedAsync methods.
            PostgresPgDumpWindows = @"C:\Program Files\PostgreSQL\11\bin\pg_dump.exe";
            PostgresPgDumpLinux = "/usr/bin/pg_dump";
            // In these verbatim strings a doubled quote yields one literal quote, so values
            // containing spaces stay a single command-line argument.
            PostgresPgDumpArguments = @"--dbname=""postgresql://{UserName}:{Password}@{Host}:{Port}/{Database}"" -f ""{FileName}""";
            MySQLDumpWindows = @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqldump.exe";
            MySQLDumpLinux = "/usr/bin/mysqldump";
            MySQLDumpArguments = @"-h""{Host}"" -P{Port} -u""{UserName}"" -p""{Password}"" --result-file ""{FileName}"" ""{Database}""";
        }
    }

    public class ConfigDataProvider : DataProviderImpl, IInstallableModel {

        /// <summary>
        /// Every read and write uses this one id, so the table holds at most one settings row per
        /// site.
        /// </summary>
        private const int KEY = 1;

        /// <summary>
        /// This constructor takes its site from the current manager, so it needs an active site
        /// context; the other constructor serves an explicit site identity.
        /// </summary>
        public ConfigDataProvider() : base(YetaWFManager.Manager.CurrentSite.Identity) {
            SetDataProvider(CreateDataProvider());
        }
        public ConfigDataProvider(int siteIdentity) : base(siteIdentity) {
            SetDataProvider(CreateDataProvider());
        }

        private IDataProvider<int, Config> DataProvider {
            get { return (IDataProvider<int, Config>)GetDataProvider(); }
        }
        private IDataProvider<int, Config> CreateDataProvider() {
            Package package = AreaRegistration.CurrentPackage;
            // The table name is the package area name followed by "_Config".
            return (IDataProvider<int, Config>)MakeDataProvider(package, package.AreaName + "_Config", -1, 0, Observable: true);
        }

        /// <summary>
        /// Opens a provider for the current site, reads the record and disposes the provider when
        /// the read completes.
        /// </summary>
        public static async Task<Config> GetConfigAsync() {
            using (ConfigDataProvider configDP = new ConfigDataProvider())
                return await configDP.GetItemAsync();
        }
        /// <summary>
        /// A missing row is not an error: defaults are built, stored and audited, so the first read
        /// also performs a write.
        /// </summary>
        public async Task<Config> GetItemAsync() {
            Config data = await DataProvider.GetAsync(KEY);
            if (data == null) {
                data = new Config();
                await AddConfigAsync(data);
            }
            return data;
        }

        /// <summary>
        /// Forces the id to KEY before adding, throws if the store rejects the add, and clears the
        /// cached availability flags.
        /// </summary>
        private async Task AddConfigAsync(Config data) {
            data.Id = KEY;
            if (!await DataProvider.AddAsync(data))
                throw new InternalError("Unexpected error adding settings");
            _SQLSupported = null;// refresh
            _PostgresSupported = null; // refresh
            _MySQLSupported = null; // refresh
            await Auditing.AddAuditAsync($"{nameof(ConfigDataProvider)}.{nameof(AddConfigAsync)}", "Config", Guid.Empty, "Add Alnonix_DBBackupRestore Config", 0, logData: true, newValue: data);
        }

        public async Task UpdateConfigAsync(Config data) {
            // The previous values are fetched only when auditing is on, and before the overwrite.
            // If no row exists yet, this read inserts defaults first, so the update that follows
            // has a row to replace.
            Config origData = Auditing.Active ? await GetItemAsync() : null;
            data.Id = KEY;
            // Old and new key are both KEY because the single row's id never changes.
            UpdateStatusEnum status = await DataProvider.UpdateAsync(data.Id, data.Id, data);
            if (status != UpdateStatusEnum.OK)
                throw new InternalError("Unexpected error saving configuration {0}", status);
            // The flags are cleared only after a successful save, so a failed update leaves the
            // cached answers in place.
            _SQLSupported = null;// refresh
            _PostgresSupported = null; // refresh
            _MySQLSupported = null; // refresh
            await Auditing.AddAuditAsync($"{nameof(ConfigDataProvider)}.{nameof(UpdateConfigAsync)}", "Config", Guid.Empty, "Update Alnonix_DBBackupRestore Config", 0, logData: true, origValue: origData, newValue: data);
        }

        public static async Task<bool> GetSQLSupportedAsync() {
            if (_SQLSupported == null) {
                // Set only after the await, so no caller reads an unfinished answer and a failed
                // lookup is tried again; true only when a non-blank backup query is configured.
                Config config = await GetConfigAsync();
                _SQLSupported = false;
                if (!String.IsNullOrWhiteSpace(config.SQLBackupQuery))
                    _SQLSupported = true;
            }
            // The flag is non-null here, either from an earlier call or because it was just set to
            // false or true.
            return (bool)_SQLSupported;
        }
        /// <summary>
        /// Being static, the flag is shared by every provider instance and every site identity in
        /// the process, and it reflects the settings of whichever site triggered the computation.
        /// </summary>
        private static bool? _SQLSupported = null;

        /// <summary>
        /// True only when the path for the current OS is non-blank and the file exists; on an OS
        /// that is neither Windows nor Linux it stays false. For example, on Linux without
        /// /usr/bin/pg_dump the result is false and stays cached until the config is added or
        /// updated.
        /// </summary>
        public static async Task<bool> GetPostgresSupportedAsync() {
            if (_PostgresSupported == null) {
                Config config = await GetConfigAsync();
                _PostgresSupported = false;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    if (!String.IsNullOrWhiteSpace(config.PostgresPgDumpWindows) && System.IO.File.Exists(config.PostgresPgDumpWindows))
                        _PostgresSupported = true;
                } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                    if (!String.IsNullOrWhiteSpace(config.PostgresPgDumpLinux) && System.IO.File.Exists(config.PostgresPgDumpLinux))
                        _PostgresSupported = true;
                }
            }
            return (bool)_PostgresSupported;
        }
        private static bool? _PostgresSupported = null;

        /// <summary>
        /// Same rule as for PostgreSQL, applied to the mysqldump paths.
        /// </summary>
        public static async Task<bool> GetMySQLSupportedAsync() {
            if (_MySQLSupported == null) {
                Config config = await GetConfigAsync();
                _MySQLSupported = false;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    if (!String.IsNullOrWhiteSpace(config.MySQLDumpWindows) && System.IO.File.Exists(config.MySQLDumpWindows))
                        _MySQLSupported = true;
                } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                    if (!String.IsNullOrWhiteSpace(config.MySQLDumpLinux) && System.IO.File.Exists(config.MySQLDumpLinux))
                        _MySQLSupported = true;
                }
            }
            return (bool)_MySQLSupported;
        }
        private static bool? _MySQLSupported = null;

        // INSTALL/UNINSTALL
        // INSTALL/UNINSTALL
        // INSTALL/UNINSTALL

        Task<bool> IInstallableModel.IsInstalledAsync() { return IsInstalledAsync(); }
        /// <summary>
        /// These explicit interface members only forward to the base-class implementations.
        /// </summary>
        Task<bool> IInstallableModel.InstallModelAsync(List<string> errorList) { return InstallModelAsync(errorList); }
        Task<bool> IInstallableModel.UninstallModelAsync(List<string> errorList) { return UninstallModelAsync(errorList); }

        // EXPORT/IMPORT
        // EXPORT/IMPORT
        // EXPORT/IMPORT

        Task IInstallableModel.AddSiteDataAsync() { return AddSiteDataAsync(); }
        Task IInstallableModel.RemoveSiteDataAsync() { return RemoveSiteDataAsync(); }

        Task<DataProviderExportChunk> IInstallableModel.ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return ExportChunkAsync(chunk, fileList); }
        Task IInstallableModel.ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { return ImportChunkAsync(chunk, fileList, obj); }

        // LOCALIZATION
        // LOCALIZATION
        // LOCALIZATION

        Task IInstallableModel.LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) { return LocalizeModelAsync(language, isHtml, translateStringsAsync, translateComplexStringAsync); }
    }
}
