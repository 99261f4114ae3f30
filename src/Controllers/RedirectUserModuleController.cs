/*
 * Sends a visitor to one of three places. A signed-in user goes to the module's user URL, and when
 * the user store holds no users the visitor goes to the module's registration URL. Anyone else
 * goes to the site's login URL. In edit mode, or when the chosen URL is blank or whitespace, an
 * empty result is returned and no redirect happens.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Views.Shared;
using YetaWF.Modules.Identity.DataProvider;
using YetaWF.Core.Localize;
using Alnonix.Modules.DBBackupRestore.Modules;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class RedirectUserModuleController : ControllerImpl<RedirectUserModule> {

        public RedirectUserModuleController() { }

        [AllowGet]
        public async Task<ActionResult> RedirectUser() {
            if (Manager.EditMode)
                return new EmptyResult();
            string? dest = null;
            if (Manager.HaveUser) {
                dest = Module.UserUrl;
            } else {
                using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider()) {
                    // One record at most is requested because only whether Total is zero matters
                    // here.
                    DataProviderGetRecords<UserDefinition> userRecs = await userDP.GetItemsAsync(0, 1);
                    if (userRecs.Total == 0) {
                        dest = Module.RegisterUrl;
                    } else {
                        dest = Manager.CurrentSite.LoginUrl;
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(dest))
                return new EmptyResult();
            return RedirectToUrl(dest);
        }
    }
}
