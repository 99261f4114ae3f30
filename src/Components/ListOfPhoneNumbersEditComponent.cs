/*
 * Renders an editable grid of phone numbers from a serialized list of phone entries, followed by
 * an input and an Add button for a new number, and starts a client-side script object that
 * receives the grid id and the add URL. Each phone entry becomes an Entry row, and
 * UpdateEntriesAsync fills in each row's opt-in status from CommDataProvider, adding a resend
 * action for numbers still awaiting opt-in. GetGridModel supplies the grid definition both to
 * RenderAsync and to GridRecordAsync, so single records built later use the same columns as the
 * rendered grid.
 */
namespace Alnonix.Modules.DBBackupRestore.Components {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using YetaWF.Core.Components;
    using YetaWF.Core.DataProvider;
    using YetaWF.Core.IO;
    using YetaWF.Core.Localize;
    using YetaWF.Core.Models;
    using YetaWF.Core.Models.Attributes;
    using YetaWF.Core.Modules;
    using YetaWF.Core.Packages;
    using YetaWF.Core.Serializers;
    using YetaWF.Core.Skins;
    using YetaWF.Core.Support;
    using YetaWF.Core.Views.Shared;
    using Controller = Alnonix.Modules.DBBackupRestore.Controllers.ListOfPhoneNumbersController;

    public class ListOfPhoneNumbersEditComponent : ListOfPhoneNumbersComponentBase, IYetaWFComponent<SerializableList<DataProvider.ServerEntry.PhoneEntry>> {

        public override ComponentType GetComponentType() { return ComponentType.Edit; }

        /// <summary>
        /// The header flag comes from the "Header" attribute in RenderAsync and is always false
        /// when called from GridRecordAsync.
        /// </summary>
        internal static GridDefinition GetGridModel(bool header) {
            return new GridDefinition {
                SizeStyle = GridDefinition.SizeStyleEnum.SizeToFit,
                RecordType = typeof(Entry),
                ShowHeader = header,
                ShowPager = false,
                InitialPageSize = 0,
                AjaxUrl = Utility.UrlFor(typeof(Controller), nameof(Controller.ListOfPhoneNumbersEdit_SortFilter)),
                SortFilterStaticData = (List<object> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) => {
                    // Sorting, filtering and paging are applied in memory to the row data passed
                    // in with the sort/filter request, not to the original model.
                    DataProviderGetRecords<Entry> recs = DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                    // The delete and confirmation messages fill their {0} placeholder from the
                    // DisplayNumber column named in DeletedColumnDisplay.
                    return new DataSourceResult {
                        Data = recs.Data.ToList<object>(),
                        Total = recs.Total
                    };
                },
                DeletedMessage = __ResStr("removeMsg", "Phone number {0} has been removed"),
                DeleteConfirmationMessage = __ResStr("confimMsg", "Are you sure you want to remove phone number {0}?"),
                DeletedColumnDisplay = nameof(Entry.DisplayNumber),
            };
        }

        public async Task<string> RenderAsync(SerializableList<DataProvider.ServerEntry.PhoneEntry> model) {
            HtmlBuilder hb = new HtmlBuilder();

            // Defaults to showing the header when the property has no "Header" attribute.
            bool header = PropData.GetAdditionalAttributeValue("Header", true);

            GridModel gridModel = new GridModel {
                GridDef = GetGridModel(header)
            };
            // Ignores skip, take, sorts and filters and returns every entry, so Total always
            // equals the number of phone entries in the model.
            gridModel.GridDef.DirectDataAsync = async (int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) => {
                // Each PhoneEntry maps to one Entry carrying its number, SMS units and display
                // number; opt-in status starts empty and Resend starts null.
                List<Entry> list = (from phone in model.Cast<DataProvider.ServerEntry.PhoneEntry>()
                                    select new Entry(phone.PhoneNumber, phone.SMSUnits, phone.DisplayNumber)).ToList();
                // Mutates the entries in place; its result is ignored. The opt-in lookup runs
                // again whenever the grid requests this data.
                await UpdateEntriesAsync(list);
                return new DataSourceResult {
                    Data = list.ToList<object>(),
                    Total = list.Count
                };
            };

            // The outer div uses DivId so the client script can locate this component; the grid is
            // rendered against the component's own container and property.
            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_listofphonenumbers t_edit' id='{DivId}'>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, gridModel, nameof(GridModel.GridDef), gridModel.GridDef, nameof(GridModel.Grid), HtmlAttributes)}");

            // The new-number input is rendered inside a nested-component scope for FieldName, so
            // it is handled under this component rather than as a separate top-level field.
            using (Manager.StartNestedComponent(FieldName)) {

                // New entry
                NewModel newModel = new NewModel();
                // The Add button is emitted disabled in the markup.
                hb.Append($@"
    <div class='t_newvalue'>
        {await HtmlHelper.ForLabelAsync(newModel, nameof(newModel.NewPhoneNumber))}
        {await HtmlHelper.ForEditAsync(newModel, nameof(newModel.NewPhoneNumber))}
        <input name='btnAdd' type='button' value='Add' disabled='disabled' />
    </div>");

            }

            // Gives the client script the URL that adds a number and the grid id, which
            // GridDefinition generated when GetGridModel created it.
            ListOfPhoneNumbersSetup setup = new ListOfPhoneNumbersSetup {
                AddUrl = Utility.UrlFor(typeof(Controller), nameof(Controller.AddPhoneNumber)),
                GridId = gridModel.GridDef.Id,
            };

            hb.Append($@"
</div>");

            // Queued last so the constructor runs after the markup above is on the page; the setup
            // object is passed as JSON.
            Manager.ScriptManager.AddLast($"new Alnonix_DBBackupRestore.ListOfPhoneNumbersEditComponent('{DivId}', {Utility.JsonSerialize(setup)});");
            return hb.ToString();
        }

        /// <summary>
        /// Shape of the JSON object handed to the client script.
        /// </summary>
        public class ListOfPhoneNumbersSetup {
            public string GridId { get; set; }
            public string AddUrl { get; set; }
        }

        /// <summary>
        /// Backs the add input only; the entered value is limited to 20 characters.
        /// </summary>
        public class NewModel {
            [StringLength(20), UIHint("Text20"), Caption("Add Phone Number"), Description("Please enter a new phone number and click Add")]
            public string NewPhoneNumber { get; set; }
        }

        /// <summary>
        /// One grid row; PhoneNumber and DisplayNumber are hidden columns so each row keeps both
        /// values, while DisplayPhoneNumber is the visible copy of DisplayNumber.
        /// </summary>
        public class Entry {

            [Caption("Delete"), Description("Click to remove this phone number from the list"), UIHint("GridDeleteEntry"), ReadOnly]
            public int Delete { get; set; }

            [Caption("Phone Number"), Description("Shows all defined phone numbers"), UIHint("String"), ReadOnly]
            public string DisplayPhoneNumber { get { return DisplayNumber; } }

            [Caption("Opt-In"), Description("Shows the current opt-in status"), UIHint("StringTT"), ReadOnly]
            public StringTT OptInStatus { get; set; }

            /// <summary>
            /// Stays null unless the opt-in status is "AwaitOptIn", so only those rows show a
            /// resend icon.
            /// </summary>
            [Caption("Resend Opt-In"), Description("Used to resend the opt-in message if the phone number has not yet replied to opt in"), UIHint("ModuleAction"), ReadOnly]
            [AdditionalMetadata(nameof(ModuleAction.RenderAs), ModuleAction.RenderModeEnum.IconsOnly)]
            public ModuleAction Resend { get; set; }

            [Caption("SMS Units"), Description("Shows the number of SMS Units consumed for each text message to that phone number"), UIHint("IntValue2"), ReadOnly]
            [HelpLink(@"/About/SMS Units")]
            public int SMSUnits { get; set; }

            [UIHint("Hidden"), ReadOnly]
            public string PhoneNumber { get; set; }
            [ReadOnly, UIHint("Hidden")]
            public string DisplayNumber { get; set; }

            /// <summary>
            /// OptInStatus is created here so UpdateEntriesAsync can set its Text and Tooltip
            /// without a null check.
            /// </summary>
            public Entry(string phoneNumber, int smsUnits, string displayNumber) {
                OptInStatus = new StringTT();
                DisplayNumber = displayNumber;
                PhoneNumber = phoneNumber;
                SMSUnits = smsUnits;
            }
        }
        /// <summary>
        /// Wraps one entry in a list so single-row updates use the same lookup as the full grid.
        /// </summary>
        public static Task<bool> UpdateEntryAsync(Entry entry) {
            return UpdateEntriesAsync(new List<Entry> { entry });
        }

        /// <summary>
        /// Fetches opt-in status for all numbers in a single call, then updates each entry in
        /// place; it always returns true, whether or not the lookup worked.
        /// </summary>
        private static async Task<bool> UpdateEntriesAsync(List<Entry> list) {

            // Get Opt-In Status
            DataProvider.CommDataProvider prov = new DataProvider.CommDataProvider();
            DataProvider.CommDataProvider.OptInSMSResponse? result = null;
            // Any exception leaves result null, which sends every entry to the "(n/a)" branch
            // instead of failing the render.
            try {
                // get opt-in status of phone numbers
                result = await prov.GetOptInStatusSMSAsync((from l in list select l.PhoneNumber).ToList(), false);
            } catch (Exception) { }
            if (result != null) {
                // update entries
                // Opt-In status
                foreach (Entry entry in list) {
                    // Matching ignores case by lowering both sides, and the first match wins; for
                    // example "ABC1" in the list matches "abc1" in the response.
                    DataProvider.CommDataProvider.OptInSMSResponse.Entry? em = (from o in result.Data.PhoneNumbers where o.PhoneNumber.ToLower() == entry.PhoneNumber.ToLower() select o).FirstOrDefault();
                    // A number missing from the response is treated as status "New", and its text
                    // and tooltip are read from this synthesized entry like any other.
                    if (em == null)
                        em = new DataProvider.CommDataProvider.OptInSMSResponse.Entry {
                            PhoneNumber = entry.PhoneNumber,
                            DisplayNumber = entry.DisplayNumber,
                            Status = "New",
                        };
                    entry.OptInStatus.Text = em.OptInText;
                    entry.OptInStatus.Tooltip = em.OptInDescription;
                    SkinImages skinImages = new SkinImages();
                    // The resend action posts the raw PhoneNumber as its query argument, while its
                    // tooltip and legend show the response's DisplayNumber.
                    if (em.Status == "AwaitOptIn") {
                        string phoneNumber = em.DisplayNumber;
                        entry.Resend = new ModuleAction {
                            Url = Utility.UrlFor(typeof(Controller), nameof(Controller.ResendOptinMessageAsync)),
                            QueryArgs = new { phoneNumber = entry.PhoneNumber },
                            Image = await skinImages.FindIcon_PackageAsync("SMS.png", Controllers.AreaRegistration.CurrentPackage),
                            LinkText = __ResStr("resendLink", "Resend Opt-In Text Message"),
                            MenuText = __ResStr("resendText", "Resend Opt-In Text Message"),
                            Tooltip = __ResStr("resendTooltip", "Resend the initial welcome and opt-in message to phone number {0}", phoneNumber),
                            Legend = __ResStr("resendLegend", "Resend the initial welcome and opt-in message to phone number {0}", phoneNumber),
                            Style = ModuleAction.ActionStyleEnum.Post,
                            Category = ModuleAction.ActionCategoryEnum.Unknown,
                            Mode = ModuleAction.ActionModeEnum.Any,
                            Location = ModuleAction.ActionLocationEnum.OnlyInGrid,
                        };
                    }
                }
            } else {
                // Reached when the lookup threw or returned null; every row gets the same
                // unavailable text and no resend action.
                foreach (Entry entry in list) {
                    entry.OptInStatus.Text = __ResStr("n/a", "(n/a)");
                    entry.OptInStatus.Tooltip = __ResStr("n/aTT", "The opt-in status cannot be retrieved (possibly due to connection problems)");
                }
            }
            return true;
        }

        /// <summary>
        /// Builds grid data for one record with the header-less definition; no work is awaited, so
        /// the result is returned as an already completed task.
        /// </summary>
        public static Task<GridRecordData> GridRecordAsync(string fieldPrefix, Object model) {
            return Task.FromResult(new GridRecordData { GridDef = GetGridModel(false), Data = model, FieldPrefix = fieldPrefix });
        }
    }
}
