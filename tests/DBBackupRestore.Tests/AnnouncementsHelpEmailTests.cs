using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;
using YetaWF.Core.SendEmail;
using YetaWF.Core.Support;

namespace DBBackupRestore.Tests {

    [Collection("Site")]
    public class AnnouncementsHelpEmailTests {
        private readonly SiteFixture Site;
        public AnnouncementsHelpEmailTests(SiteFixture site) { Site = site; }

        /// <summary>Changes the stored settings inside the site and returns them as they were.</summary>
        private static Task<Config> ChangeConfigAsync(Action<Config> change) {
            return SiteFixture.InSiteAsync(async () => {
                using (ConfigDataProvider configDP = new ConfigDataProvider()) {
                    Config old = await configDP.GetItemAsync();
                    Config config = await configDP.GetItemAsync();
                    change(config);
                    await configDP.UpdateConfigAsync(config);
                    return old;
                }
            });
        }
        private static Task RestoreConfigAsync(Config old) {
            return ChangeConfigAsync(c => {
                c.AuthKey = old.AuthKey;
                c.ApplicationAnnouncementDismissed = old.ApplicationAnnouncementDismissed;
                c.AccountAnnouncementDismissed = old.AccountAnnouncementDismissed;
                c.NewVersionDismissed = old.NewVersionDismissed;
            });
        }

        [Fact]
        public async Task SiteEmailIsRefusedByTheAccountServiceWithOrWithoutAnError() {
            ISendEmail sendEmail = new CommDataProvider();
            Assert.Equal("Alnonix_DBBackupRestore_Welcome.txt", await sendEmail.GetEmailFileAsync(AreaRegistration.CurrentPackage, "Welcome.txt"));
            object data = await SiteFixture.InSiteAsync(async () => {
                object msg = await sendEmail.PrepareEmailMessageAsync("to@example.com", "Subject", "Alnonix_DBBackupRestore_Welcome.txt", "from@example.com", new { Name = "x" });
                sendEmail.AddBcc(msg, "bcc@example.com");
                Error error = await Assert.ThrowsAsync<Error>(() => sendEmail.SendAsync(msg));
                Assert.Equal("Unable to connect to https://ubackup.example", error.Message);
                await sendEmail.SendAsync(msg, false);
                return msg;
            });
            Assert.Equal(new[] { "bcc@example.com" }, ((CommDataProvider.SendEmailData)data).BCCs);
            Assert.Null(await sendEmail.GetSendingEmailAddressAsync(data));
        }

        [Fact]
        public async Task AnnouncementsShowTheSubscriptionNoticeOnlyWithoutAKey() {
            HttpClient client = await Site.AdminClientAsync();
            Config old = await ChangeConfigAsync(c => c.AuthKey = null);
            try {
                string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayAnnouncementsModule)));
                Assert.Contains("<div class='t_announcement t_ann1 alert alert-danger' role='alert'", page);
                Assert.Contains("If you already have a subscription, enter the account information", page);
                Assert.DoesNotContain("alert-dismissible", page);
                Assert.DoesNotContain("t_ann2", page);
                // with a key, the refusing account service leaves nothing to show
                await ChangeConfigAsync(c => c.AuthKey = "KEY-8");
                page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayAnnouncementsModule)));
                Assert.DoesNotContain("t_announcement", page);
                Assert.Contains("<nav class='t_nav'>", page);
            } finally {
                await RestoreConfigAsync(old);
            }
        }

        [Fact]
        public async Task DismissRecordsTheTimeOfEachKindButNoneForOther() {
            HttpClient client = await Site.AdminClientAsync();
            Config old = await ChangeConfigAsync(c => {
                c.AuthKey = null;
                c.ApplicationAnnouncementDismissed = c.AccountAnnouncementDismissed = c.NewVersionDismissed = null;
            });
            try {
                // the subscription notice's own URL (Other) stores nothing
                string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayAnnouncementsModule)));
                string url = System.Net.WebUtility.HtmlDecode(Regex.Match(page, "data-url='([^']*)'").Groups[1].Value);
                Assert.EndsWith("importance=20", url);
                (await client.PostAsync(url, null)).EnsureSuccessStatusCode();
                Config config = await SiteFixture.InSiteAsync(() => ConfigDataProvider.GetConfigAsync());
                Assert.Null(config.ApplicationAnnouncementDismissed ?? config.AccountAnnouncementDismissed ?? config.NewVersionDismissed);

                DateTime before = DateTime.UtcNow;
                foreach (int importance in new[] { 0, 1, 10 }) {
                    url = Utility.UrlFor(typeof(DisplayAnnouncementsModuleController), nameof(DisplayAnnouncementsModuleController.Dismiss), new { importance });
                    (await client.PostAsync(url, null)).EnsureSuccessStatusCode();
                    config = await SiteFixture.InSiteAsync(() => ConfigDataProvider.GetConfigAsync());
                    DateTime?[] times = { config.ApplicationAnnouncementDismissed, config.AccountAnnouncementDismissed, config.NewVersionDismissed };
                    int stored = importance == 10 ? 2 : importance;
                    for (int i = 0; i < 3; ++i) {
                        if (i <= stored) Assert.True(times[i] >= before && times[i] <= DateTime.UtcNow, $"importance={importance} kind {i}");
                        else Assert.Null(times[i]);
                    }
                }
            } finally {
                await RestoreConfigAsync(old);
            }
        }

        [Fact]
        public async Task ADismissedApplicationAnnouncementStaysHiddenUntilANewerOne() {
            HttpClient client = await Site.AdminClientAsync();
            CommDataProvider.AccountInfoDated account = TestAccount.Make();
            account.AccountInfo.ApplicationAnnouncementHTML = "<p>Maintenance tonight</p>";
            account.AccountInfo.ApplicationAnnouncementDismiss = true;
            account.AccountInfo.ApplicationAnnouncementDate = DateTime.UtcNow.AddDays(-1);
            await TestAccount.SetAsync(client, account);
            Config old = await ChangeConfigAsync(c => { c.AuthKey = "KEY-8"; c.ApplicationAnnouncementDismissed = null; });
            try {
                string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayAnnouncementsModule)));
                Assert.Contains("<div class='t_announcement t_ann1 alert alert-dismissible alert-success'", page);
                string url = System.Net.WebUtility.HtmlDecode(Regex.Match(page, "data-url='([^']*)'").Groups[1].Value);
                Assert.EndsWith("importance=0", url);
                (await client.PostAsync(url, null)).EnsureSuccessStatusCode();
                page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayAnnouncementsModule)));
                Assert.DoesNotContain("Maintenance tonight", page);
            } finally {
                await RestoreConfigAsync(old);
            }
        }

        [Fact]
        public async Task HelpShowsItsContentsWithTheSubscriptionStateClass() {
            HttpClient client = await Site.AdminClientAsync();
            Config old = await ChangeConfigAsync(c => c.AuthKey = null);
            try {
                string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayHelpModule)));
                Assert.Contains("<div class='yModule x_needsubscription'>", page);
                Assert.Contains("<p class='t_needsubscription'>Enter your account key and token in Settings", page);
                // with a key the account check's error comes through
                await ChangeConfigAsync(c => c.AuthKey = "KEY-8");
                page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayHelpModule)));
                Assert.Contains("Unable to connect to https://ubackup.example", page);
            } finally {
                await RestoreConfigAsync(old);
            }
        }
    }
}
