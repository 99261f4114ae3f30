/*
 * Provides first-account registration: the form is offered only while the user store is empty, and
 * the account it creates is approved, given the administrator role and signed in. The GET action
 * shows the form prefilled with the user name "admin" and redirects to "/" once any user exists,
 * unless in edit mode. The POST action repeats the empty-store check and validates the model. It
 * then rejects an email already on file, creates the user with the password through the identity
 * user manager, logs the user in and finishes with a forced redirect to "/". The nested model's
 * attributes carry the form's validation rules.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using YetaWF.Core;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Identity;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Views.Shared;
using YetaWF.Modules.Identity.DataProvider;
using YetaWF.Modules.Identity.Models;
using YetaWF.Modules.Identity.Support;
using YetaWF.Core.Localize;
using YetaWF.Modules.Identity.Modules;
using YetaWF.Modules.Identity.Controllers;
using YetaWF.Core.Support;
using Alnonix.Modules.DBBackupRestore.Modules;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class RegisterModuleController : ControllerImpl<RegisterModule> {

        public RegisterModuleController() { }

        [AllowGet]
        public async Task<ActionResult> Register(bool closeOnLogin = false) {
            // In edit mode the user check is skipped, so the form is shown even when users already
            // exist.
            if (!Manager.EditMode) {
                using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider()) {
                    DataProviderGetRecords<UserDefinition> userRecs = await userDP.GetItemsAsync(0, 1);
                    if (userRecs.Total > 0)
                        return RedirectToUrl("/");
                }
            }
            RegisterModel model = new RegisterModel() {
                UserName = "admin",
            };
            return View(model);
        }

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> Register_Partial(RegisterModel model) {
            // The check is repeated on post because the GET check does not cover a post sent after
            // a user was created; without it a further administrator account could be registered.
            using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider()) {
                DataProviderGetRecords<UserDefinition> userRecs = await userDP.GetItemsAsync(0, 1);
                if (userRecs.Total > 0)
                    return RedirectToUrl("/");
            }
            if (!ModelState.IsValid)
                return PartialView(model);

            UserDefinition user = new UserDefinition {
                UserName = model.UserName,
                Email = model.Email,
                UserStatus = UserStatusEnum.Approved,
                RegistrationIP = Manager.UserHostAddress,
            };
            // Every account created here receives the administrator role id.
            user.RolesList.Add(new Role { RoleId = Resource.ResourceAccess.GetAdministratorRoleId() });
            using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider()) {
                List<DataProviderFilterInfo>? filters = null;
                // Looks for an existing user whose Email equals the entered address; a match
                // attaches an error to the Email field and returns the form unchanged.
                filters = DataProviderFilterInfo.Join(filters, new DataProviderFilterInfo { Field = nameof(UserDefinition.Email), Operator = "==", Value = user.Email });
                if (await userDP.GetItemAsync(filters) != null) {
                    ModelState.AddModelError(nameof(RegisterModel.Email), this.__ResStr("emailUsed", "An account with email address {0} already exists.", user.Email));
                    return PartialView(model);
                }
            }
            // The password is handed to the user manager separately from the user record. Any
            // identity errors are all attached to the UserName field, whatever their cause.
            IdentityResult result = await Managers.GetUserManager().CreateAsync(user, model.Password);
            if (!result.Succeeded) {
                foreach (IdentityError err in result.Errors) {
                    ModelState.AddModelError(nameof(RegisterModel.UserName), err.Description);
                }
                return PartialView(model);
            }
            // Sign-in happens only after creation succeeded, so the forced redirect to "/" is made
            // as the new user.
            await LoginModuleController.UserLoginAsync(user, true);
            return FormProcessed(model, this.__ResStr("okRegText", "Your account has been successfully registered"), this.__ResStr("okRegTitle", "Welcome!"),
                     NextPage: "/", ForceRedirect: true
                     );
        }

        /// <summary>
        /// Posted form model; its attributes supply required checks, length limits of 100, user
        /// name and email validation, and trimming on the class and the text fields.
        /// </summary>
        [Trim]
        public class RegisterModel {
            [Required]
            [Caption("User Name"), Description("Enter your user name to register")]
            [Trim]
            [UIHint("Text40"), StringLength(100)]
            [UserNameValidation]
            public string UserName { get; set; } = null!;

            [Caption("Email Address"), Description("Enter your email address to register - This email address is used for password recovery")]
            [Required]
            [Trim]
            [UIHint("Email"), StringLength(100)]
            [EmailValidation]
            public string Email { get; set; }= null!;

            /// <summary>
            /// Unlike the name and email fields, the password fields carry no Trim attribute, so
            /// leading and trailing spaces stay as entered.
            /// </summary>
            [Caption("Password"), Description("Enter your desired password")]
            [Required]
            [UIHint("Password20"), StringLength(100)]
            public string Password { get; set; } = null!;

            [Caption("Password Confirmation"), Description("Enter your password again to confirm")]
            [Required]
            [UIHint("Password20"), StringLength(100)]
            [SameAs(nameof(Password), ErrorMessage = "The password confirmation doesn't match the password entered")]
            public string ConfirmPassword { get; set; } = null!;
        }

    }
}
