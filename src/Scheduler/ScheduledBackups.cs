/*
 * Registers an hourly, site-specific scheduler item that backs up each database server the server
 * data provider reports as due. RunItemAsync checks the event name and hands off to BackupAsync.
 * BackupAsync runs one full backup per due server and writes any returned error messages to the
 * error log. It then moves the item's next run to the next pending server time, when there is one.
 */
using System;
using System.Threading.Tasks;
using YetaWF.Core.Localize;
using YetaWF.Core.Log;
using YetaWF.Core.Scheduler;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Scheduler {

    public class ScheduledBackups : YetaWF.Core.Scheduler.IScheduling {

        public const string EventName = "Backup All Databases";
        public const string EventScheduledBackups = "Alnonix.DBBackupRestore: Backup All Databases";

        public async Task RunItemAsync(SchedulerItemBase evnt) {

            // Only the item built in GetItems carries this event name, so any other item is
            // reported as an error.
            if (evnt.EventName != EventScheduledBackups)
                throw new Error(this.__ResStr("eventNameErr", "Unknown scheduler event {0}."), evnt.EventName);

            await BackupAsync(evnt);
        }

        public SchedulerItemBase[] GetItems() {
            return new SchedulerItemBase[] {
                new SchedulerItemBase() {
                    Name = EventName,
                    Description = this.__ResStr("eventDesc", "Backs up all defined databases"),
                    EventName = EventScheduledBackups,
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
        public async Task BackupAsync(SchedulerItemBase evnt) {
            using (DataProvider.ServerEntryDataProvider serverDP = new DataProvider.ServerEntryDataProvider()) {
                // Backups run one server at a time, and each is awaited before the next starts.
                System.Collections.Generic.List<DataProvider.ServerEntry> dueServers = await serverDP.GetDueServers();
                foreach (DataProvider.ServerEntry server in dueServers) {
                    Logging.AddLog("Scheduler started backup of " + server.Name);
                    Backup.BackupAll backAll = new Backup.BackupAll();
                    Backup.BackupAll.BackupInfo results = await backAll.BackupAsync(server, evnt.Log, true);
                    // Each error message from the result is logged on its own, and then the loop
                    // moves on to the next server.
                    foreach (string message in results.ErrorMessages)
                        Logging.AddErrorLog(message);
                    Logging.AddLog("Scheduler ended backup of " + server.Name);
                }
                // If no next server is returned, NextRun stays as it was.
                DataProvider.ServerEntryDataProvider.NextServerInfo nextServer = await serverDP.GetNextServer();
                if (nextServer != null)
                    evnt.NextRun = nextServer.NextTime;
            }
        }
    }

}
