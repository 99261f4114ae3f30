/*
 * Renders a read-only grid of phone numbers together with their SMS opt-in status. RenderAsync
 * reads the grid options from additional attributes, gets the grid definition from GetGridModel
 * and supplies the rows directly. Each ServerEntry.PhoneEntry is copied into an Entry, and
 * UpdateEntriesAsync then fetches the opt-in status for all numbers in a single request and fills
 * each row's text and tooltip. The grid is wrapped in a display div, and no client script is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Components {

    public class ListOfPhoneNumbersDisplayComponent : ListOfPhoneNumbersComponentBase, IYetaWFComponent<SerializableList<ServerEntry.PhoneEntry>> {
        // Display single value as read-only

        public override ComponentType GetComponentType() { return ComponentType.Display; }

        // Display multiple values as grid (read-only)

        ///<summary>
        /// Returns a gridmodel for the phone grid used in all modes (display, display grid, edit).
        ///</summary>
        internal static GridDefinition GetGridModel(bool header, bool pager, bool useSkin) {
            // Paging is turned off and click highlighting is disabled, while skin formatting
            // follows the useSkin argument. The sort/filter delegate applies skip, take, sorts and
            // filters to supplied records through DataProviderImpl<Entry>.GetRecords.
            return new GridDefinition() {
                SizeStyle = GridDefinition.SizeStyleEnum.SizeToFit,
                HighlightOnClick = false,
                RecordType = typeof(Entry),
                ShowHeader = header,
                ShowPager = false, InitialPageSize = 0, // don't use pagers
                UseSkinFormatting = useSkin,
                AjaxUrl = Utility.UrlFor(typeof(ListOfPhoneNumbersController), nameof(ListOfPhoneNumbersController.ListOfPhoneNumbersDisplay_SortFilter)),
                SortFilterStaticData = (List<object> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) => {
                    // The typed records are boxed back to object because DataSourceResult carries
                    // untyped rows.
                    DataProviderGetRecords<Entry> records = DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                    return new DataSourceResult {
                        Data = (from d in records.Data select (object)d).ToList(),
                        Total = records.Total
                    };
                }
            };
        }

        public async Task<string> RenderAsync(SerializableList<ServerEntry.PhoneEntry> model) {

            HtmlBuilder hb = new HtmlBuilder();

            bool header = PropData.GetAdditionalAttributeValue<bool>("Header", true);
            bool pager = PropData.GetAdditionalAttributeValue<bool>("Pager", true);
            // Each of these three attributes defaults to true when the property does not set it.
            bool useSkin = PropData.GetAdditionalAttributeValue<bool>("UseSkinFormatting", true);
            GridModel grid = new GridModel() {
                GridDef = GetGridModel(header, pager, useSkin),
            };
            // Provide direct data for Grid humanizer
            grid.GridDef.DirectDataAsync = async (skip, take, sorts, filters) => {
                // Every model entry becomes a row, whatever the skip, take, sorts or filters are.
                // For example, two numbers give a Total of 2.
                List<Entry> list = (from ServerEntry.PhoneEntry phone in model select new Entry(phone)).ToList();
                // This is awaited so that each row carries its opt-in text and tooltip before the
                // data is returned.
                await UpdateEntriesAsync(list);
                return new DataSourceResult {
                    Data = (from d in list select (object)d).ToList(),
                    Total = list.Count
                };
            };

            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_listofphonenumbers t_display'>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, grid, nameof(grid.GridDef), grid.GridDef, "Grid", HtmlAttributes)}
</div>");

            return hb.ToString();
        }

        /// <summary>
        /// Looks up every number in one GetOptInStatusSMSAsync call. When a response arrives, each
        /// entry takes its text and tooltip from the matching server entry, or from a placeholder
        /// with Status "New" if none matches. A null response gives every row "(n/a)" text and a
        /// tooltip instead. The method returns true on both paths.
        /// </summary>
        private async Task<bool> UpdateEntriesAsync(List<Entry> list) {
            CommDataProvider commDP = new CommDataProvider();
            CommDataProvider.OptInSMSResponse resp = await commDP.GetOptInStatusSMSAsync((from l in list select l.PhoneNumber).ToList());
            if (resp != null) {
                foreach (Entry entry in list) {
                    // Both numbers are lowercased before comparing, and the first match wins.
                    CommDataProvider.OptInSMSResponse.Entry serverEmail = (from o in resp.Data.PhoneNumbers where o.PhoneNumber.ToLower() == entry.PhoneNumber.ToLower() select o).FirstOrDefault();
                    // A number the server does not return gets a placeholder, so reading OptInText
                    // never hits null.
                    if (serverEmail == null) {
                        serverEmail = new CommDataProvider.OptInSMSResponse.Entry {
                            PhoneNumber = entry.PhoneNumber,
                            Status = "New",
                        };
                    }
                    entry.OptInStatus.Text = serverEmail.OptInText;
                    entry.OptInStatus.Tooltip = serverEmail.OptInDescription;
                }
            } else {
                // Without a response, every row shows the fixed "(n/a)" text instead of a status.
                foreach (Entry entry in list) {
                    entry.OptInStatus.Text = __ResStr("n/a", "(n/a)");
                    entry.OptInStatus.Tooltip = __ResStr("n/aTT", "The opt-in status cannot be retrieved (possibly due to connection problems)");
                }
            }
            return true;
        }

        /// <summary>
        /// One read-only grid row.
        /// </summary>
        public class Entry {

            [Caption("Phone Number"), Description("Shows all defined phone numbers")]
            [UIHint("String"), ReadOnly]
            public string DisplayNumber { get; set; }
            /// <summary>
            /// Has no caption or hint. This value is the one sent to the opt-in lookup and compared
            /// against the server's numbers, while DisplayNumber is the value shown.
            /// </summary>
            public string PhoneNumber { get; set; }

            [Caption("SMS Units"), Description("Shows the number of SMS Units consumed for each text message to that phone number")]
            [UIHint("IntValue2"), ReadOnly]
            [HelpLink("/About/SMS Units")]
            public int SMSUnits { get; set; }

            [Caption("Opt-In"), Description("Shows the current opt-in status")]
            [UIHint("StringTT"), ReadOnly]
            public StringTT OptInStatus { get; set; }

            /// <summary>
            /// OptInStatus is created first, so UpdateEntriesAsync can set its Text and Tooltip.
            /// The remaining values come from ObjectSupport.CopyData out of the phone entry.
            /// </summary>
            public Entry(ServerEntry.PhoneEntry phone) {
                OptInStatus = new StringTT();
                ObjectSupport.CopyData(phone, this);
            }
        }
    }
}
