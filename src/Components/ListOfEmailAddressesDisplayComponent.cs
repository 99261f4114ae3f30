/*
 * Renders a read-only grid of email addresses, showing each address's opt-in status. Rows are
 * rebuilt from the bound list each time the grid requests data. UpdateEntriesAsync then fetches
 * the statuses for all addresses in one CommDataProvider call and writes them into each row's
 * StringTT text and tooltip. When that call throws or returns nothing, every row shows "(n/a)"
 * instead, so the grid still renders.
 */
using Alnonix.Modules.DBBackupRestore.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;
using static Alnonix.Modules.DBBackupRestore.DataProvider.CommDataProvider;

namespace Alnonix.Modules.DBBackupRestore.Components {
    public class ListOfEmailAddressesDisplayComponent : ListOfEmailAddressesComponentBase, IYetaWFComponent<SerializableList<DataProvider.ServerEntry.EmailEntry>> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return YetaWFComponentBase.ComponentType.Display; }

        /// <summary>
        /// Sized to fit, with no pager and a zero initial page size. SortFilterStaticData pages,
        /// sorts and filters in-memory rows through DataProviderImpl&lt;Entry&gt;.GetRecords for
        /// the sort/filter action named in AjaxUrl.
        /// </summary>
        internal static GridDefinition GetGridModel(bool header) => new GridDefinition {
            SizeStyle = GridDefinition.SizeStyleEnum.SizeToFit,
            RecordType = typeof(Entry),
            ShowHeader = header,
            ShowPager = false,
            InitialPageSize = 0,
            AjaxUrl = Utility.UrlFor(typeof(ListOfEmailAddressesController), nameof(ListOfEmailAddressesController.ListOfEmailAddressesDisplay_SortFilter)),
            SortFilterStaticData = (List<object> data, int skip, int take, List<YetaWF.Core.DataProvider.DataProviderSortInfo> sorts, List<YetaWF.Core.DataProvider.DataProviderFilterInfo> filters) => {
                DataProviderGetRecords<Entry> recs = DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                return new DataSourceResult {
                    Data = recs.Data.ToList<object>(),
                    Total = recs.Total,
                };
            }
        };

        public async Task<string> RenderAsync(SerializableList<DataProvider.ServerEntry.EmailEntry> model) {

            HtmlBuilder hb = new HtmlBuilder();

            // get additional model values
            bool modelHeader = PropData.GetAdditionalAttributeValue("Header", true);

            GridModel gridModel = new GridModel {
                GridDef = GetGridModel(modelHeader)
            };

            // Replace the static data with a handler
            gridModel.GridDef.DirectDataAsync = async (int skip, int take, List<YetaWF.Core.DataProvider.DataProviderSortInfo> sorts, List<YetaWF.Core.DataProvider.DataProviderFilterInfo> filters) => {

                // The handler captures the model, so each grid request rebuilds the rows from the
                // same list and queries the opt-in status again.
                List<Entry> list = (from DataProvider.ServerEntry.EmailEntry email in model
                                    select new Entry(email)).ToList();

                await UpdateEntriesAsync(list);

                // build list to be returned
                return new DataSourceResult {
                    Data = list.ToList<object>(),
                    Total = list.Count
                };
            };

            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_listofemailaddresses t_display'>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, gridModel, nameof(GridModel.GridDef), gridModel.GridDef, template: "Grid", htmlAttributes: HtmlAttributes)}
</div>");

            return hb.ToString();
        }

        public class Entry {

            [Caption("Email Address"), Description("Shows all defined email addresses")]
            [UIHint("Email")]
            [ReadOnly]
            public string EmailAddress { get; set; }

            [Caption("Opt-In"), Description("Shows the current opt-in status")]
            [UIHint("StringTT")]
            [ReadOnly]
            public StringTT OptInStatus { get; set; }

            /// <summary>
            /// OptInStatus is created first so UpdateEntriesAsync can set its Text and Tooltip
            /// directly. EmailAddress is assigned by hand from Email before ObjectSupport.CopyData
            /// copies data from the email entry.
            /// </summary>
            public Entry(DataProvider.ServerEntry.EmailEntry email) {
                OptInStatus = new StringTT();
                EmailAddress = email.Email;
                ObjectSupport.CopyData(email, this);
            }
        }

        private async Task<bool> UpdateEntriesAsync(List<Entry> list) {
            DataProvider.CommDataProvider dataProv = new DataProvider.CommDataProvider();
            OptInEmailsResponse optInEmails = null;
            try {
                // FailOnError is false and exceptions are swallowed, so a failed lookup leaves
                // optInEmails null and takes the "(n/a)" branch.
                optInEmails = await dataProv.GetOptInStatusEmailsAsync((from l in list select l.EmailAddress).ToList(), FailOnError: false);
            } catch (Exception) {
                // ignore any exceptions
            }

            if (optInEmails != null) {
                foreach (Entry entry in list) {
                    OptInEmailsResponse.Entry optInEmail = (from e in optInEmails.Data.EmailAddresses where e.EmailAddress.ToLower() == entry.EmailAddress.ToLower() select e).FirstOrDefault();
                    // An address missing from the response gets a fresh entry with Status "New".
                    // Its text and tooltip then come from that entry's OptInText and
                    // OptInDescription.
                    if (optInEmail == null) {
                        optInEmail = new OptInEmailsResponse.Entry {
                            EmailAddress = entry.EmailAddress,
                            Status = "New",
                        };
                    }
                    entry.OptInStatus.Text = optInEmail.OptInText;
                    entry.OptInStatus.Tooltip = optInEmail.OptInDescription;
                }
            } else {
                // Every row gets the same "(n/a)" text and tooltip, since no status could be
                // matched.
                foreach (Entry entry in list) {
                    entry.OptInStatus.Text = __ResStr("n/a", "(n/a)");
                    entry.OptInStatus.Tooltip = __ResStr("n/aTT", "The opt-in status cannot be retrieved (possibly due to connection problems)");
                }
            }
            return true;
        }
    }
}
