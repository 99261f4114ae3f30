/*
 * Checks the skin logo end to end. A PNG is uploaded through the skin settings form, and the test
 * then verifies where the file lands under the data folder, the URL pushed to the skin's own
 * settings, that pages show it and the file handler serves it, and that re-saving keeps it while
 * clearing removes it. A second test checks that image names pointing outside the module's data
 * folder get 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;
using YetaWF.Core.Modules;

namespace DBBackupRestore.Tests {

    [Collection("Site")]
    public class SkinLogoTests {
        private readonly SiteFixture Site;
        public SkinLogoTests(SiteFixture site) { Site = site; }

        private const string SaveUrl = "/Alnonix_DBBackupRestore/SkinConfigModule/SkinConfig_Partial";
        // a 1x1 PNG
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        /// <summary>
        /// Logo carries the current stored value, and the upload goes in Logo__upload with a file
        /// name. Logo__clear=true asks for removal, while a null upload with clear false re-saves
        /// unchanged.
        /// </summary>
        private static Task<HttpResponseMessage> SaveAsync(HttpClient client, string logo, byte[] upload, bool clear) {
            MultipartFormDataContent content = new MultipartFormDataContent {
                { new StringContent(logo), "Logo" }, { new StringContent(Guid.Empty.ToString()), "Logo_Guid" }, { new StringContent("/"), "__returnUrl" },
            };
            if (upload != null) content.Add(new ByteArrayContent(upload), "Logo__upload", "logo.png");
            if (clear) content.Add(new StringContent("true"), "Logo__clear");
            return client.PostAsync(SaveUrl, content);
        }
        /// <summary>
        /// Reads the logo from the skin's own settings provider, not the module's SkinConfig, to
        /// show that the save was pushed to the skin.
        /// </summary>
        private static Task<string> SkinLogoAsync() {
            return SiteFixture.InSiteAsync(async () => {
                using (Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider dp = new Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider())
                    return (await dp.GetItemAsync()).Logo;
            });
        }
        private static string PageLogo(string html) {
            // Relies on the skin rendering the logo as an img with class t_logo in single quotes;
            // returns null when the page has no logo.
            Match m = Regex.Match(html, "<img class='t_logo' src='([^']*)'");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        [Fact]
        public async Task UploadedLogoIsStoredPushedToTheSkinShownAndCleared() {
            HttpClient client = await Site.AdminClientAsync();
            Assert.Contains("name='Logo__upload'", await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(SkinConfigModule))));
            Assert.Contains("skin settings saved", await (await SaveAsync(client, "", Png, false)).Content.ReadAsStringAsync());

            SkinConfig config = await SiteFixture.InSiteAsync(() => SkinConfigDataProvider.GetConfigAsync());
            // The stored value has the form "module GUID,Logo,file name", and the third part names
            // the file under DataFolder/ModuleData/<GUID>/Logo.
            string[] parts = config.Logo.Split(',');
            Guid moduleGuid = ModuleDefinition.GetPermanentGuid(typeof(SkinConfigModule));
            Assert.Equal(new[] { moduleGuid.ToString(), "Logo" }, parts[..2]);
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(Site.DataFolder, "ModuleData", moduleGuid.ToString(), "Logo", parts[2])));
            string url = await SkinLogoAsync();
            Assert.StartsWith("/FileHndlr.image?Type=Alnonix_DBBackupRestore_SkinConfig&Name=", url);

            // every page shows it, anonymous ones too, and the URL answers the image
            Assert.Equal(url, PageLogo(await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(ConfigModule)))));
            // A fresh client has no session, so this shows that anonymous visitors see the logo.
            Assert.Equal(url, PageLogo(await Site.NewClient().GetStringAsync("/")));
            HttpResponseMessage img = await Site.NewClient().GetAsync(url);
            Assert.Equal("image/png", img.Content.Headers.ContentType.MediaType);
            Assert.Equal(Png, await img.Content.ReadAsByteArrayAsync());

            // saving again without a new file keeps it; clearing the field removes it
            await SaveAsync(client, config.Logo, null, false);
            Assert.Equal(url, await SkinLogoAsync());
            await SaveAsync(client, config.Logo, null, true);
            Assert.Null(await SkinLogoAsync());
            Assert.Null(PageLogo(await client.GetStringAsync("/")));
        }

        [Fact]
        public async Task ImageNamesReachingOutsideTheModuleDataFolderAnswerNothing() {
            // A real file is placed in the data folder root, outside ModuleData, so that a name
            // escaping the folder would find something to serve.
            File.WriteAllBytes(Path.Combine(Site.DataFolder, "outside.png"), Png);
            string guid = ModuleDefinition.GetPermanentGuid(typeof(SkinConfigModule)).ToString();
            HttpClient client = Site.NewClient();
            // Each name tries a different route out: a ".." folder, climbs in the file name, an
            // absolute folder, a climbing first part, and an extra comma part. Every one must
            // answer 404.
            foreach (string name in new[] { $"{guid},..,../../outside.png", $"{guid},Logo,../../../outside.png", $"{guid},{Site.DataFolder},outside.png",
                    "../../..,Logo,outside.png", $"{guid},Logo,x,y" }) {
                HttpResponseMessage resp = await client.GetAsync("/FileHndlr.image?Type=Alnonix_DBBackupRestore_SkinConfig&Name=" + Uri.EscapeDataString(name));
                Assert.Equal(HttpStatusCode.NotFound, resp.StatusCode);
            }
        }
    }
}
