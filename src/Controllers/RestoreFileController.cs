/*
 * Supports the restore-file editor. One action returns grid data for the list of all files; the
 * other deletes a named file from the configured temporary folder. Both actions require the
 * restore-file resource permission.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Core.IO;
using System;
using System.IO;
using YetaWF.Core.Identity;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class RestoreFileController : YetaWFController {

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ResourceAuthorize("Alnonix_DBBackupRestore-AllowRestoreFileAjax")]
        public async Task<ActionResult> RestoreFilesBrowse_GridData(GridPartialViewData gridPVData) {
            GridDefinition gridDef = await RestoreFileEditComponent.GetGridAllFilesModelAsync(header: false);
            return await GridPartialViewAsync(gridDef, gridPVData);
        }

        // REMOVE RESTORE FILE

        [ResourceAuthorize("Alnonix_DBBackupRestore-AllowRestoreFileAjax")]
        [AllowPost]
        [ExcludeDemoMode]
        public async Task<ActionResult> RemoveRestoreFile(string fileName) {
            Config config = await ConfigDataProvider.GetConfigAsync();
            // An empty folder setting falls back to the current directory. GetFullPath makes both
            // paths absolute so they can be compared as plain strings.
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(config.SQLTempFolder) ? "." : config.SQLTempFolder);
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder, fileName));
            // The base gets a trailing separator, so a sibling folder sharing the prefix fails the
            // check, such as /tmp/sql2 against a base of /tmp/sql. A name such as ../x resolves
            // outside the base and throws.
            string basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal))
                throw new Error(this.__ResStr("invFile", "File {0} is not a valid restore file", fileName));

            // Deletion runs only after the resolved path has passed the folder check; the page
            // then reloads with a success message.
            await FileSystem.FileSystemProvider.DeleteFileAsync(fullPath);
            return Reload_Page(this.__ResStr("deleted", "File {0} successfully deleted", fileName));
        }
    }
}
