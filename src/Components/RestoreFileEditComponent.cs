/*
 * Edit template for choosing a database file to restore. It renders a hidden input carrying the
 * chosen file name, a read-only name display with a clear icon, and a paged grid of the files in
 * the configured SQLTempFolder. A client script object receives the ids of these three elements to
 * connect them. Grid rows are rebuilt from the file system on each data request, and every row
 * carries a delete action supplied by EditRestoreModule.
 */
namespace Alnonix.Modules.DBBackupRestore.Components {

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using YetaWF.Core.Components;
    using YetaWF.Core.DataProvider;
    using YetaWF.Core.IO;
    using YetaWF.Core.Models;
    using YetaWF.Core.Models.Attributes;
    using YetaWF.Core.Modules;
    using YetaWF.Core.Support;
    using YetaWF.Core.Views.Shared;
    using Alnonix.Modules.DBBackupRestore.Modules;
    using DataProvider = Alnonix.Modules.DBBackupRestore.DataProvider;
    using Controller = Alnonix.Modules.DBBackupRestore.Controllers.RestoreFileController;

    public class RestoreFileEditComponent : RestoreFileComponentBase, IYetaWFComponent<string> {

        public override ComponentType GetComponentType() { return ComponentType.Edit; }

        /// <summary>
        /// Serialized to JSON for the client script; NoUser carries the "(none)" text.
        /// </summary>
        public class RestoreFileSetup {
            public string GridAllId { get; internal set; }
            public string HiddenId { get; internal set; }
            public string NameId { get; internal set; }
            public string NoUser { get; internal set; }
        }

        /// <summary>
        /// Config is read once when the definition is built, and the data callback captures it, so
        /// later requests list the folder configured at that moment.
        /// </summary>
        public static async Task<GridDefinition> GetGridAllFilesModelAsync(bool header) {
            DataProvider.Config config = await DataProvider.ConfigDataProvider.GetConfigAsync();
            return new GridDefinition {
                SizeStyle = GridDefinition.SizeStyleEnum.SizeToFit,
                RecordType = typeof(AllEntry),
                InitialPageSize = 10,
                ShowHeader = header,
                AjaxUrl = Utility.UrlFor(typeof(Controller), nameof(Controller.RestoreFilesBrowse_GridData)),
                DirectDataAsync = async (int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) => {
                    // Each listed file then costs three more awaited file-system calls, for
                    // creation time, write time and size.
                    List<string> files = await FileSystem.FileSystemProvider.GetFilesAsync(config.SQLTempFolder);
                    // One module instance builds the delete action for every row.
                    EditRestoreModule editMod = new EditRestoreModule();
                    List<AllEntry> entries = new List<AllEntry>();
                    foreach (string file in files) {
                        // Only the bare name is kept, for display and as RestoreFile; for example
                        // "/data/temp/db.bak" becomes "db.bak".
                        entries.Add(new AllEntry(editMod, System.IO.Path.GetFileName(file), await FileSystem.FileSystemProvider.GetCreationTimeUtcAsync(file), await FileSystem.FileSystemProvider.GetLastWriteTimeUtcAsync(file), await FileSystem.FileSystemProvider.GetFileSizeAsync(file)));
                    }
                    // Filters, sorts and pages the complete in-memory list, so Total reflects
                    // every matching file rather than one page.
                    DataProviderGetRecords<AllEntry> recs = DataProviderImpl<AllEntry>.GetRecords(entries, skip, take, sorts, filters);
                    return new DataSourceResult {
                        Data = recs.Data.ToList<object>(),
                        Total = recs.Total
                    };
                }
            };
        }

        public async Task<string> RenderAsync(string model) {

            HtmlBuilder hb = new HtmlBuilder();

            // Three separate ids, for the hidden input, the grid and the name display, all handed
            // to the client script.
            string hiddenId = UniqueId();
            string allId = UniqueId();
            string nameId = UniqueId();

            string noFiles = __ResStr("noFiles", "(none)");

            bool header = PropData.GetAdditionalAttributeValue("Header", true);

            // The hidden value and the displayed name both start as the current model; the grid id
            // is then replaced with allId so it matches the id sent in setup.
            RestoreFileUI ui = new RestoreFileUI {
                RestoreFile = model,
                FileName = model,
                AllFiles = await GetGridAllFilesModelAsync(header),
            };
            ui.AllFiles.Id = allId;

            // The hidden input is bound to the component's own property, so it holds the value
            // that is submitted; the visible name is display only.
            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_restorefile t_edit' id='{DivId}'>
    {await HtmlHelper.ForEditComponentAsync(Container, PropertyName, model, "Hidden", new { id = hiddenId, __NoTemplate = true }, true)}");
            // The name display, the clear icon and the file grid are rendered inside a nested
            // scope for this component's field name.
            using (Manager.StartNestedComponent(FieldName)) {
                hb.Append($@"
    <div class='t_name'>
        {await HtmlHelper.ForDisplayAsync(ui, nameof(ui.FileName), new { id = nameId })}
        {ImageHTML.BuildKnownIcon("#RemoveLight", __ResStr("ttClear", "Clear the current selection"), null, null, "t_clear", null, null)}
    </div>
    {await HtmlHelper.ForLabelAsync(ui, nameof(ui.AllFiles))}
    {await HtmlHelper.ForDisplayAsync(ui, nameof(ui.AllFiles))}");
            }

            hb.Append($@"
</div>");

            RestoreFileSetup setup = new RestoreFileSetup {
                GridAllId = ui.AllFiles.Id,
                HiddenId = hiddenId,
                NameId = nameId,
                NoUser = noFiles,
            };

            Manager.ScriptManager.AddLast($"new Alnonix_DBBackupRestore.RestoreFileEditComponent('{DivId}', {Utility.JsonSerialize(setup)});");
            return hb.ToString();
        }

        public class RestoreFileUI {
            [UIHint("Hidden"), ReadOnly]
            public string RestoreFile { get; set; }
            [UIHint("Text80"), StringLength(200), ReadOnly]
            [AdditionalMetadata("Copy", true), AdditionalMetadata("ReadOnly", true)]
            public string FileName { get; set; }

            [UIHint("Grid"), ReadOnly]
            [Caption("All Files"), Description("Shows all files - Select a file to update the file to restore")]
            public GridDefinition AllFiles { get; set; }
        }

        /// <summary>
        /// One file row; RestoreFile is a hidden copy of FileName that stays with the row.
        /// </summary>
        public class AllEntry {

            [Caption("Delete"), Description("Click to delete the file"), UIHint("ModuleAction"), ReadOnly]
            [AdditionalMetadata(nameof(ModuleAction.RenderAs), ModuleAction.RenderModeEnum.IconsOnly)]
            public ModuleAction DeleteAction { get; set; }

            [Caption("Name"), Description("Displays the file name"), UIHint("String"), ReadOnly]
            public string FileName { get; set; }

            [Caption("Created"), Description("Displays the creation date of the file"), UIHint("DateTime"), ReadOnly]
            public DateTime Created { get; set; }

            [Caption("Modified"), Description("Displays the last modification date of the file"), UIHint("DateTime"), ReadOnly]
            public DateTime Modified { get; set; }

            [Caption("Size"), Description("Displays the file size"), UIHint("FileFolderSize"), ReadOnly]
            public long Size { get; set; }

            [UIHint("Hidden"), ReadOnly]
            public string RestoreFile { get; set; }

            /// <summary>
            /// The delete action is requested from the module for this exact bare file name.
            /// </summary>
            public AllEntry(EditRestoreModule editMod, string fileName, DateTime created, DateTime modified, long size) {
                FileName = fileName;
                Created = created;
                Modified = modified;
                Size = size;
                RestoreFile = fileName;
                DeleteAction = editMod.GetAction_RemoveRestoreFile(fileName);
            }
        }
    }
}
