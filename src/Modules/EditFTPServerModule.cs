/*
 * Defines a set of YetaWF module types, each paired with a generic data provider that stores that
 * module's settings keyed by Guid. Each constructor sets localized title, name, description and
 * default view. GetDataProvider gives the framework a new provider instance, and
 * DefaultAllowedRoles picks the default role level, which ranges from anonymous to superuser. The
 * GetAction methods build ModuleAction objects that pages render as links, buttons or menu
 * entries. Two modules swap in their own configuration data provider instead of the standard one.
 */
using System;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Identity;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.PackageAPI;
using YetaWF.DataProvider;
using YetaWF.Modules.Identity.DataProvider;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Modules {

    /// <summary>
    /// Module type for editing one FTP server entry, addressed by an integer id. Like most types
    /// here it is NonUnique, so several instances of it may exist.
    /// </summary>
    [ModuleGuid("{dfc08e02-a489-4ade-b6f4-bb0ed84c25b9}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class EditFTPServerModule : ModuleDefinition {

        /// <summary>
        /// Each __ResStr call takes a resource key and fallback text, so these strings can be
        /// localized. The Edit default view makes the framework render the module's edit view.
        /// </summary>
        public EditFTPServerModule() {
            Title = this.__ResStr("modTitle", "FTP Server");
            Name = this.__ResStr("modName", "Edit FTP Server");
            Description = this.__ResStr("modSummary", "Edits an existing FTP server entry");
            DefaultViewName = StandardViews.Edit;
        }

        /// <summary>
        /// Creates a new provider on each call. The framework uses it to load and save this
        /// module's stored settings.
        /// </summary>
        public override IModuleDefinitionIO GetDataProvider() {
            return new EditFTPServerModuleDataProvider();
        }

        /// <summary>
        /// Default access uses the framework's user-level role set, which is lower than the
        /// superuser level the restore module requires.
        /// </summary>
        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return UserLevel_DefaultAllowedRoles; }
        }

        /// <summary>
        /// An empty or whitespace url falls back to ModulePermanentUrl. For example,
        /// GetAction_Edit(null, 5) targets the permanent URL with query argument id = 5.
        /// SaveReturnUrl is set so the edit page can return to where it was opened from.
        /// </summary>
        public ModuleAction GetAction_Edit(string url, int id) {
            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                QueryArgs = new { id = id},
                Image = "#Edit",
                LinkText = this.__ResStr("editLink", "Edit"),
                MenuText = this.__ResStr("editText", "Edit"),
                Tooltip = this.__ResStr("editTooltip", "Edit FTP server entry"),
                Legend = this.__ResStr("editLegend", "Edits an existing FTP server entry"),
                Style = ModuleAction.ActionStyleEnum.Normal,
                Category = ModuleAction.ActionCategoryEnum.Edit,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.Any,
                SaveReturnUrl = true,
            };
        }
    }

    /// <summary>
    /// Generic provider that holds EditRestoreModule settings keyed by Guid. IInstallableModel lets
    /// the framework treat this store as an installable model.
    /// </summary>
    public class EditRestoreModuleDataProvider : ModuleDefinitionDataProvider<Guid, EditRestoreModule>, IInstallableModel { }

    /// <summary>
    /// Module type that restores a database from a named backup file. It also exposes an action
    /// that deletes such a file.
    /// </summary>
    [ModuleGuid("{6f7a482e-f00e-4e7b-9073-a1041a28f07f}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class EditRestoreModule : ModuleDefinition {

        public EditRestoreModule() {
            Title = this.__ResStr("modTitle", "Restore Database");
            Name = this.__ResStr("modName", "Restores a database from a backup file");
            Description = this.__ResStr("modSummary", "Edits an existing server");
            DefaultViewName = StandardViews.Edit;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new EditRestoreModuleDataProvider();
        }

        /// <summary>
        /// Default access is superuser level, which matches the role check in
        /// GetAction_RestoreAsync.
        /// </summary>
        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return SuperuserLevel_DefaultAllowedRoles; }
        }

        /// <summary>
        /// Returns null when the current user lacks the superuser role, so callers must handle null
        /// and show no restore action. Otherwise the action carries the backup name as a query
        /// argument. The method is async because the custom icon lookup is awaited.
        /// </summary>
        public async Task<ModuleAction> GetAction_RestoreAsync(string url, string name) {
            if (!Manager.HasSuperUserRole) return null;

            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                QueryArgs = new { name = name},
                Image = await CustomIconAsync("Restore.png"),
                LinkText = this.__ResStr("editLink", "Restore"),
                MenuText = this.__ResStr("editText", "Restore"),
                Tooltip = this.__ResStr("editTooltip", "Restore a database from a backup file"),
                Legend = this.__ResStr("editLegend", "Restores a database from a backup file"),
                Style = ModuleAction.ActionStyleEnum.Normal,
                Category = ModuleAction.ActionCategoryEnum.Edit,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.Any,
                SaveReturnUrl = true,
            };
        }

        /// <summary>
        /// This action targets RestoreFileController.RemoveRestoreFile rather than a module page,
        /// so it has no url parameter and no fallback. The Forms and ConfirmationNeeded styles are
        /// combined so the user confirms first. The file name fills {0} in the confirmation text: a
        /// file named a.bak gives Are you sure you want to remove "a.bak"?
        /// </summary>
        public ModuleAction GetAction_RemoveRestoreFile(string filename) {
            return new ModuleAction(this) {
                Url = Utility.UrlFor(typeof(RestoreFileController), nameof(RestoreFileController.RemoveRestoreFile)),
                QueryArgs = new { filename = filename },
                Image = "#RemoveLight",
                Style = ModuleAction.ActionStyleEnum.Forms | ModuleAction.ActionStyleEnum.ConfirmationNeeded,
                LinkText = this.__ResStr("removeLink", "Remove Backup File"),
                MenuText = this.__ResStr("removeMenu", "Remove Backup File"),
                Tooltip = this.__ResStr("removeTT", "Remove the backup file"),
                Legend = this.__ResStr("removeLegend", "Removes the backup file"),
                Category = ModuleAction.ActionCategoryEnum.Delete,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.Any,
                ConfirmationText = this.__ResStr("removeConfirm", "Are you sure you want to remove \"{0}\"?", filename),
            };
        }
    }

    /// <summary>
    /// Generic Guid-keyed provider for EditServerModule settings.
    /// </summary>
    public class EditServerModuleDataProvider : ModuleDefinitionDataProvider<Guid, EditServerModule>, IInstallableModel { }

    /// <summary>
    /// Module type for editing a database server. Unlike the FTP editor, it addresses the server by
    /// its name string rather than by a numeric id.
    /// </summary>
    [ModuleGuid("{2b757d23-b7cb-41ed-932a-3178b01a49d8}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class EditServerModule : ModuleDefinition {

        public EditServerModule() {
            Title = this.__ResStr("modTitle", "Server");
            Name = this.__ResStr("modName", "Edit Server");
            Description = this.__ResStr("modSummary", "Edits an existing database server");
            DefaultViewName = StandardViews.Edit;
            // Partial form CSS is turned off for this module, unlike SkinConfigModule, which turns
            // it on.
            UsePartialFormCss = false;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new EditServerModuleDataProvider();
        }

        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return UserLevel_DefaultAllowedRoles; }
        }

        /// <summary>
        /// Follows the same pattern as the FTP edit action, but the query argument is the server
        /// name. For example, name "main" with an empty url targets the permanent URL with name =
        /// "main".
        /// </summary>
        public ModuleAction GetAction_Edit(string url, string name) {
            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                QueryArgs = new { name = name},
                Image = "#Edit",
                LinkText = this.__ResStr("editLink", "Edit"),
                MenuText = this.__ResStr("editText", "Edit"),
                Tooltip = this.__ResStr("editTooltip", "Edit database server"),
                Legend = this.__ResStr("editLegend", "Edits an existing database server"),
                Style = ModuleAction.ActionStyleEnum.Normal,
                Category = ModuleAction.ActionCategoryEnum.Edit,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.Any,
                SaveReturnUrl = true,
            };
        }
    }

    /// <summary>
    /// Generic Guid-keyed provider that also persists the two URL properties of RedirectUserModule.
    /// </summary>
    public class RedirectUserModuleDataProvider : ModuleDefinitionDataProvider<Guid, RedirectUserModule>, IInstallableModel { }

    /// <summary>
    /// Display module with two configurable target URLs. It uses anonymous-level access so that
    /// visitors who are not logged on also load it.
    /// </summary>
    [ModuleGuid("{bbfe3f36-0f50-4728-8453-58c6b3757815}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class RedirectUserModule : ModuleDefinition {

        public RedirectUserModule() {
            Title = this.__ResStr("modTitle", "Redirect User");
            Name = this.__ResStr("modName", "Redirect User");
            Description = this.__ResStr("modSummary", "Redirects anonymous users to a page in order to create first account or log in");
            DefaultViewName = StandardViews.Display;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new RedirectUserModuleDataProvider();
        }

        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return AnonymousLevel_DefaultAllowedRoles; }
        }

        /// <summary>
        /// Editable module setting. The value is trimmed, limited to 400 characters and validated
        /// as a URL of the Popups type with schema NotSpecified.
        /// </summary>
        [Description("The URL where a logged on user is redirected")]
        [Caption("User URL")]
        [Category("General")]
        [UIHint("Url")]
        [AdditionalMetadata("UrlType", UrlTypeEnum.Popups)]
        [UrlValidation(UrlValidationAttribute.SchemaEnum.NotSpecified, UrlTypeEnum.Popups)]
        [StringLength(400)]
        [Trim]
        public string UserUrl { get; set; }

        /// <summary>
        /// Same storage and validation rules as UserUrl, but it applies when the site has no
        /// registered users yet.
        /// </summary>
        [Category("General")]
        [Caption("Register URL")]
        [Description("The URL where a new user is redirected when the site does not have any registered users")]
        [UIHint("Url")]
        [AdditionalMetadata("UrlType", UrlTypeEnum.Popups)]
        [UrlValidation(UrlValidationAttribute.SchemaEnum.NotSpecified, UrlTypeEnum.Popups)]
        [StringLength(400)]
        [Trim]
        public string RegisterUrl { get; set; }
    }

    /// <summary>
    /// Generic Guid-keyed provider for RegisterModule settings.
    /// </summary>
    public class RegisterModuleDataProvider : ModuleDefinitionDataProvider<Guid, RegisterModule>, IInstallableModel { }

    /// <summary>
    /// Registration module marked UniqueOnly, unlike the NonUnique module types in this file.
    /// </summary>
    [ModuleGuid("{C62C9AC1-9CB6-4182-9D12-29C94479F28E}")]
    [UniqueModule(UniqueModuleStyle.UniqueOnly)]
    public class RegisterModule : ModuleDefinition {

        /// <summary>
        /// Title and Name share the resource key "title", so they always resolve to the same
        /// localized text. The module title is hidden and the module is excluded from search.
        /// </summary>
        public RegisterModule() {
            Title = this.__ResStr("title", "New User Registration");
            Name = this.__ResStr("title", "New User Registration");
            Description = this.__ResStr("modSummary", "New user registration, creates a ubackup administrator account");
            ShowHelp = true;
            DefaultViewName = StandardViews.Edit;
            ShowHelp = false;
            ShowTitle = false;
            WantSearch = false;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new RegisterModuleDataProvider();
        }

        /// <summary>
        /// Returns LoginConfigDataProvider from the identity module, so this module's configuration
        /// comes from the login configuration store rather than its own.
        /// </summary>
        public override YetaWF.Core.DataProvider.DataProviderImpl GetConfigDataProvider() {
            return new LoginConfigDataProvider(); // module uses non-standard configuration data provider
        }

        /// <summary>
        /// Anonymous level so people who are not yet registered can reach the registration form.
        /// </summary>
        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return AnonymousLevel_DefaultAllowedRoles; }
        }
    }

    /// <summary>
    /// Generic Guid-keyed provider for SkinConfigModule settings.
    /// </summary>
    public class SkinConfigModuleDataProvider : ModuleDefinitionDataProvider<Guid, SkinConfigModule>, IInstallableModel { }

    /// <summary>
    /// UniqueOnly module type that edits the site's skin settings, such as the logo.
    /// </summary>
    [ModuleGuid("{FA54D72C-CD01-4dcc-B7ED-559143EBF2FC}")]
    [UniqueModule(UniqueModuleStyle.UniqueOnly)]
    public class SkinConfigModule : ModuleDefinition {

        public SkinConfigModule() {
            Title = this.__ResStr("modTitle", "Skin Settings");
            Name = this.__ResStr("modName", "Control Skin Settings");
            Description = this.__ResStr("modSummary", "Edits a site's skin settings (logo)");
            ShowHelp = true;
            // Uses the custom view name "EditApply" given as a string, rather than a StandardViews
            // constant like the other modules.
            DefaultViewName = "EditApply";
            UsePartialFormCss = true;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new SkinConfigModuleDataProvider();
        }

        /// <summary>
        /// Configuration is read and written through this package's own ConfigDataProvider rather
        /// than the standard one.
        /// </summary>
        public override YetaWF.Core.DataProvider.DataProviderImpl GetConfigDataProvider() {
            return new DataProvider.ConfigDataProvider(); // module uses non-standard configuration data provider
        }

        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return UserLevel_DefaultAllowedRoles; }
        }

        /// <summary>
        /// Builds the edit action with no query arguments. The {0} placeholders in the texts are
        /// filled with a fixed name, and the Popup style opens the settings in a popup window.
        /// </summary>
        public ModuleAction GetAction_Edit(string url) {
            return new ModuleAction(this) {
                Url = string.IsNullOrWhiteSpace(url) ? ModulePermanentUrl : url,
                Image = "#Config",
                LinkText = this.__ResStr("editLink", "{0} Skin Settings", "ubackup"),
                MenuText = this.__ResStr("editText", "{0} Skin Settings", "ubackup"),
                Tooltip = this.__ResStr("editTooltip", "Edit the {0} Skin settings", "ubackup"),
                Legend = this.__ResStr("editLegend", "Edits the {0} Skin settings", "ubackup"),
                Style = ModuleAction.ActionStyleEnum.Popup,
                Category = ModuleAction.ActionCategoryEnum.Edit,
                Mode = ModuleAction.ActionModeEnum.Any,
                Location = ModuleAction.ActionLocationEnum.Any,
                SaveReturnUrl = true,
            };
        }
    }

    /// <summary>
    /// Generic Guid-keyed provider for StatusModule settings.
    /// </summary>
    public class StatusModuleDataProvider : ModuleDefinitionDataProvider<Guid, StatusModule>, IInstallableModel { }

    /// <summary>
    /// Read-only display module that shows application status. It is limited by default to
    /// administrator level and excluded from search.
    /// </summary>
    [ModuleGuid("{B43E8E08-8EFB-4011-9813-310A7CB57BE3}")]
    [UniqueModule(UniqueModuleStyle.NonUnique)]
    public class StatusModule : ModuleDefinition {

        public StatusModule() {
            Title = this.__ResStr("modTitle", "System Information");
            Name = this.__ResStr("modName", "System Information");
            Description = this.__ResStr("modSummary", "Displays application status information");
            DefaultViewName = StandardViews.Display;
            WantSearch = false;
        }

        public override IModuleDefinitionIO GetDataProvider() {
            return new StatusModuleDataProvider();
        }

        public override SerializableList<AllowedRole> DefaultAllowedRoles {
            get { return AdministratorLevel_DefaultAllowedRoles; }
        }
    }
}
