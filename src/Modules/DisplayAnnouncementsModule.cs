/*
 * Registers the announcements module: a non-unique module definition with localized captions, the
 * ui-widget-content CSS class and user-level default access. Its definition is stored through the
 * Guid-keyed DisplayAnnouncementsModuleDataProvider.
 */
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Views;
using YetaWF.Core.Models;
using YetaWF.Core.Packages;
using YetaWF.Core.Pages;
using YetaWF.Core.Skins;
using YetaWF.Core.Support;
using YetaWF.Core.Utility;
using System;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Models.Attributes;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Modules;

/// <summary>
/// Generic provider that loads and saves DisplayAnnouncementsModule definitions by Guid and can be
/// installed with the package.
/// </summary>
public class DisplayAnnouncementsModuleDataProvider : ModuleDefinitionDataProvider<Guid, DisplayAnnouncementsModule>, IInstallableModel { }

[UniqueModule(UniqueModuleStyle.NonUnique)]
[ModuleGuid("{c2b10e62-4689-4c58-a4cc-2a9f500d2fdf}")]
public class DisplayAnnouncementsModule : ModuleDefinition {

    public DisplayAnnouncementsModule() {
        Title = this.__ResStr("modTitle", "Announcements");
        Name = this.__ResStr("modName", "Announcements");
        Description = this.__ResStr("modSummary", "Displays application and authorization key announcements");
        // ui-widget-content applies the jQuery UI content styling to the module's container.
        CssClass = "ui-widget-content";
        UsePartialFormCss = false;
    }
    public override IModuleDefinitionIO GetDataProvider() {
        return new DisplayAnnouncementsModuleDataProvider();
    }

    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;
}
