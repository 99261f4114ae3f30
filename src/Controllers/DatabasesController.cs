/*
 * Serves the sort and filter postbacks of two grids, one for display and one for editing. Each
 * action rebuilds its grid model without a header and passes it, with the posted grid state, to
 * the base controller's partial grid renderer.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.Components;
using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Core.Views.Shared;
using YetaWF.Core.Skins;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class DatabasesController : YetaWFController {

        [AllowPost]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> DatabasesDisplay_SortFilter(GridPartialViewData gridPVData) {
            // Only the grid body is rebuilt here, which is why the model is requested with header
            // set to false.
            return await GridPartialViewAsync(DatabasesDisplayComponent.GetGridModel(header: false), gridPVData);
        }

        [ConditionalAntiForgeryToken]
        [AllowPost]
        public async Task<ActionResult> DatabasesEdit_SortFilter(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync(DatabasesEditComponent.GetGridModel(header: false), gridPVData);
        }
    }
}
