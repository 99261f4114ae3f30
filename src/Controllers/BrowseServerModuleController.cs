/*
 * Lists the database servers that are set up for backup in a grid, with display, edit, remove,
 * backup, cancel and restore actions on each row. The controller also handles the remove,
 * start-backup and cancel-backup posts. The grid data code reads a page of ServerEntry records and
 * works out each row's next scheduled backup. It then fills the two menu columns that need awaited
 * calls. Backup stamps a forced run time on the server record while holding a lock on that server,
 * and then asks the scheduler to run "Backup All Databases". The Running column and CancelBackup
 * both read the static BackupAll.RunningBackup state, which the backup process shares; cancelling
 * only sets a flag that the backup checks.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using YetaWF.Core.Controllers;
using YetaWF.Core.IO;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Components;
using YetaWF.Core.Scheduler;
using YetaWF.Core.DataProvider;
using Alnonix.Modules.DBBackupRestore.Backup;
using YetaWF.Core.Support;
using YetaWF.Core.Localize;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class BrowseServerModuleController : YetaWF.Core.Controllers.ControllerImpl<BrowseServerModule> {

        // GRID

        private GridDefinition GetGridModel() {
            GridDefinition _gridDef = new GridDefinition {
                SizeStyle = GridDefinition.SizeStyleEnum.VerticalFixed,
                InitialPageSize = 20,
                ModuleGuid = Module.ModuleGuid,
                SettingsModuleGuid = Module.PermanentGuid,
                //---
                RecordType = typeof(BrowseItem),
                AjaxUrl = GetActionUrl(nameof(BrowseServer_GridData)),
                DirectDataAsync = async (skip, take, sorts, filters) => {
                    // One provider serves both the page query and GetEarlistBackup. now is taken
                    // once, so every row on the page is computed against the same instant in UTC.
                    using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                        DataProviderGetRecords<ServerEntry> browseItems = await serverDP.GetItemsAsync(skip, take, sorts, filters);
                        // A single EditRestoreModule is shared by all rows on the page and is used
                        // only to build their restore actions.
                        EditRestoreModule restoreMod = new EditRestoreModule();
                        List<object> objList = new List<object>();
                        DateTime now = DateTime.UtcNow;
                        foreach (ServerEntry d in browseItems.Data) {
                            BrowseItem m = new BrowseItem(d, Module, restoreMod);
                            m.NextBackup = serverDP.GetEarlistBackup(d, now);
                            objList.Add(m);
                        }
                        // AdvancedCommands and RestoreCommands are plain settable properties
                        // because building them needs awaited calls. HandlePropertyAsync is given
                        // each property's name together with the matching __Get…Async method name,
                        // and it fills them only after every row has been built.
                        foreach (BrowseItem obj in objList) {
                            await ObjectSupport.HandlePropertyAsync<MenuList>(nameof(BrowseItem.AdvancedCommands), nameof(BrowseItem.__GetAdvancedCommandsAsync), obj);
                            await ObjectSupport.HandlePropertyAsync<MenuList>(nameof(BrowseItem.RestoreCommands), nameof(BrowseItem.__GetRestoreCommandsAsync), obj);
                        }
                        return new DataSourceResult {
                            Data = objList,
                            Total = browseItems.Total,
                        };
                    }
                },
            };
            return _gridDef;
        }

        // BROWSE

        [AllowGet]
        public ActionResult BrowseServer() {
            BrowseModel model = new BrowseModel {
                GridDef = GetGridModel(),
            };
            return View(model);
        }

        [ConditionalAntiForgeryToken]
        [AllowPost]
        public async Task<ActionResult> BrowseServer_GridData(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync(GetGridModel(), gridPVData);
        }

        // BROWSE ITEM

        public class BrowseItem {

            [UIHint("ActionIcons"), ReadOnly]
            [Caption("Actions"), Description("The available actions")]
            public MenuList Commands {
                // Display, edit and remove are all keyed by Name, which is also the key that the
                // Remove, Backup and CancelBackup actions take.
                get {
                    MenuList actions = new MenuList {
                        RenderMode = ModuleAction.RenderModeEnum.IconsOnly,
                    };
                    DisplayServerModule dspMod = new DisplayServerModule();
                    actions.New(dspMod.GetAction_Display(Module.DisplayUrl, Name), ModuleAction.ActionLocationEnum.GridLinks);
                    EditServerModule editMod = new EditServerModule();
                    actions.New(editMod.GetAction_Edit(Module.EditUrl, Name), ModuleAction.ActionLocationEnum.GridLinks);
                    actions.New(Module.GetAction_Remove(Name), ModuleAction.ActionLocationEnum.GridLinks);
                    return actions;
                }
            }

            [UIHint("ActionIcons"), ReadOnly]
            [Caption("Backup"), Description("The available backup actions")]
            public MenuList AdvancedCommands { get; set; }
            /// <summary>
            /// Both the backup and the cancel action are added for every row; what each one looks
            /// like is decided by the module's async methods.
            /// </summary>
            public async Task<MenuList> __GetAdvancedCommandsAsync() {
                MenuList actions = new MenuList {
                    RenderMode = ModuleAction.RenderModeEnum.IconsOnly,
                };
                actions.New(await Module.GetAction_BackupAsync(Name), ModuleAction.ActionLocationEnum.GridLinks);
                actions.New(await Module.GetAction_CancelBackupAsync(Name), ModuleAction.ActionLocationEnum.GridLinks);
                return actions;
            }

            [UIHint("ActionIcons"), ReadOnly]
            [Caption("Restore"), Description("The available restore actions")]
            public MenuList RestoreCommands { get; set; }
            public async Task<MenuList> __GetRestoreCommandsAsync() {
                MenuList actions = new MenuList {
                    RenderMode = ModuleAction.RenderModeEnum.IconsOnly,
                };
                // The row's Name tells the restore action which server to restore.
                actions.New(await RestoreModule.GetAction_RestoreAsync(null, Name), ModuleAction.ActionLocationEnum.GridLinks);
                return actions;
            }

            [UIHint("String"), ReadOnly]
            [Caption("Name"), Description("The name of this server")]
            public string Name { get; set; }

            [UIHint("Boolean"), ReadOnly]
            [Caption("Backup In Progress"), Description("Shows whether a backup is currently in progress")]
            public bool Running { get { return BackupAll.RunningBackup != null && BackupAll.RunningBackup.Name == Name; } }

            [UIHint("String"), ReadOnly]
            [Caption("Description"), Description("The description for this server")]
            public string Description { get; set; }

            [UIHint("Enum"), ReadOnly]
            [Caption("Server Type"), Description("The type of this server")]
            public ServerEntry.ServerTypeEnum ServerType { get; set; }

            /// <summary>
            /// Set by the grid data code after the row is built, which overrides any value copied
            /// from the entry.
            /// </summary>
            [UIHint("DateTime"), ReadOnly]
            [Caption("Next Backup"), Description("The date/time of the next backup")]
            public DateTime? NextBackup { get; set; }

            [UIHint("DateTime"), ReadOnly]
            [Caption("Last Backup"), Description("The date/time of the last completed backup")]
            public DateTime? LastBackup { get; set; }

            /// <summary>
            /// Private and set only in the constructor; the action menus use these modules to build
            /// their URLs.
            /// </summary>
            private BrowseServerModule Module { get; set; }
            private EditRestoreModule RestoreModule { get; set; }

            public BrowseItem(ServerEntry data, BrowseServerModule mod, EditRestoreModule restoreMod) {
                // Values are copied from the entry first, and then the two modules are assigned.
                ObjectSupport.CopyData(data, this);
                Module = mod;
                RestoreModule = restoreMod;
            }
        }

        public class BrowseModel {
            [UIHint("Grid"), ReadOnly, Caption(""), Description("")]
            public GridDefinition GridDef { get; set; }
        }

        // REMOVE

        [AllowPost]
        [Permission("RemoveItems")]
        [ExcludeDemoMode]
        public async Task<ActionResult> Remove(string name) {
            using (ServerEntryDataProvider dataProvider = new ServerEntryDataProvider()) {
                // Entries are removed by name. A failed removal throws an Error naming the server;
                // a successful one reloads the module's parts.
                if (!await dataProvider.RemoveItemAsync(name))
                    throw new Error(this.__ResStr("cantRemove", "Couldn't remove {0}", name));
                return Reload(null, Reload: ReloadEnum.ModuleParts);
            }
        }

        [AllowPost]
        [Permission("BackupRestore")]
        [ExcludeDemoMode]
        public async Task<ActionResult> Backup(string name) {
            // The lock is per server name, so reading, stamping and saving the record cannot
            // interleave with another locked update of the same server.
            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) { 
                // mark the server as needed for backup, then start up the scheduler to do it
                using (ILockObject lockObject = await serverDP.LockAsync(name)) { // ajax request so we know there's something to unlock
                    ServerEntry server = await serverDP.GetItemAsync(name);
                    // A server that is missing at this point, for example one removed after the
                    // grid loaded, ends the request with an error.
                    if (server == null)
                        throw new Error(this.__ResStr("noServer", "Server {0} not found", name));

                    // Stored in UTC, which matches the UTC instant used for the next-backup
                    // column.
                    server.RunForcedDateTime = DateTime.UtcNow;

                    // now update the database
                    if (await serverDP.UpdateItemAsync(server) != UpdateStatusEnum.OK)
                        throw new InternalError("Unable to update database server record for " + server.Name);

                    // no need for this lock anymore
                    await lockObject.UnlockAsync();
                    // start the backup scheduler
                    await SchedulerSupport.RunItemAsync("Backup All Databases"); // this is the backup scheduler, it may take some time to start but it runs in a separate thread
                    // The reply reports that the backup has started, not that it finished; the
                    // scheduler call is awaited, but the backup itself runs on its own thread.
                    return Reload(null, PopupText: this.__ResStr("backupDone", "Backup successfully started"));
                }
            }
        }

        [AllowPost]
        [Permission("BackupRestore")]
        [ExcludeDemoMode]
        public ActionResult CancelBackup(string name) {
            // Cancels only when the running backup is this server's. If nothing is running, or a
            // different server is being backed up, only the "no longer running" message is shown.
            if (BackupAll.RunningBackup != null && BackupAll.RunningBackup.Name == name) {
                BackupAll.RunningBackupCancel = true; // backup will cancel on next table when it detects the flag is set
                return Reload(null, PopupText: this.__ResStr("backupCancel", "Backup cancellation scheduled for database server {0} - It may take some time to end completely", name));
            } else {
                return Reload(null, PopupText: this.__ResStr("backupCantCancel", "Backup of database server {0} is no longer running", name));
            }
        }
    }
}
