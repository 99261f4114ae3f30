/*
 * Receives restore files from the upload component and stores each one in the configured temporary
 * folder. It answers the component's remove requests with an empty response.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.Extensions;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Core.Upload;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class UploadedFilesController : YetaWFController {
        [AllowPost]
        [ResourceAuthorize("Alnonix_DBBackupRestore-AllowRestoreFileAjax")]
        [ExcludeDemoMode]
        public async Task<ActionResult> UploadFile(IFormFile __filename, string filePath) {
            Manager.NeedUser(); // only logged on users can upload files

            Config config = await ConfigDataProvider.GetConfigAsync();

            FileUpload fileUpload = new FileUpload();

            // The file goes to SQLTempFolder, the same folder RemoveRestoreFile deletes from, and
            // is stored under the upload name given here.
            await fileUpload.StoreFileAsync(__filename, config.SQLTempFolder, "Alnonix_DBBackupRestore_Upload", false);

            string msg = this.__ResStr("uploadSuccess", "File {0} has been successfully uploaded", __filename.FileName);
            // Result is a script for the client to run: it shows the success message and reloads
            // the page once the user confirms.
            UploadResponse response = new UploadResponse {
                Result = "$YetaWF.confirm('" + Utility.JserEncode(msg) + "', null, function() { $YetaWF.reloadPage(); } );"
            };

            return new YJsonResult {
                Data = response
            };
        }

        [AllowPost]
        [ExcludeDemoMode]
        public ActionResult RemoveFile(string filename) {

            // We don't use 'filename' since we don't currently store anything in the upload folder
            UploadRemoveResponse response = new UploadRemoveResponse();
            // The response is returned empty and carries no data back to the client.
            return new YJsonResult {
                Data = response
            };
        }
    }
}
