// Stand-in for the host's sign-in (YetaWF.Core.Identity, YetaWF.Modules.Identity.*): users in the file store,
// ASP.NET Core Identity's UserManager over them, cookie sign-in. The site has one role, Administrator, holding every level.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Support;
using YetaWF.Modules.Identity.DataProvider;

namespace YetaWF.Core.Identity {

    public interface IResource {
        int GetAdministratorRoleId();
    }

    /// <summary>Role levels and the user's roles.</summary>
    public class Resource : IResource {
        public const string AnonymousLevel = "Anonymous";
        public const string UserLevel = "User";
        public const string AdministratorLevel = "Administrator";
        public const string SuperuserLevel = "Superuser";
        public const int AdministratorRoleId = 1;
        public const string AdministratorRoleName = "Administrator";

        public static IResource ResourceAccess { get; } = new Resource();
        public int GetAdministratorRoleId() { return AdministratorRoleId; }

        /// <summary>Whether the user holds the level or named resource: anonymous always, user when signed in, anything else with the Administrator role.</summary>
        public static bool HasRole(ClaimsPrincipal user, string level) {
            if (level == AnonymousLevel) return true;
            if (user?.Identity?.IsAuthenticated != true) return false;
            if (level == UserLevel) return true;
            return user.IsInRole(AdministratorRoleName);
        }
    }
}

namespace YetaWF.Modules.Identity.DataProvider {

    public enum UserStatusEnum { NeedApproval = 0, NeedValidation = 1, Approved = 2, Rejected = 3, Suspended = 4 }

    public class Role {
        public int RoleId { get; set; }
    }

    public class UserDefinition {
        [Data_PrimaryKey, Data_Identity]
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public UserStatusEnum UserStatus { get; set; }
        public string RegistrationIP { get; set; }
        public string PasswordHash { get; set; }
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public List<Role> RolesList { get; set; } = new List<Role>();
    }

    /// <summary>The site's users, kept in the file store.</summary>
    public class UserDefinitionDataProvider : IDisposable {
        private readonly YetaWF.DataProvider.FileDataProvider<int, UserDefinition> DataProvider =
            new YetaWF.DataProvider.FileDataProvider<int, UserDefinition>(new Dictionary<string, object> { { "Dataset", "YetaWF_Identity_Users" } });

        public Task<DataProviderGetRecords<UserDefinition>> GetItemsAsync(int skip, int take, List<DataProviderSortInfo> sort = null, List<DataProviderFilterInfo> filters = null) {
            return DataProvider.GetRecordsAsync(skip, take, sort, filters);
        }
        public Task<UserDefinition> GetItemAsync(List<DataProviderFilterInfo> filters) { return DataProvider.GetOneRecordAsync(filters); }
        public Task<UserDefinition> GetItemAsync(int userId) { return DataProvider.GetAsync(userId); }
        public Task<bool> AddItemAsync(UserDefinition user) { return DataProvider.AddAsync(user); }
        public Task<UpdateStatusEnum> UpdateItemAsync(UserDefinition user) { return DataProvider.UpdateAsync(user.UserId, user.UserId, user); }
        public Task<bool> RemoveItemAsync(int userId) { return DataProvider.RemoveAsync(userId); }
        public void Dispose() { }
    }

    /// <summary>The login settings (the stand-in has none of its own).</summary>
    public class LoginConfigDataProvider : DataProviderImpl {
        public LoginConfigDataProvider() : base(YetaWFManager.Manager.CurrentSite.Identity) { }
    }

    /// <summary>ASP.NET Core Identity's user store over the file store.</summary>
    public class UserStore : IUserPasswordStore<UserDefinition> {
        private readonly UserDefinitionDataProvider DP = new UserDefinitionDataProvider();

        public async Task<IdentityResult> CreateAsync(UserDefinition user, CancellationToken token) {
            return await DP.AddItemAsync(user) ? IdentityResult.Success : IdentityResult.Failed(new IdentityError { Description = "The user could not be added" });
        }
        public async Task<IdentityResult> UpdateAsync(UserDefinition user, CancellationToken token) {
            return await DP.UpdateItemAsync(user) == UpdateStatusEnum.OK ? IdentityResult.Success : IdentityResult.Failed(new IdentityError { Description = "The user could not be updated" });
        }
        public async Task<IdentityResult> DeleteAsync(UserDefinition user, CancellationToken token) {
            await DP.RemoveItemAsync(user.UserId);
            return IdentityResult.Success;
        }
        public Task<UserDefinition> FindByIdAsync(string userId, CancellationToken token) { return DP.GetItemAsync(int.Parse(userId)); }
        /// <summary>
        /// UserManager passes this method the normalized name, which is upper-cased by default.
        /// This stub stores no normalized name, so it reads every user and compares UserName
        /// ignoring case to get the same match.
        /// </summary>
        public async Task<UserDefinition> FindByNameAsync(string normalizedUserName, CancellationToken token) {
            return (await DP.GetItemsAsync(0, 0)).Data.FirstOrDefault(u => string.Equals(u.UserName, normalizedUserName, StringComparison.OrdinalIgnoreCase));
        }
        public Task<string> GetNormalizedUserNameAsync(UserDefinition user, CancellationToken token) { return Task.FromResult(user.UserName?.ToUpperInvariant()); }
        public Task<string> GetUserIdAsync(UserDefinition user, CancellationToken token) { return Task.FromResult(user.UserId.ToString()); }
        public Task<string> GetUserNameAsync(UserDefinition user, CancellationToken token) { return Task.FromResult(user.UserName); }
        /// <summary>
        /// ASP.NET Core Identity's UserManager calls this on create and update and expects the
        /// store to keep the normalized name. The stub ignores the value, and
        /// GetNormalizedUserNameAsync works it out again from UserName each time.
        /// </summary>
        public Task SetNormalizedUserNameAsync(UserDefinition user, string normalizedName, CancellationToken token) { return Task.CompletedTask; }
        public Task SetUserNameAsync(UserDefinition user, string userName, CancellationToken token) { user.UserName = userName; return Task.CompletedTask; }
        public Task SetPasswordHashAsync(UserDefinition user, string passwordHash, CancellationToken token) { user.PasswordHash = passwordHash; return Task.CompletedTask; }
        public Task<string> GetPasswordHashAsync(UserDefinition user, CancellationToken token) { return Task.FromResult(user.PasswordHash); }
        public Task<bool> HasPasswordAsync(UserDefinition user, CancellationToken token) { return Task.FromResult(user.PasswordHash != null); }
        public void Dispose() { }
    }
}

namespace YetaWF.Modules.Identity.Support {
    public static class Managers {
        public static UserManager<UserDefinition> GetUserManager() {
            return YetaWFManager.Manager.CurrentContext.RequestServices.GetRequiredService<UserManager<UserDefinition>>();
        }
    }
}

namespace YetaWF.Modules.Identity.Models {
    /// <summary>The login form.</summary>
    public class LoginModel {
        [YetaWF.Core.Models.Attributes.Caption("User Name"), YetaWF.Core.Models.Attributes.UIHint("Text40"), YetaWF.Core.Models.Attributes.Required]
        public string UserName { get; set; }
        [YetaWF.Core.Models.Attributes.Caption("Password"), YetaWF.Core.Models.Attributes.UIHint("Password20"), YetaWF.Core.Models.Attributes.Required]
        public string Password { get; set; }
        [YetaWF.Core.Models.Attributes.UIHint("Hidden")]
        public string ReturnUrl { get; set; }
    }
}

namespace YetaWF.Modules.Identity.Modules {
    [YetaWF.Core.Modules.ModuleGuid("{5b9d2b9e-57b1-4a8e-9d4f-3c5a1c0d7e21}")]
    public class LoginModule : YetaWF.Core.Modules.ModuleDefinition {
        public LoginModule() {
            Title = "Login";
            Name = "Login";
            DefaultViewName = YetaWF.Core.Modules.StandardViews.Edit;
        }
        public override YetaWF.Core.Serializers.SerializableList<YetaWF.Core.Modules.AllowedRole> DefaultAllowedRoles { get { return AnonymousLevel_DefaultAllowedRoles; } }
    }
}

namespace YetaWF.Modules.Identity.Controllers {
    using YetaWF.Core.Controllers;
    using YetaWF.Core.Models.Attributes;
    using YetaWF.Modules.Identity.Models;
    using YetaWF.Modules.Identity.Modules;
    using YetaWF.Modules.Identity.Support;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>Signs users in and out (cookie sign-in) and serves the login form at the site's LoginUrl.</summary>
    public class LoginModuleController : ControllerImpl<LoginModule> {

        public static async Task UserLoginAsync(UserDefinition user, bool rememberme) {
            List<Claim> claims = new List<Claim> {
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            };
            if (user.RolesList.Any(r => r.RoleId == YetaWF.Core.Identity.Resource.AdministratorRoleId))
                claims.Add(new Claim(ClaimTypes.Role, YetaWF.Core.Identity.Resource.AdministratorRoleName));
            ClaimsPrincipal principal = new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
            Microsoft.AspNetCore.Http.HttpContext context = YetaWFManager.Manager.CurrentContext;
            await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, new AuthenticationProperties { IsPersistent = rememberme });
            context.User = principal;
        }

        [AllowGet]
        public ActionResult Login(string returnUrl) {
            return View(new LoginModel { ReturnUrl = returnUrl });
        }

        [AllowPost]
        public async Task<ActionResult> Login_Partial(LoginModel model) {
            if (!ModelState.IsValid) return PartialView(model);
            UserManager<UserDefinition> userManager = Managers.GetUserManager();
            UserDefinition user = await userManager.FindByNameAsync(model.UserName);
            if (user == null || user.UserStatus != UserStatusEnum.Approved || !await userManager.CheckPasswordAsync(user, model.Password)) {
                ModelState.AddModelError(nameof(LoginModel.UserName), "Invalid user name or password");
                return PartialView(model);
            }
            await UserLoginAsync(user, false);
            string next = !string.IsNullOrWhiteSpace(model.ReturnUrl) && model.ReturnUrl.StartsWith("/") && !model.ReturnUrl.StartsWith("//") ? model.ReturnUrl : "/";
            return RedirectToUrl(next);
        }
    }
}
