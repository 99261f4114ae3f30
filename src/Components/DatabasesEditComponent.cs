/*
 * Renders an editable grid of the databases found on a server, with one checkbox per database. A
 * checkbox starts checked when its name is in the bound list of strings. Connection details come
 * from a sibling property named after this one plus "_Info". The database names are fetched from
 * the matching SQL, Postgres or MySQL provider each time the grid asks for data. A client-side
 * script object gets the wrapper div's id, and the div also holds the Select All and Deselect All
 * links.
 */
using Alnonix.Modules.DBBackupRestore.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;

namespace Alnonix.Modules.DBBackupRestore.Components {

    public class DatabasesEditComponent : DatabasesComponentBase, IYetaWFComponent<List<string>> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return YetaWFComponentBase.ComponentType.Edit; }

        /// <summary>
        /// Builds the grid definition used both for the first render and for the sort/filter action
        /// named in AjaxUrl. With no pager and an empty PageSizes list, all rows show on one page.
        /// SortFilterStaticData applies skip, take, sorts and filters to rows already in memory
        /// through DataProviderImpl&lt;Entry&gt;.GetRecords, then wraps that page with its total
        /// count.
        /// </summary>
        internal static GridDefinition GetGridModel(bool header) {
            GridDefinition grid = new GridDefinition {
                RecordType = typeof(Entry),
                InitialPageSize = 0,
                PageSizes = new List<int>(),
                ShowHeader = header,
                ShowPager = false,
                AjaxUrl = Utility.UrlFor(typeof(DatabasesController), nameof(DatabasesController.DatabasesEdit_SortFilter)),
                SortFilterStaticData = (List<object> data, int skip, int take, List<YetaWF.Core.DataProvider.DataProviderSortInfo> sorts, List<YetaWF.Core.DataProvider.DataProviderFilterInfo> filters) => {
                    YetaWF.Core.DataProvider.DataProviderGetRecords<Entry> recs = YetaWF.Core.DataProvider.DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                    return new DataSourceResult {
                        Data = recs.Data.ToList<object>(),
                        Total = recs.Total,
                    };
                }
            };
            return grid;
        }

        public async Task<string> RenderAsync(List<string> model) {

            HtmlBuilder hb = new HtmlBuilder();
            // A null model becomes an empty list, so the Contains check below still works and
            // every database starts unchecked.
            if (model == null) model = new List<string>();

            // get additional model values
            bool modelHeader = PropData.GetAdditionalAttributeValue("Header", true);
            // Holds the server type, address, port and credentials for the database query; the
            // handler below reads it only when the grid requests data.
            Info propAdd = GetSiblingProperty<Info>(PropertyName + "_Info");

            GridModel gridModel = new GridModel {
                GridDef = GetGridModel(modelHeader)
            };

            // Replace the static data with a handler
            gridModel.GridDef.DirectDataAsync = async (int skip, int take, List<YetaWF.Core.DataProvider.DataProviderSortInfo> sorts, List<YetaWF.Core.DataProvider.DataProviderFilterInfo> filters) => {

                List<string> dbs = new List<string>();
                // Only these three server types are queried; any other type leaves dbs empty, and
                // the grid shows no rows.
                switch (propAdd.Type) {
                    case DataProvider.ServerEntry.ServerTypeEnum.Sql:
                        dbs = await DataProvider.SQL.SQLDataProvider.GetDatabasesAsync(propAdd.Server, propAdd.Port, propAdd.UserName, propAdd.Password, ValidationOnly: false);
                        break;
                    case DataProvider.ServerEntry.ServerTypeEnum.Postgres:
                        dbs = await DataProvider.Postgres.PostgresDataProvider.GetDatabasesAsync(propAdd.Server, propAdd.Port, propAdd.UserName, propAdd.Password, ValidationOnly: false);
                        break;
                    case DataProvider.ServerEntry.ServerTypeEnum.MySql:
                        dbs = await DataProvider.MySQL.MySQLDataProvider.GetDatabasesAsync(propAdd.Server, propAdd.Port, propAdd.UserName, propAdd.Password, ValidationOnly: false);
                        break;
                }

                List<Entry> l = new List<Entry>();
                foreach (var db in dbs) {
                    // Backup uses an exact, case-sensitive name match against the model: with
                    // model ["Sales"] and server databases ["Sales", "sales", "Hr"], only the
                    // first row starts checked.
                    l.Add(new Entry {
                        Backup = model.Contains(db),
                        Name = db,
                    });
                }

                // build list to be returned
                return new DataSourceResult {
                    Data = l.ToList<object>(),
                    Total = l.Count
                };
            };

            // DivId is also passed to the client script registered below, which is how that script
            // finds this grid and its two links.
            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_databases t_edit' id='{DivId}'>
    <a href='#' name='t_select'>Select All</a><a href='#' name='t_deselect'>Deselect All</a>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, gridModel, nameof(GridModel.GridDef), gridModel.GridDef, template: "Grid", htmlAttributes: HtmlAttributes)}
</div>");

            Manager.ScriptManager.AddLast($@"new Alnonix_DBBackupRestore.DatabasesEditComponent('{DivId}');");

            return hb.ToString();
        }

        /// <summary>
        /// Grid row type, one per database found, carrying the checkbox value and the read-only
        /// database name.
        /// </summary>
        internal class Entry {

            [Caption("Backup"), Description("Select to back up this database")]
            [UIHint("Boolean")]
            public bool Backup { get; set; }

            [Caption("Database"), Description("The name of the database")]
            [UIHint("String"), ReadOnly]
            public string Name { get; set; }

            // needed to display results
            [UIHint("GridValue"), ReadOnly]
            public string Value { get { return Name; } }
        }
    }
}
