/*
 * Defines the module that lists configured database servers and builds the actions shown for each
 * server entry. The module menu gets an Add action borrowed from AddServerModule and pointed at
 * AddUrl. The remove, backup and cancel actions post to BrowseServerModuleController with the
 * server name as the Name query argument. Each of them returns null when the user lacks the extra
 * role it needs. The backup and cancel actions also read the static Backup.BackupAll state, so
 * which of the two appears for a server depends on whether a backup of that server is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Components;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Modules;

/// <summary>
/// NonUnique allows several instances of this module, each carrying its own AddUrl, DisplayUrl and
/// EditUrl.
/// </summary>
[UniqueModule(UniqueModuleStyle.NonUnique)]
[ModuleGuid("{633b97a1-48a3-4d91-b8ba-406e91ea009c}")]

public class BrowseServerModule : ModuleDefinition {

    /// <summary>
    /// Each __ResStr call takes a resource key plus the default text; the module renders with the
    /// PropertyList_Edit view unless told otherwise.
    /// </summary>
    public BrowseServerModule() {
        Title = this.__ResStr("modTitle", "Servers");
        Name = this.__ResStr("modName", "Browse Servers");
        Description = this.__ResStr("modSummary", "Displays and manages server entries");
        DefaultViewName = "PropertyList_Edit";
        UsePartialFormCss = false;
    }
    /// <summary>
    /// Hands out a new provider on every call; it loads and saves this module's definition.
    /// </summary>
    public override IModuleDefinitionIO GetDataProvider() {
        return new BrowseServerModuleDataProvider();
    }

    /// <summary>
    /// AddUrl is passed to AddServerModule.GetAction_Add when the module menu is built; the
    /// attributes limit it to a trimmed local URL of at most 400 characters.
    /// </summary>
    [Caption("Add Url"), Description("The Url to add a new database server - if omitted, a default page is generated")]
    [UIHint("Url"), AdditionalMetadata("UrlType", UrlTypeEnum.Local)]
    [UrlValidation(UrlValidationAttribute.SchemaEnum.Any, UrlTypeEnum.Local)]
    [StringLength(400), Trim]
    [Category("General")]
    public string? AddUrl { get; set; }

    /// <summary>
    /// DisplayUrl and EditUrl carry the same validation as AddUrl: local, trimmed, up to 400
    /// characters.
    /// </summary>
    [Caption("Display Url"), Description("The Url to display a database server - if omitted, a default page is generated")]
    [UIHint("Url"), AdditionalMetadata("UrlType", UrlTypeEnum.Local)]
    [UrlValidation(UrlValidationAttribute.SchemaEnum.Any, UrlTypeEnum.Local)]
    [StringLength(400), Trim]
    [Category("General")]
    public string? DisplayUrl { get; set; }

    [Caption("Edit Url"), Description("The Url to edit a database server - if omitted, a default page is generated")]
    [UIHint("Url"), AdditionalMetadata("UrlType", UrlTypeEnum.Local)]
    [UrlValidation(UrlValidationAttribute.SchemaEnum.Any, UrlTypeEnum.Local)]
    [StringLength(400), Trim]
    [Category("General")]
    public string? EditUrl { get; set; }

    /// <summary>
    /// Default access is the user-level role set supplied by the base class.
    /// </summary>
    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;

    /// <summary>
    /// The two extra roles, RemoveItems and BackupRestore, are checked below through IsAuthorized
    /// by these exact strings, so renaming one here without changing the matching string hides the
    /// related actions. Each RoleDefinition takes a role caption and description followed by a user
    /// caption and description, and the list is rebuilt on every read.
    /// </summary>
    public override List<RoleDefinition> ExtraRoles => new List<RoleDefinition> {
        new RoleDefinition("RemoveItems", this.__ResStr("roleRemItemsC", "Remove Server Entries"), this.__ResStr("roleRemItems", "The role has permission to remove individual server entries"),
                                          this.__ResStr("userRemItemsC", "Remove Server Entries"), this.__ResStr("userRemItems", "The user has permission to remove individual server entries")),
        new RoleDefinition("BackupRestore", this.__ResStr("roleBackupC", "Backup/Restore Servers"), this.__ResStr("roleBackup", "The role has permission to backup/restore servers"),
                                          this.__ResStr("userBackupC", "Backup/Restore Servers"), this.__ResStr("userBackup", "The user has permission to backup/restore servers")),
    };

    /// <summary>
    /// Starts from the base menu and appends the Add action; a fresh AddServerModule exists only to
    /// build that action, and AddUrl is handed over as is, even when null or blank.
    /// </summary>
    public override async Task<MenuList> GetModuleMenuListAsync(ModuleAction.RenderModeEnum renderMode, ModuleAction.ActionLocationEnum location) {
        MenuList ActionList = await base.GetModuleMenuListAsync(renderMode, location);
        AddServerModule asm = new AddServerModule();
        ActionList.New(asm.GetAction_Add(AddUrl), location);
        return ActionList;
    }

    /// <summary>
    /// A null, empty or whitespace url falls back to ModulePermanentUrl, so "  " behaves the same
    /// as passing nothing.
    /// </summary>
    public ModuleAction GetAction_Items(string? url) {
        return new ModuleAction(this) {
            Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
            Image = "#Browse",
            LinkText = this.__ResStr("browseLink", "Server Entries"),
            MenuText = this.__ResStr("browseText", "Server Entries"),
            Tooltip = this.__ResStr("browseTooltip", "Display and manage server entries"),
            Legend = this.__ResStr("browseLegend", "Displays and manages server entries"),
            Style = ModuleAction.ActionStyleEnum.Normal,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            Category = ModuleAction.ActionCategoryEnum.View,
            Mode = ModuleAction.ActionModeEnum.Any,
        };
    }
    /// <summary>
    /// Returns null, which leaves the action out, when the user lacks RemoveItems; otherwise builds
    /// a Post action that needs module context and quotes the name inside the confirmation text.
    /// </summary>
    public ModuleAction? GetAction_Remove(string name) {
        if (!IsAuthorized("RemoveItems")) return null;
        return new ModuleAction(this) {
            Url = Utility.UrlFor(typeof(BrowseServerModuleController), nameof(BrowseServerModuleController.Remove)),
            NeedsModuleContext = true,
            QueryArgs = new { Name = name },
            Image = "#Remove",
            Style = ModuleAction.ActionStyleEnum.Post,
            LinkText = this.__ResStr("removeLink", "Remove Database Server"),
            MenuText = this.__ResStr("removeMenu", "Remove Database Server"),
            Tooltip = this.__ResStr("removeTT", "Remove the database server"),
            Legend = this.__ResStr("removeLegend", "Removes the database server"),
            Category = ModuleAction.ActionCategoryEnum.Delete,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            ConfirmationText = this.__ResStr("removeConfirm", "Are you sure you want to remove database server \"{0}\"?", name),
        };
    }
    /// <summary>
    /// Offers "Run Backup Now" unless a backup of this same server is running and has not yet been
    /// asked to cancel; the icon comes from CustomIconAsync, hence the async signature.
    /// </summary>
    public async Task<ModuleAction?> GetAction_BackupAsync(string name) {
        if (!IsAuthorized("BackupRestore")) return null;
        // Example: with RunningBackup named "db1" and RunningBackupCancel false, the action is
        // hidden for "db1" but still offered for "db2"; once RunningBackupCancel turns true, "db1"
        // gets the backup action back.
        if (Backup.BackupAll.RunningBackup != null && Backup.BackupAll.RunningBackup.Name == name && !Backup.BackupAll.RunningBackupCancel) return null;
        return new ModuleAction(this) {
            Url = Utility.UrlFor(typeof(BrowseServerModuleController), nameof(BrowseServerModuleController.Backup)),
            NeedsModuleContext = true,
            QueryArgs = new { Name = name },
            Image = await CustomIconAsync("Backup.png"),
            Style = ModuleAction.ActionStyleEnum.Post,
            LinkText = this.__ResStr("runLink", "Run Backup Now"),
            MenuText = this.__ResStr("runMenu", "Run Backup Now"),
            Tooltip = this.__ResStr("runTT", "Back up server now"),
            Legend = this.__ResStr("runLegend", "Backs up the server now"),
            Category = ModuleAction.ActionCategoryEnum.Delete,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            ConfirmationText = this.__ResStr("runConfirm", "Are you sure you want to back up database server {0}? The backup will be started immediately and you will receive notifications once it ends (via email and SMS, if defined)", name),
            PleaseWaitText = this.__ResStr("backupPlsWait", "Starting backup for server {0} ...", name),
        };
    }
    /// <summary>
    /// Exact mirror of the test in GetAction_BackupAsync: offered only while this server's backup
    /// runs and cancellation has not been requested, so for an authorized user exactly one of the
    /// two actions is returned per server.
    /// </summary>
    public async Task<ModuleAction?> GetAction_CancelBackupAsync(string name) {
        if (!IsAuthorized("BackupRestore")) return null;
        if (Backup.BackupAll.RunningBackup == null || Backup.BackupAll.RunningBackup.Name != name || Backup.BackupAll.RunningBackupCancel ) return null;
        return new ModuleAction(this) {
            Url = Utility.UrlFor(typeof(BrowseServerModuleController), nameof(BrowseServerModuleController.CancelBackup)),
            NeedsModuleContext = true,
            QueryArgs = new { Name = name },
            Image = await CustomIconAsync("Cancel.png"),
            Style = ModuleAction.ActionStyleEnum.Post,
            LinkText = this.__ResStr("cancelLink", "Cancel Backup"),
            MenuText = this.__ResStr("cancelMenu", "Cancel Backup"),
            Tooltip = this.__ResStr("cancelTT", "Cancel the currently running backup"),
            Legend = this.__ResStr("cancelLegend", "Cancels the currently running backup"),
            Category = ModuleAction.ActionCategoryEnum.Delete,
            Mode = ModuleAction.ActionModeEnum.Any,
            Location = ModuleAction.ActionLocationEnum.NoNavigation,
            ConfirmationText = this.__ResStr("cancelConfirm", "Are you sure you want to cancel the currently running backup of database server {0}? The backup will be scheduled for cancellation, which allows the current operation to complete before ending the backup", name),
        };
    }
}
