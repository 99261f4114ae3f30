/*
 * Renders the FTP server edit control as a drop-down built from the shared selection list. The
 * "ShowSelect" property attribute, defaulting to true, decides whether a "(select)" row leads a
 * non-empty list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Modules.ComponentsHTML.Components;

namespace Alnonix.Modules.DBBackupRestore.Components {

    public class FTPServerIdEditComponent : FTPServerIdComponent, IYetaWFComponent<int> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return YetaWFComponentBase.ComponentType.Edit; }

        public async Task<string> RenderAsync(int model) {
            List<SelectionItem<int>> listEntries = await GetSelectionListIntAsync(showSelect: PropData.GetAdditionalAttributeValue("ShowSelect", true));
            return await DropDownListEditComponentBase<int>.RenderDropDownListAsync(this, model, listEntries, @"yt_alnonix_dbbackuprestore_ftpserverid");
        }
    }
}
