/*
 * Renders an editable grid of email addresses, each shown with its opt-in status, followed by a
 * text field and an Add button that client script drives. RenderAsync takes its grid definition
 * from GetGridModel and supplies the rows directly. To build them, it turns each model entry into
 * an Entry and has UpdateEntriesAsync fill in the opt-in details from a single lookup. It then
 * appends the new-address field and queues a script call that receives the grid id and the add
 * URL. GridRecordAsync and UpdateEntryAsync reuse the same grid definition and lookup for single
 * records.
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
using YetaWF.Core.Skins;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Components {

    /// <summary>
    /// Edit component for a SerializableList of ServerEntry.EmailEntry. Its output is an HTML
    /// string plus one startup script registered with the ScriptManager.
    /// </summary>
    public class ListOfEmailAddressesEditComponent : ListOfEmailAddressesComponentBase, IYetaWFComponent<SerializableList<ServerEntry.EmailEntry>> {
        // Editing in Grid mode

        public override ComponentType GetComponentType() { return ComponentType.Edit; }

        // Grid component

        ///<summary>
        /// Returns a gridmodel for the email grid used in all modes (display, display grid, edit).
        ///</summary>
        internal static GridDefinition GetGridModel(bool header) {
            // Paging is turned off, with a page size of 0. The SortFilterStaticData delegate
            // applies the requested skip, take, sorts and filters to a supplied record list
            // through DataProviderImpl<Entry>.GetRecords. The delete messages fill {0} from the
            // Email column.
            return new GridDefinition() {
                SizeStyle = GridDefinition.SizeStyleEnum.SizeToFit,
                RecordType = typeof(Entry),
                ShowHeader = header,
                ShowPager = false, InitialPageSize = 0, // don't support pagers
                AjaxUrl = Utility.UrlFor(typeof(ListOfEmailAddressesController), nameof(ListOfEmailAddressesController.ListOfEmailAddressesEdit_SortFilter)),
                SortFilterStaticData = (List<object> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) => {
                    // The typed records are boxed back to object because DataSourceResult carries
                    // untyped rows.
                    DataProviderGetRecords<Entry> records = DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                    return new DataSourceResult {
                        Data = (from d in records.Data select (object)d).ToList(),
                        Total = records.Total
                    };
                },
                DeletedMessage = __ResStr("removeMsg", "Email address {0} has been removed"),
                DeleteConfirmationMessage = __ResStr("confimMsg", "Are you sure you want to remove email address {0}?"),
                DeletedColumnDisplay = nameof(Entry.Email),
            };
        }

        /// <summary>
        /// The "Header" additional attribute defaults to true when the property does not set it.
        /// </summary>
        public async Task<string> RenderAsync(SerializableList<ServerEntry.EmailEntry> model) {
            HtmlBuilder hb = new HtmlBuilder();

            bool header = PropData.GetAdditionalAttributeValue<bool>("Header", true);

            // render the rows of the table
            GridModel grid = new GridModel() {
                GridDef = GetGridModel(header),
            };
            // Provide direct data for Grid humanizer
            grid.GridDef.DirectDataAsync = async (skip, take, sorts, filters) => {
                // Skip, take, sorts and filters are ignored here, so every address becomes a row.
                // For example, three addresses give three rows and a Total of 3.
                List<Entry> list = (from ServerEntry.EmailEntry email in model select new Entry(email.Email)).ToList();
                // This is awaited before returning so that each row already has its opt-in text
                // and, where applicable, its Resend action.
                await UpdateEntriesAsync(list);
                return new DataSourceResult {
                    Data = (from d in list select (object)d).ToList(),
                    Total = list.Count
                };
            };

            // The outer div carries DivId, which the queued script receives as its first argument.
            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_listofemailaddresses t_edit' id='{DivId}'>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, grid, nameof(GridModel.GridDef), grid.GridDef, "Grid", HtmlAttributes)}");

            // add new
            using (Manager.StartNestedComponent(FieldName)) {
                // A blank NewModel exists only to render the label and edit field for NewEmail.
                NewModel data = new NewModel {
                };
                // The Add button is emitted disabled in the markup.
                hb.Append($@"
    <div class='t_newvalue'>
        {await HtmlHelper.ForLabelAsync(data, nameof(NewModel.NewEmail))}
        {await HtmlHelper.ForEditAsync(data, nameof(NewModel.NewEmail))}
        <input name='btnAdd' type='button' value='Add' disabled='disabled' />
    </div>");
            }

            // AddUrl targets the AddEmailAddressHTML action, and GridId links the script to the
            // grid rendered above.
            ListOfEmailAddressesSetup setup = new ListOfEmailAddressesSetup {
                AddUrl = Utility.UrlFor(typeof(ListOfEmailAddressesController), nameof(ListOfEmailAddressesController.AddEmailAddressHTML)),
                GridId = grid.GridDef.Id,
            };

            hb.Append($@"
</div>");
            // AddLast queues the constructor call, and the setup object is passed to it as JSON.
            Manager.ScriptManager.AddLast($@"new Alnonix_DBBackupRestore.ListOfEmailAddressesEditComponent('{DivId}', {Utility.JsonSerialize(setup)});");

            return hb.ToString();
        }

        /// <summary>
        /// Serialized to JSON as the second constructor argument, so its property names are what
        /// the script reads.
        /// </summary>
        public class ListOfEmailAddressesSetup {
            public string GridId { get; set; }
            public string AddUrl { get; set; }
        }

        /// <summary>
        /// The input is trimmed and limited to 80 characters.
        /// </summary>
        public class NewModel {
            [Caption("Add Email Address"), Description("Please enter a new email address and click Add")]
            [UIHint("Text80"), StringLength(80), Trim]
            public string NewEmail { get; set; }
        }

        /// <summary>
        /// Wraps one entry in a list so that single entries go through the same lookup as a full
        /// grid.
        /// </summary>
        public static Task<bool> UpdateEntryAsync(Entry entry) {
            return UpdateEntriesAsync(new List<Entry> { entry});
        }

        /// <summary>
        /// Sends all addresses in one GetOptInStatusEmailsAsync request. When a response arrives,
        /// each entry is matched to a server entry, or to a placeholder with Status "New" if none
        /// matches, and its text, tooltip and Resend action are taken from that. A null response
        /// marks every row "(n/a)" instead. The method returns true on both paths.
        /// </summary>
        private static async Task<bool> UpdateEntriesAsync(List<Entry> list) {
            CommDataProvider commDP = new CommDataProvider();
            CommDataProvider.OptInEmailsResponse resp = await commDP.GetOptInStatusEmailsAsync((from l in list select l.Email).ToList());
            if (resp != null) {
                foreach (Entry entry in list) {
                    // Both sides are lowercased, so addresses that differ only in case still
                    // match. If several server entries match, FirstOrDefault picks the first.
                    CommDataProvider.OptInEmailsResponse.Entry serverEmail = (from optInEmail in resp.Data.EmailAddresses where optInEmail.EmailAddress.ToLower() == entry.Email.ToLower() select optInEmail).FirstOrDefault();
                    if (serverEmail == null) {
                        // An address the server does not know gets a placeholder, so the lines
                        // below never dereference null.
                        serverEmail = new CommDataProvider.OptInEmailsResponse.Entry {
                            EmailAddress = entry.Email,
                            Status = "New",
                        };
                    }
                    // The text and tooltip are read from OptInText and OptInDescription of the
                    // matched entry or the placeholder.
                    entry.OptInStatus.Text = serverEmail.OptInText;
                    entry.OptInStatus.Tooltip = serverEmail.OptInDescription;
                    
                    // A SkinImages instance is created per entry and is used only for the icon
                    // lookup.
                    SkinImages skinImages = new SkinImages();
                    // Only the status "AwaitOptIn" produces a Resend action, which posts the
                    // address to ResendOptinMessage. For any other status Resend stays null, and
                    // that cell shows no action.
                    if (serverEmail.Status == "AwaitOptIn") { 
                        entry.Resend = new ModuleAction() {
                            Url = Utility.UrlFor(typeof(ListOfEmailAddressesController), nameof(ListOfEmailAddressesController.ResendOptinMessage)),
                            QueryArgs = new { EmailAddress = entry.Email },
                            Image = await skinImages.FindIcon_PackageAsync(@"Email.png", AreaRegistration.CurrentPackage),
                            LinkText = __ResStr("resendLink", "Resend Opt-In Email"),
                            MenuText = __ResStr("resendText", "Resend Opt-In Email"),
                            Tooltip = __ResStr("resendTooltip", "Resend the initial welcome and opt-in message to email address {0}", entry.Email),
                            Legend = __ResStr("resendLegend", "Resend the initial welcome and opt-in message to email address {0}", entry.Email),
                            Style = ModuleAction.ActionStyleEnum.Post,
                            Category = ModuleAction.ActionCategoryEnum.Modify,
                            Mode = ModuleAction.ActionModeEnum.Any,
                            Location = ModuleAction.ActionLocationEnum.ListLinks,
                        };
                    }
                }
            } else {
                // Without a response, each row gets a fixed "(n/a)" text and an explanatory
                // tooltip instead of a status.
                foreach (Entry entry in list) {
                    entry.OptInStatus.Text = __ResStr("n/a", "(n/a)");
                    entry.OptInStatus.Tooltip = __ResStr("n/aTT", "The opt-in status cannot be retrieved (possibly due to connection problems)");
                }
            }
            return true;
        }

        /// <summary>
        /// One grid row. All its columns are read-only, and Delete uses the GridDeleteEntry hint to
        /// offer removal.
        /// </summary>
        public class Entry {

            [Caption("Delete"), Description("Click to remove this email address from the list")]
            [UIHint("GridDeleteEntry"), ReadOnly]
            public int Delete { get; set; }

            [Caption("Email Address"), Description("Shows all defined email addresses")]
            [UIHint("Email"), ReadOnly]
            public string EmailDisplay { get; set; }

            [Caption("Opt-In"), Description("Shows the current opt-in status")]
            [UIHint("StringTT"), ReadOnly]
            public StringTT OptInStatus { get; set; }

            [Caption("Resend Opt-In"), Description("Used to resend the opt-in message if the email address has not yet replied to opt in")]
            [UIHint("ModuleAction"), AdditionalMetadata("RenderAs", ModuleAction.RenderModeEnum.LinkAndIcon), ReadOnly]
            public ModuleAction Resend { get; set; }


            /// <summary>
            /// A hidden column holding the address. GetGridModel names this property in
            /// DeletedColumnDisplay, so the delete messages show this value.
            /// </summary>
            [UIHint("Hidden"), ReadOnly]
            public string Email { get; set; }

            /// <summary>
            /// OptInStatus is created here so that UpdateEntriesAsync can set Text and Tooltip
            /// without a null check. Email and EmailDisplay start with the same value.
            /// </summary>
            public Entry(string email) {
                OptInStatus = new StringTT();
                EmailDisplay = Email = email;
            }
        }

        /// <summary>
        /// Wraps one record with the header-less grid definition and the given field prefix. It
        /// returns an already-completed task.
        /// </summary>
        public static Task<GridRecordData> GridRecordAsync(string fieldPrefix, object model) {
            return Task.FromResult(new GridRecordData {
                GridDef = GetGridModel(false),
                Data = model,
                FieldPrefix = fieldPrefix,
            });
        }
    }
}
