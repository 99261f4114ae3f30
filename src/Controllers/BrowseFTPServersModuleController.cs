/*
 * Shows the stored FTP server entries in a paged grid and lets the user remove one.
 * BrowseFTPServers puts the grid definition into a view. Later page, sort and filter requests post
 * to BrowseFTPServers_GridData, which builds the same definition from GetGridModel again, so both
 * paths share one set of grid settings. Each stored FTPServerEntry becomes a BrowseItem row that
 * carries its own edit and remove icons, and Remove deletes an entry by id and then reloads the
 * module's parts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class BrowseFTPServersModuleController : YetaWF.Core.Controllers.ControllerImpl<BrowseFTPServersModule> {

        // GRID

        private GridDefinition GetGridModel() {
            // AjaxUrl sends later grid requests back to this controller, where GetGridModel builds
            // this same definition again instead of keeping it between requests.
            GridDefinition _gridDef = new GridDefinition {
                SizeStyle = GridDefinition.SizeStyleEnum.VerticalFixed,
                InitialPageSize = 20,
                ModuleGuid = Module.ModuleGuid,
                SettingsModuleGuid = Module.PermanentGuid,
                //---
                RecordType = typeof(BrowseItem),
                AjaxUrl = GetActionUrl(nameof(BrowseFTPServers_GridData)),
                DirectDataAsync = async (skip, take, sorts, filters) => {
                    // skip, take, sorts and filters go unchanged to the provider, so paging and
                    // filtering happen there; with skip 20 and take 20 the rows shown are the 21st
                    // to the 40th. Total is the provider's full count rather than the number of
                    // rows on this page, which lets the grid work out how many pages there are.
                    // The provider is disposed after each fetch.
                    using (FTPServerEntryDataProvider dataProvider = new FTPServerEntryDataProvider()) {
                        DataProviderGetRecords<FTPServerEntry> data = await dataProvider.GetItemsAsync(skip, take, sorts, filters);
                        return new DataSourceResult {
                            Data = (from s in data.Data select new BrowseItem(Module, s)).ToList<object>(),
                            Total = data.Total,
                        };
                    }
                },
            };
            return _gridDef;
        }

        // BROWSE

        public class BrowseModel {
            [UIHint("Grid"), ReadOnly, Caption(""), Description("")]
            public GridDefinition GridDef { get; set; }
        }

        [AllowGet]
        public ActionResult BrowseFTPServers() {
            BrowseModel model = new BrowseModel {
                GridDef = GetGridModel(),
            };
            return View(model);
        }

        [ConditionalAntiForgeryToken]
        [AllowPost]
        public async Task<ActionResult> BrowseFTPServers_GridData(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync(GetGridModel(), gridPVData);
        }

        // BROWSE ITEM

        public class BrowseItem {

            /// <summary>
            /// Kept so Commands can build the edit and remove actions from this module's settings
            /// and URLs.
            /// </summary>
            private BrowseFTPServersModule Module { get; set; }

            [UIHint("ActionIcons"), ReadOnly]
            [Caption("Actions"), Description("The available actions")]
            public MenuList Commands {
                // The menu is rebuilt on each read. A fresh EditFTPServerModule is used only to
                // build an edit action that points at Module.EditUrl for this row's Id.
                get {
                    MenuList actions = new MenuList {
                        RenderMode = ModuleAction.RenderModeEnum.IconsOnly,
                    };
                    EditFTPServerModule editMod = new EditFTPServerModule();
                    actions.New(editMod.GetAction_Edit(Module.EditUrl, Id), ModuleAction.ActionLocationEnum.GridLinks);
                    actions.New(Module.GetAction_Remove(Id), ModuleAction.ActionLocationEnum.GridLinks);
                    return actions;
                }
            }
            /// <summary>
            /// Has no UIHint of its own; its value comes from the stored entry and is the key that
            /// the edit and remove actions use.
            /// </summary>
            public int Id { get; set; }

            [UIHint("String"), ReadOnly]
            [Caption("Host"), Description("The host address of the FTP server")]
            public string Host { get; set; }

            [UIHint("Enum"), ReadOnly]
            [Caption("Authentication"), Description("Defines how the FTP server is accessed to upload backup files")]
            public FTPServerEntry.AuthEnum Authentication { get; set; }

            [UIHint("IntValue6"), ReadOnly]
            [Caption("Port"), Description("The port used to access the FTP server")]
            public int Port { get; set; }

            [UIHint("Boolean"), ReadOnly]
            [Caption("Active"), Description("Defines the type of connection")]
            public bool Active { get; set; }

            public BrowseItem(BrowseFTPServersModule module, FTPServerEntry data) {
                Module = module;
                // Module is set first, and then the row's properties are filled from the stored
                // entry.
                ObjectSupport.CopyData(data, this);
            }
        }

        // REMOVE

        [AllowPost]
        [Permission("RemoveItems")]
        [ExcludeDemoMode]
        public async Task<ActionResult> Remove(int id) {
            using (FTPServerEntryDataProvider dataProvider = new FTPServerEntryDataProvider()) {
                // When the provider reports failure, an Error with the id is thrown instead of a
                // reload. On success only the module's parts are reloaded, which refreshes the
                // grid.
                if (!await dataProvider.RemoveItemAsync(id))
                    throw new Error(this.__ResStr("cantRemove", "Couldn't remove FTP server with id {0}", id));
                return Reload(null, Reload: ReloadEnum.ModuleParts);
            }
        }
    }
}
