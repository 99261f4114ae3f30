using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using YetaWF.Core;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.IO;
using YetaWF.Core.IO.Caching;
using YetaWF.Core.Localize;
using YetaWF.Core.Packages;
using YetaWF.Core.Scheduler;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;


namespace Alnonix.Modules.DBBackupRestore.DataProvider {
    /// <summary>
    /// Stores ServerEntry records per site and works out which servers are due for backup. Every
    /// add or update reinstalls the scheduler task unless the caller turns that off.
    /// </summary>
    public class ServerEntryDataProvider : DataProviderImpl, IInstallableModel {

        // CONSTRUCTORS

        public ServerEntryDataProvider() : base(YetaWFManager.Manager.CurrentSite.Identity) {
            SetDataProvider(CreateDataProvider());
        }
        public ServerEntryDataProvider(int siteIdentity) : base(siteIdentity) {
            SetDataProvider(CreateDataProvider());
        }

        // INTERNAL

        private IDataProvider<string, ServerEntry> DataProvider { get { return GetDataProvider(); } }

        private IDataProvider<string, ServerEntry> CreateDataProvider() {
            Package package = Controllers.AreaRegistration.CurrentPackage;
            // Table name is the package area name plus "_Servers", with change logging on.
            return MakeDataProvider(package, package.AreaName + "_Servers", logging:true);
        }

        // API

        public Task<ILockObject> LockAsync(string name) {
            // The lock name is lowercased, so names that differ only in case share one lock.
            return LockProvider.LockResourceAsync(Controllers.AreaRegistration.CurrentPackage.AreaName + "_Server_" + name.ToLower());
        }

        public Task<ServerEntry?> GetItemAsync(string name) { return DataProvider.GetAsync(name); }

        public async Task<bool> AddItemAsync(ServerEntry data) {
            data.Created = DateTime.UtcNow;
            // Sorting and port defaults run before the store so the saved record is already
            // normalized.
            SortDailyBackups(data);
            UpdateDefaultPorts(data);
            if (!await DataProvider.AddAsync(data))
                return false;
            // Contacts are saved only after the record is stored; if the opt-in service cannot be
            // reached an Error is thrown even though the server entry was added.
            await SaveContactsAsync(data);
            await InstallNextSchedulerTask();
            return true;
        }

        public Task<UpdateStatusEnum> UpdateItemAsync(ServerEntry data, bool UpdateScheduler = true) {
            return UpdateItemAsync(data.Name, data, UpdateScheduler: UpdateScheduler);
        }
        /// <summary>
        /// originalName lets the primary key change: the record stored under originalName is
        /// replaced by one keyed by data.Name.
        /// </summary>
        public async Task<UpdateStatusEnum> UpdateItemAsync(string originalName, ServerEntry data, bool SaveContacts = false, bool UpdateScheduler = true) {
            data.Updated = DateTime.UtcNow;
            SortDailyBackups(data);
            UpdateDefaultPorts(data);
            UpdateStatusEnum status = await DataProvider.UpdateAsync(originalName, data.Name, data);
            // Contacts and scheduler are left alone when the store update fails.
            if (status != UpdateStatusEnum.OK)
                return status;
            if (SaveContacts)
                await SaveContactsAsync(data);
            if (UpdateScheduler)
                await InstallNextSchedulerTask();
            return UpdateStatusEnum.OK;
        }

        /// <summary>
        /// A port of 0 means unset and is replaced with that server type's default.
        /// </summary>
        private void UpdateDefaultPorts(ServerEntry data) {
            if (data.SQLPort == 0)
                data.SQLPort = ServerEntry.DefaultSQLPort;
            if (data.PostgresPort == 0)
                data.PostgresPort = ServerEntry.DefaultPostgresPort;
            if (data.MySQLPort == 0)
                data.MySQLPort = ServerEntry.DefaultMySQLPort;
        }

        /// <summary>
        /// Compacts the daily times so slot 1 always holds the earliest. For example, slots (null,
        /// 18:00, 06:00, null) become (06:00, 18:00, null, null).
        /// </summary>
        private void SortDailyBackups(ServerEntry data) {
            // sort the daily backups the most common cases "just work"
            List<TimeOfDay> list = new List<TimeOfDay>();
            if (data.DailyTimeOfDay1 != null) list.Add(data.DailyTimeOfDay1);
            if (data.DailyTimeOfDay2 != null) list.Add(data.DailyTimeOfDay2);
            if (data.DailyTimeOfDay3 != null) list.Add(data.DailyTimeOfDay3);
            if (data.DailyTimeOfDay4 != null) list.Add(data.DailyTimeOfDay4);
            list.Sort(new TimeOfDayNullLastComparer());
            data.DailyTimeOfDay1 = data.DailyTimeOfDay2 = data.DailyTimeOfDay3 = data.DailyTimeOfDay4 = null;
            if (list.Count >= 1) data.DailyTimeOfDay1 = list[0];
            if (list.Count >= 2) data.DailyTimeOfDay2 = list[1];
            if (list.Count >= 3) data.DailyTimeOfDay3 = list[2];
            if (list.Count >= 4) data.DailyTimeOfDay4 = list[3];
        }

        private async Task SaveContactsAsync(ServerEntry data) {
            CommDataProvider commDP = new CommDataProvider();
            // track:false is passed for both emails and phone numbers; a null result means the
            // service could not be contacted.
            CommDataProvider.OptInEmailsResponse? emails = await commDP.AddOptInStatusEmailsAsync(data.NotificationEmails.Select(e => e.Email).ToList(), FailOnError: false);
            if (emails == null)
                throw new Error(this.__ResStr("noCommEmail", "The email addresses have been saved but we can't contact {0} right now to update the opt-in status", "https://backupservice.example"));
            CommDataProvider.OptInSMSResponse? phones = await commDP.AddOptInStatusSMSAsync(data.NotificationPhones.Select(e => e.PhoneNumber).ToList(), FailOnError: false);
            if (phones == null)
                throw new Error(this.__ResStr("noCommPhone", "The phone numbers have been saved but we can't contact {0} right now to update the opt-in status", "https://backupservice.example"));
        }

        /// <summary>
        /// Removes the server with the specified name.
        /// </summary>
        public Task<bool> RemoveItemAsync(string name) { return DataProvider.RemoveAsync(name); }

        /// <summary>
        /// Returns a list of data items from storage, skipping the specified number of records and returning the maximum numbers of records specified.
        /// </summary>
        /// <param name="skip">The number of records to skip.</param>
        /// <param name="take">The maximum number of records to return.</param>
        /// <param name="sort">An optional list of fields and sort order for sorting (can be null if no sorting is required).</param>
        /// <param name="filters">An optional list of fields and values for filtering (can be null if no filtering is required).</param>
        /// <returns>The records read from storage</returns>
        public Task<DataProviderGetRecords<ServerEntry>> GetItemsAsync(int skip, int take, List<DataProviderSortInfo> sort, List<DataProviderFilterInfo> filters) {
            return DataProvider.GetRecordsAsync(skip, take, sort, filters);
        }

        /// <summary>
        /// Removes all records specified by the filter.
        /// </summary>
        public Task<int> RemoveItemsAsync(List<DataProviderFilterInfo> filters) {
            return DataProvider.RemoveRecordsAsync(filters);
        }

        public async Task VerifyAddDatabaseServerAsync() {
            CommDataProvider commDP = new CommDataProvider();
            CommDataProvider.AccountInfoDated accountInfo = await commDP.GetCachedAccountInfo(ForceCurrent: false);
            int maxDBs = accountInfo.Features.DB;
            int currentDBs = await GetCurrentDatabaseServersAsync();
            // A limit of 0 means unlimited. With limit 3 and 3 servers stored, adding a fourth
            // throws.
            if (maxDBs != 0 && currentDBs + 1 > maxDBs)
                throw new Error(this.__ResStr("maxDBs", "The maximum number of database servers has been reached - This account supports up to {0} database servers", maxDBs));
        }
        public async Task<int> GetCurrentDatabaseServersAsync() {
            // Fetches one record only to read Total, the count of all stored servers.
            DataProviderGetRecords<ServerEntry> list = await GetItemsAsync(0, 1, null, null);
            return list.Total;
        }

        /// <summary>
        /// Triggers the "Backup All Databases" scheduler item so it recomputes the next run from
        /// current settings.
        /// </summary>
        public async Task InstallNextSchedulerTask() {
            // Install the next run
            await SchedulerSupport.RunItemAsync("Backup All Databases");
        }

        public class NextServerInfo {
            /// <summary>
            /// The next backup is due at this time.
            /// </summary>
            public DateTime NextTime { get; set; }
            /// <summary>
            /// The server to be backed up.
            /// </summary>
            public ServerEntry Server { get; set; }
        }

        /// <summary>
        /// Processes all servers to determine the server that is due next.
        /// </summary>
        /// <returns>The next server to be backed up if one was located, otherwise null.</returns>
        public async Task<NextServerInfo> GetNextServer() {
            // DateTime.MaxValue marks no schedule found; it is turned into a null result at the
            // end.
            DateTime earliestBackup = DateTime.MaxValue;
            ServerEntry nextServer = null;
            DateTime now = DateTime.UtcNow;
            // Uses a new provider for the current site, not the site identity this instance was
            // built with.
            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                // Passing take 0 reads all records.
                DataProviderGetRecords<ServerEntry> res = await serverDP.GetItemsAsync(0, 0, null, null);
                foreach (ServerEntry s in res.Data) {
                    DateTime? backupTime = GetEarlistBackup(s, now);
                    if (backupTime != null && backupTime < earliestBackup) {
                        earliestBackup = backupTime.Value;
                        nextServer = s;
                    }
                }
            }
            if (earliestBackup == DateTime.MaxValue)
                return null;
            return new NextServerInfo() { NextTime = earliestBackup, Server = nextServer };
        }

        /// <summary>
        /// Returns the earliest UTC time at or after now from all of a server's schedules combined,
        /// or null if none applies. Local wall-clock times are built from now's local date and
        /// converted to UTC, so daily, weekly and monthly times follow the server's time zone.
        /// </summary>
        internal DateTime? GetEarlistBackup(ServerEntry server, DateTime now) {

            DateTime earliestBackup = DateTime.MaxValue;

            // First time we are looking ahead to find the next event date/time
            DateTime nowTimeBase = now.ToLocalTime();

            // See if there is an interval-based event
            if (server.Interval != null) {
                // An interval schedule with no previous backup is due immediately; otherwise it is
                // due at last backup plus interval, even if that time has already passed.
                DateTime backup;
                if (server.LastBackup != null) {
                    backup = server.LastBackup.Value;
                    backup = backup.Add(server.Interval.Value);
                } else
                    backup = now;
                if (backup < earliestBackup) // earlier than anything we've seen so far
                    earliestBackup = backup;
            }
            // See if there is a daily backup
            if (server.DailyTimeOfDay1 != null) {
                // Today at the slot time; if that has passed, tomorrow at the same time. For
                // example, at 14:00 a 06:00 slot gives tomorrow 06:00.
                DateTime midnight = new DateTime(nowTimeBase.Year, nowTimeBase.Month, nowTimeBase.Day, server.DailyTimeOfDay1.Hours, server.DailyTimeOfDay1.Minutes, server.DailyTimeOfDay1.Seconds);
                DateTime backup = midnight.ToUniversalTime();
                if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
                else {
                    // this was the next daily - so check the following day
                    backup = backup.AddDays(1);
                    if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                        earliestBackup = backup;
                }
            }
            if (server.DailyTimeOfDay2 != null) {
                DateTime midnight = new DateTime(nowTimeBase.Year, nowTimeBase.Month, nowTimeBase.Day, server.DailyTimeOfDay2.Hours, server.DailyTimeOfDay2.Minutes, server.DailyTimeOfDay2.Seconds);
                DateTime backup = midnight.ToUniversalTime();
                if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
                else {
                    // this was the next daily - so check the following day
                    backup = backup.AddDays(1);
                    if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                        earliestBackup = backup;
                }
            }
            if (server.DailyTimeOfDay3 != null) {
                DateTime midnight = new DateTime(nowTimeBase.Year, nowTimeBase.Month, nowTimeBase.Day, server.DailyTimeOfDay3.Hours, server.DailyTimeOfDay3.Minutes, server.DailyTimeOfDay3.Seconds);
                DateTime backup = midnight.ToUniversalTime();
                if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
                else {
                    // this was the next daily - so check the following day
                    backup = backup.AddDays(1);
                    if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                        earliestBackup = backup;
                }
            }
            if (server.DailyTimeOfDay4 != null) {
                DateTime midnight = new DateTime(nowTimeBase.Year, nowTimeBase.Month, nowTimeBase.Day, server.DailyTimeOfDay4.Hours, server.DailyTimeOfDay4.Minutes, server.DailyTimeOfDay4.Seconds);
                DateTime backup = midnight.ToUniversalTime();
                if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
                else {
                    // this was the next daily - so check the following day
                    backup = backup.AddDays(1);
                    if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                        earliestBackup = backup;
                }
            }
            // Steps forward a day at a time to the next matching weekday on or after now; this
            // takes at most seven steps.
            if (server.WeeklyDay != null) {
                DayOfWeek day = server.WeeklyDay.Value;
                // start with today at the specified time of day
                DateTime dt = new DateTime(nowTimeBase.Year, nowTimeBase.Month, nowTimeBase.Day, server.WeeklyTimeOfDay.Hours, server.WeeklyTimeOfDay.Minutes, server.WeeklyTimeOfDay.Seconds);
                // Go forward until we get to the weekday
                while (dt.DayOfWeek != day || dt < nowTimeBase) // forward until we're on the next occurrence of the weekday
                    dt = dt.AddDays(1);
                DateTime utc = dt.ToUniversalTime();
                if (utc < earliestBackup) // earlier than anything we've seen so far
                    earliestBackup = utc;
            }
            if (server.MonthlyDay != null) {
                int day = server.MonthlyDay.Value;
                // The clamp uses the current month's length; the following month below is clamped
                // to its own length.
                day = Math.Max(1, Math.Min(day, DateTime.DaysInMonth(nowTimeBase.Year, nowTimeBase.Month))); // make sure it's within reason
                DateTime dt = new DateTime(nowTimeBase.Year, nowTimeBase.Month, day, server.MonthlyTimeOfDay.Hours, server.MonthlyTimeOfDay.Minutes, server.MonthlyTimeOfDay.Seconds);
                DateTime backup = dt.ToUniversalTime();
                if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
                else {
                    // same day, but next month
                    DateTime next = new DateTime(nowTimeBase.Year, nowTimeBase.Month, 1).AddMonths(1);
                    backup = new DateTime(next.Year, next.Month, Math.Max(1, Math.Min(server.MonthlyDay.Value, DateTime.DaysInMonth(next.Year, next.Month))), server.MonthlyTimeOfDay.Hours, server.MonthlyTimeOfDay.Minutes, server.MonthlyTimeOfDay.Seconds).ToUniversalTime();
                    if (backup >= now && backup < earliestBackup) // on or after 'now' and earlier than anything we've seen so far
                        earliestBackup = backup;
                }
            }
            // A one-time run counts only while strictly after now; once it passes, it is ignored.
            if (server.RunDateTime != null) {
                DateTime backup = server.RunDateTime.Value;
                if (backup > now && backup < earliestBackup) // after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
            }
            if (server.RunForcedDateTime != null) {
                DateTime backup = server.RunForcedDateTime.Value;
                if (backup > now && backup < earliestBackup) // after 'now' and earlier than anything we've seen so far
                    earliestBackup = backup;
            }
            if (earliestBackup == DateTime.MaxValue)
                return null;
            return earliestBackup;
        }

        /// <summary>
        /// Evaluates each schedule relative to the server's last backup, not the current time. A
        /// server is due when the next run after its last backup is at or before now; a never-run
        /// server starts from DateTime.MinValue.
        /// </summary>
        public async Task<List<ServerEntry>> GetDueServers() {
            List<ServerEntry> dueServers = new List<ServerEntry>();

            DateTime now = DateTime.UtcNow;
            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                DataProviderGetRecords<ServerEntry> res = await serverDP.GetItemsAsync(0, 0, null, null);
                foreach (ServerEntry s in res.Data) {
                    // For a never-run server, daily, weekly and monthly schedules are computed
                    // from the date of DateTime.MinValue.
                    DateTime? backupTime = GetEarlistBackup(s, s.LastBackup ?? DateTime.MinValue);
                    if (backupTime != null && backupTime <= now)
                        dueServers.Add(s);
                }
            }
            return dueServers;
        }

        // IINSTALLABLEMODEL
        // IINSTALLABLEMODEL
        // IINSTALLABLEMODEL

        async Task<bool> IInstallableModel.IsInstalledAsync() { return await IsInstalledAsync(); }
        async Task<bool> IInstallableModel.InstallModelAsync(List<string> errorList) { return await InstallModelAsync(errorList); }
        async Task<bool> IInstallableModel.UninstallModelAsync(List<string> errorList) {return await UninstallModelAsync(errorList);}
        async Task IInstallableModel.AddSiteDataAsync() { await AddSiteDataAsync(); }
        async Task IInstallableModel.RemoveSiteDataAsync() { await RemoveSiteDataAsync(); }
        async Task<DataProviderExportChunk> IInstallableModel.ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return await ExportChunkAsync(chunk, fileList); }
        async Task IInstallableModel.ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { await ImportChunkAsync(chunk, fileList, obj); }
        async Task IInstallableModel.LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) {await LocalizeModelAsync(language, isHtml, translateStringsAsync, translateComplexStringAsync); }
    }
}
