/*
 * Defines the single-instance settings module for this backup package. GetDataProvider stores the
 * module's own definition, while GetConfigDataProvider returns a ConfigDataProvider for the
 * settings being edited. GetAction_Edit builds a popup link to those settings that records the
 * calling page as its return URL.
 */
using System;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Modules;

/// <summary>
/// Loads and saves ConfigModule definitions keyed by Guid; IInstallableModel lets it take part in
/// package installation.
/// </summary>
public class ConfigModuleDataProvider : ModuleDefinitionDataProvider<Guid, ConfigModule>, IInstallableModel { }

/// <summary>
/// UniqueOnly permits just one instance of this module.
/// </summary>
[UniqueModule(UniqueModuleStyle.UniqueOnly)]
[ModuleGuid("{112E3224-CEA7-4ad4-8DD7-CBB5934B5918}")]
public class ConfigModule : ModuleDefinition {

    public ConfigModule() {
        Title = this.__ResStr("modTitle", "Settings");
        Name = this.__ResStr("modName", "Control Settings");
        Description = this.__ResStr("modSummary", "Edits DBBackupRestore settings");
        ShowHelp = true;
        DefaultViewName = StandardViews.EditApply;
        UsePartialFormCss = false;
    }
    public override IModuleDefinitionIO GetDataProvider() {
        return new ConfigModuleDataProvider();
    }
    public override YetaWF.Core.DataProvider.DataProviderImpl GetConfigDataProvider() {
        return new ConfigDataProvider();
    }
    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;
    /// <summary>
    /// Null or blank url falls back to ModulePermanentUrl, and the literal "ubackup" fills the {0}
    /// in every caption.
    /// </summary>
    public ModuleAction GetAction_Edit(string? url) {
        return new ModuleAction(this) {
            Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
            Image = "#Config",
            LinkText = this.__ResStr("editLink", "{0} Settings", "ubackup"),
            MenuText = this.__ResStr("editText", "{0} Settings", "ubackup"),
            Tooltip = this.__ResStr("editTooltip", "Edit the {0} settings", "ubackup"),
            Legend = this.__ResStr("editLegend", "Edits the {0} settings", "ubackup"),
            Style = ModuleAction.ActionStyleEnum.Popup,
            Category = ModuleAction.ActionCategoryEnum.Update,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            SaveReturnUrl = true,
        };
    }
}
