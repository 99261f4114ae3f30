/*
 * Runs at most one queued database restore in the background through the scheduler.
 * ScheduleRestoreAsync stores the server, database and file name in static properties under a
 * lock, then asks the scheduler to run the item. The hourly item's RestoreAsync does nothing
 * unless all three values are set. When they are, it looks up the server, runs the restore and
 * logs any error messages. Finally it clears the three values so that another restore can be
 * queued.
 */
using System;
using System.Threading.Tasks;
using YetaWF.Core.Localize;
using YetaWF.Core.Log;
using YetaWF.Core.Scheduler;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Scheduler {

    public class ScheduledRestore : YetaWF.Core.Scheduler.IScheduling {

        public const string EventName = "Restores One Database";
        public const string EventScheduledRestore = "Alnonix.DBBackupRestore: Restore One Database";

        public async Task RunItemAsync(SchedulerItemBase evnt) {

            // The regular hourly item also lands here, which is why RestoreAsync must cope with
            // nothing being queued.
            if (evnt.EventName != EventScheduledRestore)
                throw new Error(this.__ResStr("eventNameErr", "Unknown scheduler event {0}."), evnt.EventName);

            await RestoreAsync(evnt);
        }

        public SchedulerItemBase[] GetItems() {
            return new SchedulerItemBase[] {
                new SchedulerItemBase() {
                    Name = EventName,
                    Description = this.__ResStr("eventDesc", "Restores one database"),
                    EventName = EventScheduledRestore,
                    Enabled = true,
                    EnableOnStartup = true,
                    RunOnce = false,
                    Startup = false,
                    SiteSpecific = true,
                    Frequency = new SchedulerFrequency {
                        TimeUnits = SchedulerFrequency.TimeUnitEnum.Hours,
                        Value = 1,
                    },
                },
            };
        }
        public async Task RestoreAsync(SchedulerItemBase evnt) {
            // A blank value means nothing is queued, so regular hourly runs return without logging
            // anything.
            if (string.IsNullOrWhiteSpace(ServerRestoreName) || string.IsNullOrWhiteSpace(ServerRestoreDB) || string.IsNullOrWhiteSpace(ServerRestoreFileName))
                return;
            // a restore has been scheduled
            // find out what we're working with
            using (DataProvider.ServerEntryDataProvider serverDP = new DataProvider.ServerEntryDataProvider()) {
                Logging.AddLog("Scheduler started restore of " + ServerRestoreName + " database " + ServerRestoreDB);
                try {
                    DataProvider.ServerEntry serverEntry = await serverDP.GetItemAsync(ServerRestoreName);
                    // An unknown server name throws, but the finally block still clears the three
                    // values, so the request doesn't stay queued.
                    if (serverEntry == null)
                        throw new InternalError("Database server " + ServerRestoreName + " not found");
                    // just like the restore action
                    Restore.RestoreDatabase restDB = new Restore.RestoreDatabase();
                    Backup.BackupAll.BackupInfo results = await restDB.RestoreAsync(serverEntry, ServerRestoreDB, ServerRestoreFileName, evnt.Log, true);
                    foreach (string message in results.ErrorMessages)
                        Logging.AddErrorLog(message);
                } catch (Exception) {
                    throw;
                } finally {
                    // Clearing here, after success or failure alike, frees the single slot that
                    // ScheduleRestoreAsync checks.
                    Logging.AddLog("Scheduler ended restore of " + ServerRestoreName);
                    // we're done
                    ServerRestoreName = null;
                    ServerRestoreDB = null;
                    ServerRestoreFileName = null;
                }
            }
        }

        // API
        // Note: this implementation allows only one restore to be queued up.

        /// <summary>
        /// Schedules a restore of the specified database from the specified server in the next sceduler cycle
        /// This allows an immediate return to the user, the actual restore being done in the background.
        /// </summary>
        public static async Task ScheduleRestoreAsync(string serverName, string database, string fileName) {
            // The check and the values are taken together, so two requests can't both pass.
            lock (ScheduleLock) {
                // If any of the three values is still set, a restore is pending or running, so a
                // second request is refused instead of overwriting it.
                if (!string.IsNullOrWhiteSpace(ServerRestoreName) || !string.IsNullOrWhiteSpace(ServerRestoreDB) || !string.IsNullOrWhiteSpace(ServerRestoreFileName))
                    throw new InternalError("A restore is already scheduled/in progress");
                ServerRestoreName = serverName;
                ServerRestoreDB = database;
                ServerRestoreFileName = fileName;
            }
            // Requests a run of the item by its Name, EventName, rather than by the
            // EventScheduledRestore string that RunItemAsync checks.
            await SchedulerSupport.RunItemAsync(EventName);
        }
        private static readonly object ScheduleLock = new object();

        /// <summary>
        /// These are static, so values set on the request side are seen by the scheduler instance
        /// that later runs RestoreAsync. The private setters keep all writes inside this class.
        /// </summary>
        public static string ServerRestoreName { get; private set; }
        public static string ServerRestoreDB { get; private set; }
        public static string ServerRestoreFileName { get; private set; }
    }

}
