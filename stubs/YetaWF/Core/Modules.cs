// Stand-in for the host framework's packages and modules (YetaWF.Core.Packages, YetaWF.Core.Modules, YetaWF.Core.Controllers.AreaRegistrationBase).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using YetaWF.Core.Identity;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace YetaWF.Core.Packages {

    /// <summary>A package is an assembly that holds modules; its area name comes from the assembly name.</summary>
    public class Package {
        public Assembly PackageAssembly { get; }
        public string Name { get; }
        public string AreaName { get; }
        public string Version { get; }

        private Package(Assembly asm) {
            PackageAssembly = asm;
            Name = asm.GetName().Name;
            string[] parts = Name.Split('.');
            // "Company.Modules.Product" -> "Company_Product"
            AreaName = parts.Length >= 3 ? $"{parts[0]}_{parts[parts.Length - 1]}" : Name.Replace('.', '_');
            Version v = asm.GetName().Version ?? new Version(1, 0, 0);
            Version = $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }

        private static readonly Dictionary<Assembly, Package> Packages = new Dictionary<Assembly, Package>();
        public static Package GetPackageFromAssembly(Assembly asm) {
            lock (Packages) {
                if (!Packages.TryGetValue(asm, out Package p))
                    Packages[asm] = p = new Package(asm);
                return p;
            }
        }
        public static Package GetPackageFromType(Type type) { return GetPackageFromAssembly(type.Assembly); }

        /// <summary>Compares two versions "a.b.c": negative when v1 is older.</summary>
        public static int CompareVersion(string v1, string v2) {
            return System.Version.Parse(Normalize(v1)).CompareTo(System.Version.Parse(Normalize(v2)));
        }
        private static string Normalize(string v) {
            string[] parts = (v ?? "0").Split('.');
            return string.Join(".", parts.Concat(Enumerable.Repeat("0", Math.Max(0, 2 - parts.Length))));
        }
    }
}

namespace YetaWF.Core.Controllers {
    public class AreaRegistrationBase {
        protected Package GetCurrentPackage() { return Package.GetPackageFromType(GetType()); }
    }
}

namespace YetaWF.Core.Modules {

    public enum UniqueModuleStyle { NonUnique = 0, UniqueOnly = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleGuidAttribute : Attribute {
        public Guid Value { get; }
        public ModuleGuidAttribute(string guid) { Value = new Guid(guid); }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class UniqueModuleAttribute : Attribute {
        public UniqueModuleStyle Value { get; }
        public UniqueModuleAttribute(UniqueModuleStyle style) { Value = style; }
    }

    public static class StandardViews {
        public const string Add = "Add";
        public const string Edit = "Edit";
        public const string EditApply = "EditApply";
        public const string Display = "Display";
    }

    /// <summary>A role level or role that may use a module.</summary>
    public class AllowedRole {
        public string RoleName { get; set; }
        public AllowedRole() { }
        public AllowedRole(string roleName) { RoleName = roleName; }
    }
    /// <summary>An extra, module-defined permission.</summary>
    public class RoleDefinition {
        public string Name { get; }
        public string RoleCaption { get; }
        public string RoleDescription { get; }
        public string UserCaption { get; }
        public string UserDescription { get; }
        public RoleDefinition(string name, string roleCaption, string roleDescription, string userCaption, string userDescription) {
            Name = name; RoleCaption = roleCaption; RoleDescription = roleDescription; UserCaption = userCaption; UserDescription = userDescription;
        }
    }

    /// <summary>Storage of a module's definition (the stand-in keeps module settings in the site's settings file).</summary>
    public interface IModuleDefinitionIO { }

    public class ModuleDefinition {

        protected YetaWFManager Manager { get { return YetaWFManager.Manager; } }

        public string Title { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DefaultViewName { get; set; }
        public string CssClass { get; set; }
        public bool UsePartialFormCss { get; set; } = true;
        public bool ShowHelp { get; set; }
        public bool ShowTitle { get; set; } = true;
        public bool WantSearch { get; set; } = true;
        public bool ShowFormButtons { get; set; } = true;

        public Guid PermanentGuid { get { return GetPermanentGuid(GetType()); } }
        public Guid ModuleGuid { get { return PermanentGuid; } }
        public string ModulePermanentUrl { get { return "/!Mod/" + PermanentGuid.ToString(); } }

        public static Guid GetPermanentGuid(Type type) {
            return type.GetCustomAttribute<ModuleGuidAttribute>()?.Value ?? throw new InternalError("{0} has no module guid", type.FullName);
        }
        /// <summary>The folder that holds a module's files (e.g. uploaded images).</summary>
        public static string GetModuleDataFolder(Guid moduleGuid) {
            return Path.Combine(YetaWFManager.DataFolder, "ModuleData", moduleGuid.ToString());
        }

        public virtual IModuleDefinitionIO GetDataProvider() { return null; }
        public virtual YetaWF.Core.DataProvider.DataProviderImpl GetConfigDataProvider() { return null; }

        public virtual SerializableList<AllowedRole> DefaultAllowedRoles { get { return UserLevel_DefaultAllowedRoles; } }
        public SerializableList<AllowedRole> AnonymousLevel_DefaultAllowedRoles { get { return Roles(Resource.AnonymousLevel); } }
        public SerializableList<AllowedRole> UserLevel_DefaultAllowedRoles { get { return Roles(Resource.UserLevel); } }
        public SerializableList<AllowedRole> AdministratorLevel_DefaultAllowedRoles { get { return Roles(Resource.AdministratorLevel); } }
        public SerializableList<AllowedRole> SuperuserLevel_DefaultAllowedRoles { get { return Roles(Resource.SuperuserLevel); } }
        private static SerializableList<AllowedRole> Roles(string level) { return new SerializableList<AllowedRole> { new AllowedRole(level) }; }

        public virtual List<RoleDefinition> ExtraRoles { get { return new List<RoleDefinition>(); } }

        /// <summary>Whether the current user may view this module.</summary>
        public bool IsAuthorizedToView() {
            System.Security.Claims.ClaimsPrincipal user = YetaWFManager.HaveManager ? Manager.User : null;
            return DefaultAllowedRoles.Any(r => Resource.HasRole(user, r.RoleName));
        }
        /// <summary>Whether the current user holds the named extra permission of this module.</summary>
        public bool IsAuthorized(string extraRole) {
            // The extra permission's name is ignored in this stub, and only administrators pass,
            // unlike YetaWF, which checks the roles granted that permission in the module's
            // settings.
            return YetaWFManager.HaveManager && Resource.HasRole(Manager.User, Resource.AdministratorLevel);
        }

        public virtual Task<MenuList> GetModuleMenuListAsync(ModuleAction.RenderModeEnum renderMode, ModuleAction.ActionLocationEnum location) {
            return Task.FromResult(new MenuList { RenderMode = renderMode });
        }

        /// <summary>URL of an icon shipped with the module's package.</summary>
        public Task<string> CustomIconAsync(string name) {
            return Task.FromResult(Skins.SkinImages.PackageIconUrl(Package.GetPackageFromType(GetType()), name));
        }
    }

    public class ModuleAction {

        [Flags]
        public enum ActionStyleEnum { Normal = 0, Popup = 1, PopupEdit = 2, NewWindow = 4, Nothing = 8, Post = 16, Forms = 32, ConfirmationNeeded = 64, Login = 128 }
        public enum ActionCategoryEnum { Unknown = 0, View = 1, Update = 2, Edit = 3, Delete = 4, Modify = 5 }
        public enum ActionModeEnum { Any = 0, View = 1, Edit = 2 }
        [Flags]
        public enum ActionLocationEnum { NoNavigation = 0, MainMenu = 1, ModuleLinks = 2, ModuleMenu = 4, GridLinks = 8, OnlyInGrid = 16, ListLinks = 32, Any = MainMenu | ModuleLinks | ModuleMenu | GridLinks | ListLinks }
        public enum RenderModeEnum { Normal = 0, IconsOnly = 1, LinksOnly = 2, LinkAndIcon = 3 }

        public ModuleAction() { }
        public ModuleAction(ModuleDefinition module) { Module = module; }

        public ModuleDefinition Module { get; }
        public string Url { get; set; }
        public object QueryArgs { get; set; }
        public string Image { get; set; }
        public string LinkText { get; set; }
        public string MenuText { get; set; }
        public string Tooltip { get; set; }
        public string Legend { get; set; }
        public ActionStyleEnum Style { get; set; }
        public ActionCategoryEnum Category { get; set; }
        public ActionModeEnum Mode { get; set; }
        public ActionLocationEnum Location { get; set; }
        public RenderModeEnum RenderAs { get; set; }
        public bool SaveReturnUrl { get; set; }
        public bool NeedsModuleContext { get; set; }
        public string ConfirmationText { get; set; }
        public string PleaseWaitText { get; set; }

        /// <summary>The full URL with query arguments (and the module's guid when the action needs its context).</summary>
        public string GetCompleteUrl() {
            string query = Support.Utility.FormatQueryArgs(QueryArgs);
            if (NeedsModuleContext && Module != null)
                query = string.IsNullOrEmpty(query) ? $"ModuleGuid={Module.ModuleGuid}" : query + $"&ModuleGuid={Module.ModuleGuid}";
            if (string.IsNullOrEmpty(query)) return Url;
            return Url + (Url.Contains('?') ? "&" : "?") + query;
        }
    }

    public class MenuList : List<ModuleAction> {
        public ModuleAction.RenderModeEnum RenderMode { get; set; }
        /// <summary>Adds an action; a null action (not authorized) is skipped.</summary>
        public void New(ModuleAction action, ModuleAction.ActionLocationEnum location = ModuleAction.ActionLocationEnum.Any) {
            // The location argument is ignored in this stub, so every action that is not null is
            // added, unlike YetaWF, which adds an action only when its Location matches the
            // requested location.
            if (action != null) Add(action);
        }
    }
}

namespace YetaWF.DataProvider {
    /// <summary>Stores module definitions; the stand-in takes module settings from the site's settings file.</summary>
    public class ModuleDefinitionDataProvider<KEYTYPE, OBJTYPE> : YetaWF.Core.Modules.IModuleDefinitionIO {
        /// <summary>
        /// Install, uninstall, site data, export, import and localization do nothing in this stub
        /// and report success, unlike YetaWF's module data provider, which creates and removes the
        /// stored module data.
        /// </summary>
        public Task<bool> IsInstalledAsync() { return Task.FromResult(true); }
        public Task<bool> InstallModelAsync(List<string> errorList) { return Task.FromResult(true); }
        public Task<bool> UninstallModelAsync(List<string> errorList) { return Task.FromResult(true); }
        public Task AddSiteDataAsync() { return Task.CompletedTask; }
        public Task RemoveSiteDataAsync() { return Task.CompletedTask; }
        public Task<YetaWF.Core.DataProvider.DataProviderExportChunk> ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return Task.FromResult(new YetaWF.Core.DataProvider.DataProviderExportChunk()); }
        public Task ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { return Task.CompletedTask; }
        public Task LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) { return Task.CompletedTask; }
    }
}
