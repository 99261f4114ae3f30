/*
 * Defines a page module that lists FTP server entries and adds two page settings, AddUrl and
 * EditUrl, plus an extra RemoveItems role. Its menu is the base menu with the add action from
 * AddFTPServerModule, which is built from AddUrl. GetAction_Remove gives callers a posted remove
 * action for a single entry, or null when the current user lacks the RemoveItems role.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Modules;

/// <summary>
/// Non-unique, so FTP server lists can be placed on different pages, each with its own Url
/// settings.
/// </summary>
[UniqueModule(UniqueModuleStyle.NonUnique)]
[ModuleGuid("{4d0b8f6e-3f5a-4c2e-9a71-6b2f0c9e5d13}")]
public class BrowseFTPServersModule : ModuleDefinition {

    /// <summary>
    /// Each text is looked up by its resource key, and the second argument is the default when no
    /// localized text exists.
    /// </summary>
    public BrowseFTPServersModule() {
        Title = this.__ResStr("modTitle", "FTP Servers");
        Name = this.__ResStr("modName", "Browse FTP Servers");
        Description = this.__ResStr("modSummary", "Displays and manages FTP server entries");
        DefaultViewName = "PropertyList_Edit";
        UsePartialFormCss = false;
    }
    public override IModuleDefinitionIO GetDataProvider() {
        return new BrowseFTPServersModuleDataProvider();
    }

    /// <summary>
    /// Only a local URL of at most 400 characters passes validation, and surrounding whitespace is
    /// trimmed. GetModuleMenuListAsync hands this value to the add action.
    /// </summary>
    [Caption("Add Url"), Description("The Url to add a new FTP server - if omitted, a default page is generated")]
    [UIHint("Url"), AdditionalMetadata("UrlType", UrlTypeEnum.Local)]
    [UrlValidation(UrlValidationAttribute.SchemaEnum.Any, UrlTypeEnum.Local)]
    [StringLength(400), Trim]
    [Category("General")]
    public string? AddUrl { get; set; }

    /// <summary>
    /// Validated the same way as AddUrl.
    /// </summary>
    [Caption("Edit Url"), Description("The Url to edit an FTP server - if omitted, a default page is generated")]
    [UIHint("Url"), AdditionalMetadata("UrlType", UrlTypeEnum.Local)]
    [UrlValidation(UrlValidationAttribute.SchemaEnum.Any, UrlTypeEnum.Local)]
    [StringLength(400), Trim]
    [Category("General")]
    public string? EditUrl { get; set; }

    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;

    /// <summary>
    /// GetAction_Remove checks the role name RemoveItems with IsAuthorized, so renaming it here
    /// breaks that check. A new list is built each time the property is read.
    /// </summary>
    public override List<RoleDefinition> ExtraRoles => new List<RoleDefinition> {
        new RoleDefinition("RemoveItems", this.__ResStr("roleRemItemsC", "Remove FTP Server Entries"), this.__ResStr("roleRemItems", "The role has permission to remove individual FTP server entries"),
                                          this.__ResStr("userRemItemsC", "Remove FTP Server Entries"), this.__ResStr("userRemItems", "The user has permission to remove individual FTP server entries")),
    };

    /// <summary>
    /// Adds the "add FTP server" action from AddFTPServerModule to this module's menu, passing
    /// AddUrl so an empty value falls back to that module's default page.
    /// </summary>
    public override async Task<MenuList> GetModuleMenuListAsync(ModuleAction.RenderModeEnum renderMode, ModuleAction.ActionLocationEnum location) {
        // The base menu is built first, and the add action is then added to it for the same
        // location.
        MenuList ActionList = await base.GetModuleMenuListAsync(renderMode, location);
        AddFTPServerModule afm = new AddFTPServerModule();
        ActionList.New(afm.GetAction_Add(AddUrl), location);
        return ActionList;
    }

    /// <summary>
    /// Returns null when the user lacks the RemoveItems role, so callers can leave the action out.
    /// Otherwise the action posts to the controller's Remove with the entry id as a query argument
    /// and carries the module context. For id 7, the confirmation reads "Are you sure you want to
    /// remove FTP server 7?".
    /// </summary>
    public ModuleAction? GetAction_Remove(int id) {
        if (!IsAuthorized("RemoveItems")) return null;
        return new ModuleAction(this) {
            Url = Utility.UrlFor(typeof(BrowseFTPServersModuleController), nameof(BrowseFTPServersModuleController.Remove)),
            NeedsModuleContext = true,
            QueryArgs = new { Id = id },
            Image = "#Remove",
            Style = ModuleAction.ActionStyleEnum.Post,
            LinkText = this.__ResStr("removeLink", "Remove FTP Server"),
            MenuText = this.__ResStr("removeMenu", "Remove FTP Server"),
            Tooltip = this.__ResStr("removeTT", "Remove the FTP server"),
            Legend = this.__ResStr("removeLegend", "Removes the FTP server"),
            Category = ModuleAction.ActionCategoryEnum.Delete,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            ConfirmationText = this.__ResStr("removeConfirm", "Are you sure you want to remove FTP server {0}?", id),
        };
    }
}
