/*
 * Drives the module's settings page over HTTP as the signed-in administrator and checks each
 * outcome twice: in the rendered HTML and in the stored configuration, which is read back inside
 * the site's own context. All three tests use the one shared site of the "Site" collection, so the
 * values saved here remain in its data folder for the other test classes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;

namespace DBBackupRestore.Tests {

    [Collection("Site")]
    public class SettingsTests {
        private readonly SiteFixture Site;
        public SettingsTests(SiteFixture site) { Site = site; }

        /// <summary>
        /// Builds a full settings form post in which only the account key, token and Linux pg_dump
        /// path vary, so each test changes one thing. "/bin/sh" is passed where a test needs the
        /// path check to pass, because it is a file that exists on the machine.
        /// </summary>
        private static Dictionary<string, string> Form(string key, string token, string pgDump) {
            return new Dictionary<string, string> {
                { "AuthKey", key }, { "Token", token }, { "SQLBackupQuery", "BACKUP DATABASE [{Database}] TO DISK = '{FileName}'" },
                { "SQLTempFolder", "/tmp" }, { "PostgresPgDumpLinux", pgDump }, { "PostgresPgDumpArguments", "-f \"{FileName}\" {Database}" },
                { "MySQLDumpLinux", "" }, { "MySQLDumpArguments", "" }, { "VerboseLogs", "false" }, { "__returnUrl", "/" },
            };
        }

        [Fact]
        public async Task SettingsShowDefaultsAndSaveKeyAndToken() {
            HttpClient client = await Site.AdminClientAsync();
            string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(ConfigModule)));
            Assert.Equal("BACKUP DATABASE [{Database}] TO DISK = '{FileName}'", SiteFixture.InputValue(page, "SQLBackupQuery"));
            Assert.Equal("/usr/bin/pg_dump", SiteFixture.InputValue(page, "PostgresPgDumpLinux"));

            HttpResponseMessage resp = await SiteFixture.PostFormAsync(client, "/Alnonix_DBBackupRestore/ConfigModule/Config_Partial", Form("KEY-1", "TOKEN-1", "/bin/sh"));
            Assert.Contains("ubackup settings saved", await resp.Content.ReadAsStringAsync());
            // The stored values are read through the data provider inside the site, not from the
            // page, so the assertions show that the save reached storage.
            Config config = await SiteFixture.InSiteAsync(() => ConfigDataProvider.GetConfigAsync());
            Assert.Equal("KEY-1", config.AuthKey);
            Assert.Equal("TOKEN-1", config.Token);
            Assert.Equal("/bin/sh", config.PostgresPgDumpLinux);
            // Reloading the page confirms that the saved key is rendered back into the form.
            page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(ConfigModule)));
            Assert.Equal("KEY-1", SiteFixture.InputValue(page, "AuthKey"));
        }

        [Fact]
        public async Task SettingsRefuseEmptyKeyAndMissingDumpPath() {
            HttpClient client = await Site.AdminClientAsync();
            // The first post has an empty AuthKey and the second a pg_dump path that does not
            // exist; each refusal is found in the returned partial HTML.
            string html = await (await SiteFixture.PostFormAsync(client, "/Alnonix_DBBackupRestore/ConfigModule/Config_Partial", Form("", "T", "/bin/sh"))).Content.ReadAsStringAsync();
            Assert.Contains("The Account Key field is required", html);
            html = await (await SiteFixture.PostFormAsync(client, "/Alnonix_DBBackupRestore/ConfigModule/Config_Partial", Form("K", "T", "/no/such/pg_dump"))).Content.ReadAsStringAsync();
            Assert.Contains("The pg_dump utility is not located at /no/such/pg_dump", html);
        }

        [Fact]
        public async Task StatusShowsVersionAndPlatform() {
            HttpClient client = await Site.AdminClientAsync();
            string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(StatusModule)));
            Assert.Contains(Alnonix.Modules.DBBackupRestore.Controllers.AreaRegistration.CurrentPackage.Version, page);
            // The page is HTML-decoded first because the OS description may contain characters
            // that the page writes as entities.
            Assert.Contains(System.Runtime.InteropServices.RuntimeInformation.OSDescription, System.Net.WebUtility.HtmlDecode(page));
        }
    }
}
