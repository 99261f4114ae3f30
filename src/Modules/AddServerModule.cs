/*
 * Defines a non-unique module for adding database servers, a data provider that stores its
 * definition, and an Add action for linking to it.
 */
using System;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;

namespace Alnonix.Modules.DBBackupRestore.Modules {

    public class AddServerModuleDataProvider : YetaWF.DataProvider.ModuleDefinitionDataProvider<Guid, AddServerModule>, YetaWF.Core.IO.IInstallableModel { }

    [ModuleGuid("{6e6e4f4b-572f-48ac-a4cc-9378b8bc2318}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class AddServerModule : YetaWF.Core.Modules.ModuleDefinition {

        public AddServerModule() {
            Title = this.__ResStr("modTitle", "Add New Database Server");
            Name = this.__ResStr("modName", "Add Server");
            Description = this.__ResStr("modSummary", "Adds a new database server");
            DefaultViewName = "Add";
            // Unlike the FTP server add module, this one switches off partial form CSS.
            UsePartialFormCss = false;
        }

        /// <summary>
        /// Each call returns a new provider instance.
        /// </summary>
        public override IModuleDefinitionIO GetDataProvider() { return new AddServerModuleDataProvider(); }

        /// <summary>
        /// Access defaults to the user-level role set.
        /// </summary>
        public override YetaWF.Core.Serializers.SerializableList<AllowedRole> DefaultAllowedRoles { get { return UserLevel_DefaultAllowedRoles; } }

        /// <summary>
        /// A null or whitespace url falls back to ModulePermanentUrl, so passing null links to this
        /// module itself. The action shows among module links in any mode and saves the return URL.
        /// </summary>
        public ModuleAction GetAction_Add(string url) {
            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                Image = "#Add",
                LinkText = this.__ResStr("addLink", "Add"),
                MenuText = this.__ResStr("addText", "Add"),
                Tooltip = this.__ResStr("addTooltip", "Add a new database server"),
                Legend = this.__ResStr("addLegend", "Adds a new database server"),
                Style = ModuleAction.ActionStyleEnum.Normal,
                Category = ModuleAction.ActionCategoryEnum.Update,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.ModuleLinks,
                SaveReturnUrl = true,
            };
        }
    }
}
