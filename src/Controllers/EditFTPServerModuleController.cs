/*
 * Edits one stored FTP server entry. The GET action loads the entry by id, copies it into
 * EditModel and titles the module with its host. The POST action reloads the entry by the posted
 * Id and runs the attribute validation, then the provider's ValidateFTPServerAsync check, and only
 * then saves. Each action opens its own FTPServerEntryDataProvider in a using block, so the
 * provider is disposed when the action returns. POST failures become model errors on Host and
 * redisplay the partial form rather than throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Models.Attributes;
using Alnonix.Modules.DBBackupRestore.Modules;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    [SuppressMessage("YetaWFLint", "YW901:Inline Localization", Justification = "YetaWF Module")]
    [SuppressMessage("YetaWFLint", "YW903:Class with localized properties are not using model binding", Justification = "YetaWF Module")]
    public class EditFTPServerModuleController : ControllerImpl<EditFTPServerModule> {
        public EditFTPServerModuleController() { }

        [AllowGet]
        public async Task<ActionResult> EditFTPServer(int id) {
            using (FTPServerEntryDataProvider dataProvider = new FTPServerEntryDataProvider()) {
                // GetItemAsync yields null when no entry has this id, and the GET throws because
                // there is nothing to edit.
                FTPServerEntry? f = await dataProvider.GetItemAsync(id);
                if (f == null)
                    throw new Error(this.__ResStr("notFound", "FTP server with id {0} not found"), id);
                EditModel model = new EditModel();
                model.SetData(f);
                Module.Title = this.__ResStr("modTitle", "FTP Server \"{0}\"", f.Host);
                return View(model);
            }
        }

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> EditFTPServer_Partial(EditModel model) {
            using ( FTPServerEntryDataProvider ftpDP = new FTPServerEntryDataProvider() ) {

                FTPServerEntry? data = await ftpDP.GetItemAsync(model.Id);
                // On POST a missing entry means it was removed after the form was shown. This is
                // reported on the form instead of thrown, so the user keeps their input.
                if (data == null) {
                    ModelState.AddModelError(nameof(model.Host), this.__ResStr("alreadyDeletedId", "The FTP server with id {0} has been removed and can no longer be updated", model.Id));
                    return PartialView(model);
                }

                // Copies only the stored entry's read-only members onto the posted model, so values
                // the form does not post are restored before validation and saving.
                ObjectSupport.CopyData(data, model, true);

                // Attribute rules such as Required, Range, RequiredIf and FTPHostValidation are
                // checked first, so the provider's server check only sees input that passed them.
                if (!ModelState.IsValid)
                    return PartialView(model);

                // Any non-blank text returned by ValidateFTPServerAsync is treated as a failure
                // and blocks the save. Null or whitespace means the settings were accepted.
                string? error = await ftpDP.ValidateFTPServerAsync(model.Host, model.Port, model.Authentication, model.UserName, model.Password);
                if (!string.IsNullOrWhiteSpace(error))
                    ModelState.AddModelError(nameof(model.Host), error);

                if (!ModelState.IsValid)
                    return PartialView(model);

                // update FTPServer
                data = model.GetData(data);
                // GetData writes the posted values onto the loaded entry, so properties the model
                // lacks keep their stored values. SetData then copies the merged entry back so a
                // redisplayed form matches what is saved.
                model.SetData(data);

                switch ( await ftpDP.UpdateItemAsync(data) ) {
                    // Any status other than OK, NewKeyExists or DuplicateKey is treated like a deleted record,
                    // so an unknown result never reports success.
                    default:
                    case UpdateStatusEnum.RecordDeleted:
                    ModelState.AddModelError(nameof(model.Host), this.__ResStr("alreadyDeleted", "The FTP server {0} has been removed and can no longer be updated", model.Host));
                    return PartialView(model);
                    // The update can fail when another server entry already uses the same key or host.
                    case UpdateStatusEnum.DuplicateKey:
                    case UpdateStatusEnum.NewKeyExists:
                    ModelState.AddModelError(nameof(model.Host), this.__ResStr("alreadyExists", "FTP server {0} already exists", model.Host));
                    return PartialView(model);
                    case UpdateStatusEnum.OK:
                    break;
                }

                // Closing the popup reloads the parent page, so a list showing this server picks
                // up the new values.
                return FormProcessed(model, this.__ResStr("okSaved", "FTP server saved"), OnClose: OnCloseEnum.Return, OnPopupClose: OnPopupCloseEnum.ReloadParentPage);
            }
        }

        [Trim]
        public class EditModel {

            /// <summary>
            /// Host is trimmed, capped at 100 characters and must pass FTPHostValidation as well as
            /// being present.
            /// </summary>
            [StringLength(100), Description("The host address of the FTP server - e.g., ftp://YourFTPServer.com")]
            [UIHint("Text80")]
            [Caption("Host"), FTPHostValidation, Required]
            [Trim]
            public string Host { get; set; }
            [Description("Defines how the FTP server is accessed to upload backup files - Most FTP servers require authentication using a user name and password")]
            [UIHint("Enum")]
            [Caption("Authentication")]
            public FTPServerEntry.AuthEnum Authentication { get; set; }

            /// <summary>
            /// UserName is processed and required only when Authentication is Signon. With any
            /// other setting the field is ignored, so it may be empty.
            /// </summary>
            [ProcessIf(nameof(Authentication), FTPServerEntry.AuthEnum.Signon)]
            [Description("The user name used to access the FTP server")]
            [UIHint("Text40")]
            [StringLength(80)]
            [Trim]
            [RequiredIf(nameof(Authentication), FTPServerEntry.AuthEnum.Signon)]
            [Caption("User Name")]
            public string? UserName { get; set; }
            [Caption("Password"), Description("The password used to log into the FTP server")]
            [UIHint("Password20")]
            [StringLength(40)]
            [Trim]
            [RequiredIf(nameof(Authentication), FTPServerEntry.AuthEnum.Signon)]
            [ProcessIf(nameof(Authentication), FTPServerEntry.AuthEnum.Signon)]
            public string? Password { get; set; }

            /// <summary>
            /// 0 to 65535 is the full TCP port range. For example, 21 or 2121 pass, while 70000
            /// fails validation.
            /// </summary>
            [Caption("Port"), Description("The port used to access the FTP server")]
            [UIHint("IntValue6")]
            [Range(0, 65535)]
            [Required, Trim]
            public int Port { get; set; }

            // Other

            [UIHint("Hidden")]
            public int Id { get; set; }

            /// <summary>
            /// Both copies pass skipReadOnly:false, so read-only properties are copied as well.
            /// </summary>
            public FTPServerEntry GetData(FTPServerEntry data) {
                ObjectSupport.CopyData(this, data, skipReadOnly:false);
                return data;
            }
            public void SetData(FTPServerEntry data) {
                ObjectSupport.CopyData(data, this, skipReadOnly:false);
            }
        }
    }
}
