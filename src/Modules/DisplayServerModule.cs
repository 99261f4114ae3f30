/*
 * Defines a module that shows one server entry, chosen by the Name query argument that
 * GetAction_Display attaches. It uses the Edit view with form buttons hidden. Its definition is
 * stored through DisplayServerModuleDataProvider.
 */
using System;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Models.Attributes;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Modules;

/// <summary>
/// Guid-keyed provider for DisplayServerModule definitions, installable with the package.
/// </summary>
public class DisplayServerModuleDataProvider : ModuleDefinitionDataProvider<Guid, DisplayServerModule>, IInstallableModel { }

[UniqueModule(UniqueModuleStyle.NonUnique)]
[ModuleGuid("{fffe4ba8-6caf-447f-bd28-8483e0e03fd4}")]

public class DisplayServerModule : ModuleDefinition {

    public DisplayServerModule() {
        Title = this.__ResStr("modTitle", "Server");
        Name = this.__ResStr("modName", "Display Server");
        Description = this.__ResStr("modSummary", "Displays an existing server entry");
        // Uses the Edit view but turns form buttons off, so the entry is shown without save
        // controls.
        DefaultViewName = StandardViews.Edit;

        ShowFormButtons = false;
        UsePartialFormCss = false;
    }
    public override IModuleDefinitionIO GetDataProvider() {
        return new DisplayServerModuleDataProvider();
    }
    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;
    /// <summary>
    /// Null or blank url falls back to ModulePermanentUrl; name travels as the Name query argument,
    /// so "db1" yields Name=db1, and SaveReturnUrl records the calling page.
    /// </summary>
    public ModuleAction GetAction_Display(string? url, string name) {
        return new ModuleAction(this) {
            Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
            QueryArgs = new { Name = name, },
            Image = "#Display",
            LinkText = this.__ResStr("displayLink", "Display"),
            MenuText = this.__ResStr("displayText", "Display"),
            Tooltip = this.__ResStr("displayTooltip", "Display the database server's backup log"),
            Legend = this.__ResStr("displayLegend", "Displays the database server's backup log"),
            Style = ModuleAction.ActionStyleEnum.Normal,
            Category = ModuleAction.ActionCategoryEnum.View,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            SaveReturnUrl = true,
        };
    }
}
