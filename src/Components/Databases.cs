/*
 * Displays a read-only grid of every database on a configured server, with a flag telling whether
 * each name is in the model's list of backed-up databases. Connection details come from a sibling
 * property named after this one plus "_Info". The database list is fetched only when the grid asks
 * for data, through the DirectDataAsync callback, using the data provider that matches the server
 * type. Sort and filter requests go to the URL in AjaxUrl, and SortFilterStaticData applies sorts,
 * filters, skip and take to records the grid already holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider.MySQL;
using Alnonix.Modules.DBBackupRestore.DataProvider.Postgres;
using Alnonix.Modules.DBBackupRestore.DataProvider.SQL;

namespace Alnonix.Modules.DBBackupRestore.Components {

    /// <summary>
    /// Base for the databases grid. Its Info class carries the same connection details as the
    /// single-database component.
    /// </summary>
    public abstract class DatabasesComponentBase : YetaWFComponent {
#pragma warning disable IDE1006 // Naming Styles
        internal const string TemplateName = "Databases";
#pragma warning restore IDE1006 // Naming Styles

        public override Package GetPackage() { return AreaRegistration.CurrentPackage; }
        public override string GetTemplateName() { return TemplateName; }

        protected DatabasesComponentBase() : base() { }

        public class Info {
            public Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.ServerTypeEnum Type { get; set; }
            public string Server { get; set; }
            public int Port { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }
    }

    public class DatabasesDisplayComponent : DatabasesComponentBase, IYetaWFComponent<List<string>> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return ComponentType.Display; }

        /// <summary>
        /// Static, so the definition can be built without a component instance. There is no pager
        /// and the page-size list is empty, so all rows appear together; header controls only
        /// whether column headings are shown.
        /// </summary>
        internal static GridDefinition GetGridModel(bool header) {
            return new GridDefinition {
                RecordType = typeof(Entry),
                InitialPageSize = 0,
                PageSizes = new List<int>(),
                ShowHeader = header,
                ShowPager = false,
                AjaxUrl = Utility.UrlFor(typeof(DatabasesController), nameof(DatabasesController.DatabasesDisplay_SortFilter)),
                SortFilterStaticData = (data,skip,take,sorts,filters) => {
                    // Sorts, filters and pages the records in memory, then boxes each Entry as
                    // object, because DataSourceResult holds an untyped list.
                    DataProviderGetRecords<Entry> recs = DataProviderImpl<Entry>.GetRecords(data, skip, take, sorts, filters);
                    return new DataSourceResult { Data = recs.Data.ConvertAll(d => (object)d), Total = recs.Total };
                },
            };
        }

        // RENDER
        // TEMPLATE: yt_alnonix_dbbackuprestore_databases_display
        public async Task<string> RenderAsync(List<string> model) {

            HtmlBuilder hb = new HtmlBuilder();

            // Replaced with an empty list so the Contains test in the callback can run; every
            // database then shows as not backed up.
            if (model == null) model = new List<string>();
            // PROPERTIES
            bool header = PropData.GetAdditionalAttributeValue<bool>("Header", true);

            Info info = GetSiblingProperty<Info>(PropertyName + "_Info");

            GridModel gridModel = new GridModel {
                GridDef = GetGridModel(header)
            };
            // The lambda captures info and model and runs when the grid requests data. It returns
            // every database in one result whatever skip and take are, with Total equal to the
            // list count. Example: model holds "sales" and the server reports "sales" and "hr",
            // giving two rows, sales with Backup true and hr with Backup false.
            gridModel.GridDef.DirectDataAsync = async (skip, take, sorts, filters) => {
                List<string> databases = new List<string>();
                // An unhandled server type yields an empty grid with Total 0.
                switch (info.Type) {
                    case Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.ServerTypeEnum.Sql:
                        databases = await SQLDataProvider.GetDatabasesAsync(info.Server, info.Port, info.UserName, info.Password, false);
                        break;
                    case Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.ServerTypeEnum.Postgres:
                        databases = await PostgresDataProvider.GetDatabasesAsync(info.Server, info.Port, info.UserName, info.Password, false);
                        break;
                    case Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.ServerTypeEnum.MySql:
                        databases = await MySQLDataProvider.GetDatabasesAsync(info.Server, info.Port, info.UserName, info.Password, false);
                        break;
                }

                List<Entry> list = new List<Entry>();
                // List Contains compares names exactly and case-sensitively, so "Sales" in the
                // model does not mark "sales" as backed up.
                foreach (string d in databases) {
                    list.Add(new Entry {
                        Backup = model.Contains(d),
                        Name = d,
                    });
                }

                return new DataSourceResult {
                    Data = list.ConvertAll(d => (object)d),
                    Total = list.Count,
                };
            };

            // The grid is rendered through the generic "Grid" display template, inside a div that
            // carries this component's class name and the display marker class.
            hb.Append($@"
<div class='yt_alnonix_dbbackuprestore_databases t_display'>
    {await HtmlHelper.ForDisplayAsAsync(Container, PropertyName, FieldName, gridModel, nameof(gridModel.GridDef), gridModel.GridDef, "Grid", HtmlAttributes)}
</div>");

            return hb.ToString();
        }

        /// <summary>
        /// Row type for the grid. Both columns are read-only, and Backup is computed on each data
        /// request rather than stored.
        /// </summary>
        internal class Entry {

            [Caption("Backup"), Description("Shows whether the database is backed up")]
            [UIHint("Boolean"), ReadOnly]
            public bool Backup { get; set; }

            [Caption("Database"), Description("The name of the database")]
            [UIHint("String"), ReadOnly]
            public string Name { get; set; }
        }
    }
}
