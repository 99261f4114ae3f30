/*
 * Renders a string property that names a database. The display form shows the name HTML-encoded.
 * The edit form shows a drop-down of the databases found on a server. To build it, the edit form
 * reads connection details from a sibling property, asks the data provider that matches the server
 * type for its database list, and puts a "(select)" entry with an empty value ahead of the names.
 * Both forms share the template name and package supplied by the abstract base.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Components;
using YetaWF.Core.Localize;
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
    /// Shared base for the display and edit forms. GetPackage returns the static package captured
    /// by AreaRegistration, so it stays null until an AreaRegistration instance has been
    /// constructed.
    /// </summary>
    public abstract class DatabaseComponentBase : YetaWFComponent {

#pragma warning disable IDE1006 // Naming Styles
        internal const string TemplateName = "Database";
#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// Looks up this component's localized text by name and falls back to defaultValue when no
        /// resource is found.
        /// </summary>
        internal static string __ResStr(string name, string defaultValue, params object[] parms) { return ResourceAccess.GetResourceString(typeof(DatabaseComponentBase), name, defaultValue, parms); }

        public override Package GetPackage() { return AreaRegistration.CurrentPackage; }
        public override string GetTemplateName() { return TemplateName; }

        protected DatabaseComponentBase() : base() { }

        /// <summary>
        /// Connection details that a model supplies in a sibling property. For a property named
        /// Target, the sibling read by the edit form is Target_Info.
        /// </summary>
        public class Info {
            public Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.ServerTypeEnum Type { get; set; }
            public string Server { get; set; }
            public int Port { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

    }

    public class DatabaseDisplayComponent : DatabaseComponentBase, IYetaWFComponent<string> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return ComponentType.Display; }

        // RENDER
        // TEMPLATE: yt_alnonix_dbbackuprestore_database
        public Task<string> RenderAsync(string model) {

            HtmlBuilder hb = new HtmlBuilder();
            // A null model renders as an empty string; a non-null name is HTML-encoded before it
            // is appended.
            if (model != null) {
                hb.Append(HE(model.ToString()));
            }
            return Task.FromResult(hb.ToString());
        }
    }

    public class DatabaseEditComponent : DatabaseComponentBase, IYetaWFComponent<string> {

        public override YetaWFComponentBase.ComponentType GetComponentType() { return ComponentType.Edit; }

        // RENDER
        // TEMPLATE: yt_alnonix_dbbackuprestore_database
        public async Task<string> RenderAsync(string model) {

            HtmlBuilder hb = new HtmlBuilder();

            Info info = GetSiblingProperty<Info>(PropertyName + "_Info");

            List<string> databases = new List<string>();
            // A server type other than the three handled cases leaves the list empty, so the
            // drop-down then offers only the "(select)" entry.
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

            List<SelectionItem<string>> items = databases.Select(l => new SelectionItem<string> {
                Text = l,
                Value = l,
            }).ToList();
            // Inserted at index 0 after the names are mapped, so it heads the list ahead of every
            // database name, and its value is the empty string.
            items.Insert(0, new SelectionItem<string> {
                Text = __ResStr("default", "(select)"),
                Value = "",
            });

            return await DropDownListEditComponentBase<string>.RenderDropDownListAsync(this, model, items, "yt_alnonix_dbbackuprestore_database");    
        }
    }
}
