/*
 * Defines a non-unique module for adding FTP servers, a data provider that stores its definition,
 * and an Add action that links to it. The constructor sets localized titles and makes "Add" the
 * default view, and GetAction_Add builds the link shown among module links.
 */
using System;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;

namespace Alnonix.Modules.DBBackupRestore.Modules {

    public class AddFTPServerModuleDataProvider : YetaWF.DataProvider.ModuleDefinitionDataProvider<Guid, AddFTPServerModule>, YetaWF.Core.IO.IInstallableModel { }

    [ModuleGuid("{9a3113c4-7a2a-49b9-89da-3702c8add46e}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class AddFTPServerModule : YetaWF.Core.Modules.ModuleDefinition {

        public AddFTPServerModule() {
            Title = this.__ResStr("modTitle", "Add New FTP Server");
            Name = this.__ResStr("modName", "Add New FTP Server");
            Description = this.__ResStr("modSummary", "Adds a new FTP Server");
            DefaultViewName = "Add";
        }

        /// <summary>
        /// Each call returns a new provider instance.
        /// </summary>
        public override IModuleDefinitionIO GetDataProvider() { return new AddFTPServerModuleDataProvider(); }

        /// <summary>
        /// Access defaults to the user-level role set.
        /// </summary>
        public override YetaWF.Core.Serializers.SerializableList<AllowedRole> DefaultAllowedRoles { get { return UserLevel_DefaultAllowedRoles; } }

        /// <summary>
        /// A null, empty or whitespace-only url falls back to the module's permanent URL, so a
        /// caller can pass null to link to this module's own page. SaveReturnUrl is set so that a
        /// return address is kept.
        /// </summary>
        public ModuleAction GetAction_Add(string url) {
            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                Image = "#Add",
                LinkText = this.__ResStr("addLink", "Add"),
                MenuText = this.__ResStr("addText", "Add"),
                Tooltip = this.__ResStr("addTooltip", "Add a new FTP server"),
                Legend = this.__ResStr("addLegend", "Adds a new FTP server"),
                Style = ModuleAction.ActionStyleEnum.Normal,
                Category = ModuleAction.ActionCategoryEnum.Update,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.ModuleLinks,
                SaveReturnUrl = true,
            };
        }
    }
}
