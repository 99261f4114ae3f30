/*
 * Serves the form for adding an FTP server and handles its post. The GET action calls
 * VerifyAddFTPServerAsync on the data provider and then seeds the model from a default
 * FTPServerEntry. The POST action repeats that call and then checks in order: model attributes, a
 * connection test against the server, and the insert. A false result from the insert is reported
 * as a duplicate on the Host field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using YetaWF.Core.Controllers;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.Localize;
using Alnonix.Modules.DBBackupRestore.Modules;

using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using Alnonix.Modules.DBBackupRestore.Models.Attributes;
namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public partial class AddFTPServerModuleController : ControllerImpl<AddFTPServerModule> {

        public AddFTPServerModuleController() { }

        [AllowGet]
        public async Task<ActionResult> AddFTPServer() {
            // The using block disposes the provider as soon as the check has run, before the model
            // is built.
            using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                await ftpServerDP.VerifyAddFTPServerAsync();
            }
            AddModel model = new AddModel();
            // Copying from a new FTPServerEntry makes the form open with the entry's own initial
            // values instead of the model's blank ones.
            ObjectSupport.CopyData(new FTPServerEntry(), model);
            return View(model);
        }

        [AllowPost]
        [ExcludeDemoMode]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> AddFTPServer_Partial(AddModel model) {
            using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                // The check is repeated on post because a post can arrive without the form ever
                // being fetched through the GET action.
                await ftpServerDP.VerifyAddFTPServerAsync();
                // make sure model is valid
                if (!ModelState.IsValid)
                    return PartialView(model);
                // make sure we can access the FTP server
                string errorResult = await ftpServerDP.ValidateFTPServerAsync(model.Host, model.Port, model.Authentication, model.UserName, model.Password);
                // A non-blank message from the connection test is attached to Host, so it shows
                // beside the server address.
                if (!string.IsNullOrWhiteSpace(errorResult))
                    ModelState.AddModelError(nameof(model.Host), errorResult);
                // ModelState is checked again because the connection error may have just
                // invalidated it, and stopping here keeps an unreachable server from being saved.
                if (!ModelState.IsValid)
                    return PartialView(model);
                // A false result means the entry already exists; the error is shown on the host.
                if (!await ftpServerDP.AddItemAsync(model.GetData())) {
                    ModelState.AddModelError(nameof(model.Host), this.__ResStr("alreadyExists", "An FTP server named \"{0}\" already exists", model.Host));
                    return PartialView(model);
                }
                // Only reached after the entry was added, so the confirmation is shown just for a
                // completed save.
                return FormProcessed(model, this.__ResStr("okSaved", "New FTP server saved"));
            }
        }

    }
}
