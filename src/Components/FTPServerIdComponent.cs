/*
 * Supplies the FTP server picker and its display form. A shared base builds a selection list of
 * every stored FTP server, using Id as the value and Host as the label and sort key. The display
 * component looks up a single Id and shows that server's host. Placeholder rows carry the value 0:
 * "(none)" when no servers exist, "(select)" otherwise. Each lookup opens and disposes its own
 * FTPServerEntryDataProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;

namespace Alnonix.Modules.DBBackupRestore.Components {

    public abstract class FTPServerIdComponent : YetaWFComponent, ISelectionListInt {

        public const string TemplateName = "FTPServerId";

        protected static string __ResStr(string name, string defaultValue, params object[] parms) { return ResourceAccess.GetResourceString(typeof(FTPServerIdComponent), name, defaultValue, parms); }

        public override Package GetPackage() { return Controllers.AreaRegistration.CurrentPackage; }
        public override string GetTemplateName() { return TemplateName; }

        /// <summary>
        /// Example: servers b.net (Id 5) and a.net (Id 3) with showSelect true give "(select)"/0,
        /// a.net/3, b.net/5.
        /// </summary>
        public async Task<List<SelectionItem<int>>> GetSelectionListIntAsync(bool showSelect) {
            using (DataProvider.FTPServerEntryDataProvider ftpServerDP = new DataProvider.FTPServerEntryDataProvider()) {

                // Page and count of 0 load every FTP server entry. Rows are sorted by the host
                // that is displayed.
                List<SelectionItem<int>> items = (from DataProvider.FTPServerEntry entry in (await ftpServerDP.GetItemsAsync(0, 0, null, null)).Data
                                                  orderby entry.Host ascending
                                                  select new SelectionItem<int>() {
                                                      Text = entry.Host,
                                                      Tooltip = null,
                                                      Value = entry.Id
                                                  }).ToList();
                // With no servers, the "(none)" row is added whatever showSelect says, so the list
                // is never empty and its tooltip points to where servers are defined.
                if (items.Count == 0) {
                    items.Insert(0, new SelectionItem<int>() {
                        Text = __ResStr("none", "(none)"),
                        Value = 0,
                        Tooltip = __ResStr("noneTT", "Define FTP servers first using the FTP Servers tab"),
                    });
                } else if (showSelect) {
                    // The "(select)" row goes to index 0, ahead of the host-sorted entries.
                    items.Insert(0, new SelectionItem<int>() {
                        Text = __ResStr("select", "(select)"),
                        Value = 0,
                    });
                }
                return items;
            }
        }
    }

    public class FTPServerIdDisplayComponent : FTPServerIdComponent, IYetaWFComponent<int> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return YetaWFComponentBase.ComponentType.Display; }

        /// <summary>
        /// Renders a span holding the host of the server whose Id is the model.
        /// </summary>
        public async Task<string> RenderAsync(int model) {

            YTagBuilder tag = new YTagBuilder("span");
            FieldSetup(tag, FieldType.Display);

            using (DataProvider.FTPServerEntryDataProvider ftpServerDP = new DataProvider.FTPServerEntryDataProvider()) {
                // An Id with no stored entry shows "(none)" instead of a host.
                DataProvider.FTPServerEntry entry = await ftpServerDP.GetItemAsync(model);
                if (entry == null)
                    tag.SetInnerText(__ResStr("none", "(none)"));
                else
                    tag.SetInnerText(entry.Host);
            }
            return tag.ToString(YTagRenderMode.Normal);
        }
    }
}
