/*
 * Shows the restore file name as HTML-encoded text, or renders an empty string when the model is
 * null.
 */
namespace Alnonix.Modules.DBBackupRestore.Components {
    using System.Threading.Tasks;
    using YetaWF.Core.Components;
    using YetaWF.Core.Models;
    using YetaWF.Core.Models.Attributes;
    using YetaWF.Core.Support;

    public class RestoreFileDisplayComponent : RestoreFileComponentBase, IYetaWFComponent<string> {

        public override ComponentType GetComponentType() { return ComponentType.Display; }

        public Task<string> RenderAsync(string model) {
            HtmlBuilder hb = new HtmlBuilder();
            // Encoding makes a file name containing markup characters appear literally instead of
            // being parsed as HTML.
            if (model != null)
                hb.Append(YetaWFComponentBase.HE(model));
            return Task.FromResult(hb.ToString());
        }
    }
}
