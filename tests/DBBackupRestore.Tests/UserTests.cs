/*
 * Runs registration, redirect and access tests against the shared site. Tests that need an empty
 * user store delete all users through the identity data provider inside the site context, and the
 * administrator is registered again before later tests need it, either by the test itself or
 * through AdminClientAsync. Helpers read a redirect target and the validation text of a single
 * form row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using YetaWF.Modules.Identity.DataProvider;
using YetaWF.Modules.Identity.Modules;

namespace DBBackupRestore.Tests {

    /// <summary>Register, Redirect User and who may use what. The site's data folder is shared by all tests,
    /// so a test needing "no user yet" removes the user records first and ends with the administrator registered again.</summary>
    [Collection("Site")]
    public class UserTests {
        private readonly SiteFixture Site;
        public UserTests(SiteFixture site) { Site = site; }

        private const string RegisterPost = "/Alnonix_DBBackupRestore/RegisterModule/Register_Partial";

        /// <summary>
        /// Removes each fetched user by id; the true result exists only because InSiteAsync needs a
        /// value.
        /// </summary>
        private static Task RemoveUsersAsync() {
            return SiteFixture.InSiteAsync(async () => {
                using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider())
                    foreach (UserDefinition u in (await userDP.GetItemsAsync(0, 0)).Data)
                        await userDP.RemoveItemAsync(u.UserId);
                return true;
            });
        }
        private static Task<List<UserDefinition>> UsersAsync() {
            return SiteFixture.InSiteAsync(async () => {
                using (UserDefinitionDataProvider userDP = new UserDefinitionDataProvider())
                    return (await userDP.GetItemsAsync(0, 0)).Data.ToList();
            });
        }
        private static Dictionary<string, string> Form(string name, string email, string password, string confirm) {
            return new Dictionary<string, string> { { "UserName", name }, { "Email", email }, { "Password", password }, { "ConfirmPassword", confirm }, { "__returnUrl", "/" } };
        }
        /// <summary>
        /// Asserts a 302 and returns the Location exactly as sent, which is a relative URL in these
        /// tests.
        /// </summary>
        private static async Task<string> LocationAsync(HttpClient client, string url) {
            HttpResponseMessage resp = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
            return resp.Headers.Location.ToString();
        }
        /// <summary>The validation messages shown under a field.</summary>
        private static string FieldErrors(string html, string field) {
            // Finds the row by class "t_row t_" plus the lower-cased field (UserName gives
            // t_username) and cuts it at the next row or the page end. It returns the decoded text
            // from the first validation error onward, or "" when the row has none.
            int start = html.IndexOf($"class='t_row t_{field.ToLower()}'");
            Assert.True(start >= 0, field);
            int end = html.IndexOf("class='t_row ", start + 1);
            string row = html.Substring(start, (end < 0 ? html.Length : end) - start);
            int err = row.IndexOf("field-validation-error");
            return err < 0 ? "" : WebUtility.HtmlDecode(row.Substring(err));
        }

        [Fact]
        public async Task RegisterCreatesTheFirstAdministratorSignsInThenRedirectsFurtherAttempts() {
            // Starting with no users keeps the register page open.
            await RemoveUsersAsync();
            HttpClient client = Site.NewClient();
            string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(RegisterModule)));
            // The user name comes prefilled as "admin".
            Assert.Equal("admin", SiteFixture.InputValue(page, "UserName"));

            HttpResponseMessage resp = await SiteFixture.PostFormAsync(client, RegisterPost, Form(SiteFixture.AdminName, "admin@example.com", SiteFixture.AdminPassword, SiteFixture.AdminPassword));
            Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
            Assert.Equal("/", resp.Headers.Location.ToString());
            // Exactly one user exists, approved and holding the administrator role.
            UserDefinition user = Assert.Single(await UsersAsync());
            Assert.Equal(SiteFixture.AdminName, user.UserName);
            Assert.Equal(UserStatusEnum.Approved, user.UserStatus);
            Assert.Contains(user.RolesList, r => r.RoleId == YetaWF.Core.Identity.Resource.AdministratorRoleId);
            // signed in: an administrator-level page opens
            resp = await client.GetAsync(SiteFixture.ModuleUrl(typeof(StatusModule)));
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Contains("class='t_user'>admin<", await resp.Content.ReadAsStringAsync());

            // with a user there, the page and the post (even a valid one) go to "/" and nobody is added
            HttpClient other = Site.NewClient();
            // A new client has no cookie, and once a user exists the register page redirects to
            // "/".
            Assert.Equal("/", await LocationAsync(other, SiteFixture.ModuleUrl(typeof(RegisterModule))));
            resp = await SiteFixture.PostFormAsync(other, RegisterPost, Form("second", "second@example.com", "Second#Pass1", "Second#Pass1"));
            Assert.Equal("/", resp.Headers.Location.ToString());
            // No cookie is set, so nobody is signed in, and the user count stays at one.
            Assert.False(resp.Headers.Contains("Set-Cookie"));
            Assert.Single(await UsersAsync());
        }

        [Fact]
        public async Task RegisterRefusesMissingFieldsBadEmailMismatchAndWeakPassword() {
            await RemoveUsersAsync();
            // Every post here is refused and the store stays empty, so the finally block registers
            // the administrator again.
            try {
                HttpClient client = Site.NewClient();
                string html = await (await SiteFixture.PostFormAsync(client, RegisterPost, Form("", "", "", ""))).Content.ReadAsStringAsync();
                Assert.Contains("The User Name field is required", FieldErrors(html, "UserName"));
                Assert.Contains("The Email Address field is required", FieldErrors(html, "Email"));
                Assert.Contains("The Password field is required", FieldErrors(html, "Password"));
                Assert.Contains("The Password Confirmation field is required", FieldErrors(html, "ConfirmPassword"));

                // A bad email and a mismatched confirmation in one post each report on their own
                // field.
                html = await (await SiteFixture.PostFormAsync(client, RegisterPost, Form("admin", "not-an-email", "Admin#Pass1", "Admin#Pass2"))).Content.ReadAsStringAsync();
                Assert.Contains("The email address 'not-an-email' is invalid", FieldErrors(html, "Email"));
                Assert.Contains("The password confirmation doesn't match the password entered", FieldErrors(html, "ConfirmPassword"));

                // every password rule the user manager applies is listed on User Name
                html = await (await SiteFixture.PostFormAsync(client, RegisterPost, Form("admin", "admin@example.com", "abc", "abc"))).Content.ReadAsStringAsync();
                // Password rule failures are listed under UserName, not Password.
                string errors = FieldErrors(html, "UserName");
                Assert.Contains("Passwords must be at least 6 characters.", errors);
                Assert.Contains("Passwords must have at least one non alphanumeric character.", errors);
                Assert.Contains("Passwords must have at least one digit ('0'-'9').", errors);
                Assert.Contains("Passwords must have at least one uppercase ('A'-'Z').", errors);
                // The refused form keeps the email that was entered.
                Assert.Contains("name='Email' id='Email' value='admin@example.com'", html);
                Assert.Empty(await UsersAsync());
            } finally {
                await Site.AdminClientAsync();
            }
        }

        [Fact]
        public async Task RedirectUserSendsVisitorsToRegisterLoginOrUserPageAndRendersNothingWhenUnset() {
            string redirect = SiteFixture.ModuleUrl(typeof(RedirectUserModule));
            await RemoveUsersAsync();
            // With no users, the redirect module sends visitors to the register page.
            Assert.Equal(SiteFixture.ModuleUrl(typeof(RegisterModule)), await LocationAsync(Site.NewClient(), redirect));

            HttpClient admin = await Site.AdminClientAsync();
            // Once registered, an anonymous client is sent to login and the signed-in
            // administrator to the browse page.
            Assert.Equal(SiteFixture.ModuleUrl(typeof(LoginModule)), await LocationAsync(Site.NewClient(), redirect));
            Assert.Equal(SiteFixture.ModuleUrl(typeof(BrowseServerModule)), await LocationAsync(admin, redirect));

            IConfiguration config = Site.Factory.Services.GetRequiredService<IConfiguration>();
            string userUrl = config["ModuleSettings:RedirectUserModule:UserUrl"];
            // The setting is changed at runtime through the site's IConfiguration. With it empty,
            // the module renders a page holding the nav instead of redirecting, and the finally
            // block restores the old value for the other tests.
            config["ModuleSettings:RedirectUserModule:UserUrl"] = "";
            try {
                HttpResponseMessage resp = await admin.GetAsync(redirect);
                Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
                Assert.Contains("<nav class='t_nav'>", await resp.Content.ReadAsStringAsync());
            } finally {
                config["ModuleSettings:RedirectUserModule:UserUrl"] = userUrl;
            }
        }

        [Fact]
        public async Task AnonymousVisitorsAreSentToLoginOrRefusedWhileTheAdministratorMayUseAll() {
            // An administrator must exist, or anonymous visitors would be sent to register instead
            // of login.
            await Site.AdminClientAsync();
            HttpClient anon = Site.NewClient();
            string login = SiteFixture.ModuleUrl(typeof(LoginModule)) + "?returnUrl=";
            string browse = SiteFixture.ModuleUrl(typeof(BrowseServerModule));
            // A page request goes to login with returnUrl set to the escaped page URL.
            Assert.Equal(login + System.Uri.EscapeDataString(browse), await LocationAsync(anon, browse));
            // [Permission] and [ResourceAuthorize] actions
            HttpResponseMessage resp = await anon.PostAsync("/Alnonix_DBBackupRestore/BrowseServerModule/Remove?name=x", null);
            // Only the start is compared because returnUrl differs for posts.
            Assert.StartsWith(login, resp.Headers.Location.ToString());
            resp = await anon.PostAsync("/Alnonix_DBBackupRestore/RestoreFile/RemoveRestoreFile?fileName=x", null);
            Assert.StartsWith(login, resp.Headers.Location.ToString());
            // Manager.NeedUser()
            resp = await SiteFixture.PostFormAsync(anon, "/Alnonix_DBBackupRestore/ListOfEmailAddresses/ResendOptinMessage", new Dictionary<string, string> { { "emailAddress", "a@example.com" } });
            // This action answers with a message in the body rather than a redirect.
            Assert.Contains("You must be logged on to use this function", await resp.Content.ReadAsStringAsync());
            // the administrator holds every level, superuser included
            HttpClient admin = await Site.AdminClientAsync();
            // The administrator can open both the restore editor and the browse page.
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(SiteFixture.ModuleUrl(typeof(EditRestoreModule)))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(browse)).StatusCode);
        }
    }
}
