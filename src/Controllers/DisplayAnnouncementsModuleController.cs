/*
 * Builds the banner notices shown to a backup administrator and records when a user dismisses one.
 * DisplayAnnouncements reads the local Config and, when an account key is set, the cached account
 * info. From these it adds warnings for a missing subscription, server counts over the plan's
 * limits, near expiry or low SMS units, a newer package version, and server-supplied application
 * and account messages. Dismiss stores a UTC timestamp in Config for the announcement type.
 * DisplayAnnouncements compares each stored timestamp with a cutoff to decide whether a dismissed
 * notice stays hidden.
 */
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Alnonix.Modules.DBBackupRestore.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Packages;
using YetaWF.Core.Pages;
using YetaWF.Core.Support;
using YetaWF.Core.Utility;

namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public class DisplayAnnouncementsModuleController : ControllerImpl<Modules.DisplayAnnouncementsModule> {

        public DisplayAnnouncementsModuleController() { }

        [AllowGet]
        public async Task<ActionResult> DisplayAnnouncements() {

            // Collects every notice that applies; the order of the Add calls below is the order
            // the view receives them.
            List<DisplayAnnouncementsView.Announcement> Announcements = new List<DisplayAnnouncementsView.Announcement>();

            Config config = await ConfigDataProvider.GetConfigAsync();
            // Without an account key no account info is fetched, so the subscription prompt is the
            // only possible notice.
            if (string.IsNullOrWhiteSpace(config.AuthKey)) {
                Announcements.Add(new DisplayAnnouncementsView.Announcement {
                    Dismissable = false,
                    HTML = this.__ResStr("needSubscription", "<p class='mb-0'>If you already have a subscription, enter the account information in the <a class='yaction-link' href='/BackupRestore?!ContentUrl=%2FBackupRestore%2FSettings'>Settings</a> (Account Key/Account Token), otherwise sign up for the free trial or purchase a subscription at <a href='https://service-portal.example/User?!ContentUrl=%2FUser%2FSubscriptions' target='_blank'>service-portal.example</a> in order to use this instance of ubackup and to receive success and failure <strong>email</strong> and/or <strong>text message</strong> notifications for scheduled backups.</p>"),
                    AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                    Warning = true,
                });
            } else {
                CommDataProvider commDP = new CommDataProvider();
                CommDataProvider.AccountInfoDated accountInfoDated = null;
                // Any exception while fetching the cached account info is swallowed and leaves
                // accountInfoDated null, which the next check turns into an empty result with no
                // notices at all.
                try {
                    accountInfoDated = await commDP.GetCachedAccountInfo(false);
                } catch (Exception) { }
                if (accountInfoDated == null)
                    return new EmptyResult();

                CommDataProvider.AccountInfo accountInfo = accountInfoDated.AccountInfo;

                using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider())
                using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                    // A plan limit of 0 skips the check. Example: Features.DB = 3 with 5 servers
                    // defined adds the warning with "3" and "5"; with 3 servers defined nothing is
                    // added.
                    int maxDBs = accountInfoDated.Features.DB;
                    int curDBServers = await serverDP.GetCurrentDatabaseServersAsync();
                    if (maxDBs != 0 && curDBServers > maxDBs)
                        Announcements.Add(new DisplayAnnouncementsView.Announcement {
                            Dismissable = false,
                            HTML = this.__ResStr("tooManyDBs", "<p class='mb-0'>Your account supports up to {0} database servers, but {1} have been defined. Backups will not run until the number of database servers has been reduced.</p>", maxDBs.ToString().HtmlEncode(), curDBServers.ToString().HtmlEncode()),
                            AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                            Warning = true,
                        });
                    // maxDBs is reused here to hold the FTP server limit, with the same rule that
                    // 0 skips the check.
                    maxDBs = accountInfoDated.Features.FTP;
                    int curFTPservers = await ftpServerDP.GetCurrentFTPServersAsync();
                    if (maxDBs != 0 && curFTPservers > maxDBs)
                        Announcements.Add(new DisplayAnnouncementsView.Announcement {
                            Dismissable = false,
                            HTML = this.__ResStr("tooManyFTPs", "<p class='mb-0'>Your account supports up to {0} FTP servers, but {1} have been defined. Backups will not run until the number of FTP servers has been reduced.</p>", maxDBs.ToString().HtmlEncode(), curFTPservers.ToString().HtmlEncode()),
                            AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                            Warning = true,
                        });
                }
                // Expiry, low SMS units and depleted SMS form one else-if chain, so at most one of
                // them is shown and expiry wins. Expires is compared against now plus 14 days: an
                // expiry 10 days away, or one already past, adds the notice; one 20 days away does
                // not.
                if (accountInfo.Expires != null && DateTime.UtcNow.AddDays(14) > accountInfo.Expires.Value) {
                    Announcements.Add(new DisplayAnnouncementsView.Announcement {
                        Dismissable = true,
                        HTML = this.__ResStr("expires", "<p class='mb-0'>Your account will expire soon ({0}). Renew your subscription at <a href='https://service-portal.example/User?!ContentUrl=%2FUser%2FSubscriptions' target='_blank'>https://service-portal.example (login required)</a>.</p>", Formatting.FormatDate(accountInfo.Expires.Value).HtmlEncode()),
                        AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                        Warning = true,
                    });
                } else if (accountInfo.SMS.Enabled && accountInfo.SMS.UnitsRemaining > 0 && accountInfo.SMS.UnitsRemaining < 100) {
                    // Reached only when expiry did not match; it fires for 1 to 99 units left, for
                    // example 50, but not for 0 or 150.
                    Announcements.Add(new DisplayAnnouncementsView.Announcement {
                        Dismissable = true,
                        HTML = this.__ResStr("smsRemaining", "<p class='mb-0'>Your account will run out of <a href='https://service-portal.example/About/SMS%20Units' target='_blank'>SMS Units</a> soon. Only {0} SMS Units are remaining. Renew you subscription at <a href='https://service-portal.example/User?!ContentUrl=%2FUser%2FSubscriptions' target='_blank'>https://service-portal.example (login required)</a>.</p>", accountInfo.SMS.UnitsRemaining.ToString().HtmlEncode()),
                        AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                        Warning = true,
                    });
                } else if (accountInfo.SMS.Enabled && accountInfo.SMS.UnitsRemaining == 0) {
                    // Exactly 0 units with SMS enabled gets the depleted notice; that text has no
                    // placeholder.
                    Announcements.Add(new DisplayAnnouncementsView.Announcement {
                        Dismissable = true,
                        HTML = this.__ResStr("smsDepleted", "<p class='mb-0'>Your account has run out of <a href='https://service-portal.example/About/SMS%20Units' target='_blank'>SMS Units</a>. Text messages are no longer available. Renew you subscription at <a href='https://service-portal.example/User?!ContentUrl=%2FUser%2FSubscriptions' target='_blank'>https://service-portal.example (login required)</a>.</p>"),
                        AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Other,
                        Warning = true,
                    });
                }

                // CompareVersion below zero means the installed package version is older than the
                // version the account info reports.
                if (!string.IsNullOrWhiteSpace(accountInfo.CurrentVersion) && Package.CompareVersion(AreaRegistration.CurrentPackage.Version, accountInfo.CurrentVersion) < 0) {
                    // The cutoff is 46 hours ago. A NewVersionDismissed from 10 hours ago is later
                    // than the cutoff, so the notice stays hidden; one from 47 hours ago is at or
                    // before it, so the notice shows again.
                    DateTime? dismissedLimit = DateTime.UtcNow.AddHours(-(48 - 2));
                    if (dismissedLimit == null || (config.NewVersionDismissed == null || config.NewVersionDismissed.Value <= dismissedLimit.Value)) {
                        // Builds a link to the BackupRestore page with its help content selected;
                        // the href is attribute-encoded before going into the HTML.
                        QueryHelper qh = new QueryHelper();
                        qh.Add("!ContentUrl", "/BackupRestore/Help", false);
                        string href = qh.ToUrl("/BackupRestore");
                        Announcements.Add(new DisplayAnnouncementsView.Announcement {
                            Dismissable = true,
                            HTML = this.__ResStr("newVers", "<p class='mb-0'><a href='{2}' class='mb-0 yaction-link'>Version {0} of {1} is now available.</a></p>", accountInfo.CurrentVersion.HtmlEncode(), "ubackup".HtmlEncode(), Utility.HtmlAttributeEncode(href)),
                            AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.NewVersion,
                            Warning = false,
                        });
                    }
                }

                if (!string.IsNullOrWhiteSpace(accountInfo.ApplicationAnnouncementHTML)) {
                    DateTime? dismissedLimit;
                    // A dismissable application notice uses its own announcement date as the
                    // cutoff, so a dismissal hides it only until the server sends a newer date. A
                    // null date shows it regardless of dismissal. Otherwise the cutoff is 22 hours
                    // ago, so a dismissal hides it for about 22 hours.
                    if (accountInfo.ApplicationAnnouncementDismiss) {
                        dismissedLimit = accountInfo.ApplicationAnnouncementDate;
                    } else {
                        dismissedLimit = DateTime.UtcNow.AddHours(-(24 - 2));
                    }
                    // The notice shows when it was never dismissed or the dismissal is not after
                    // the cutoff. Example: a dismissal yesterday against an announcement dated
                    // today shows it again.
                    if (dismissedLimit == null || (config.ApplicationAnnouncementDismissed == null || config.ApplicationAnnouncementDismissed.Value <= dismissedLimit.Value)) {
                        // The Dismissable flag comes from the account info here, unlike the
                        // account notice below, which is always dismissable.
                        Announcements.Add(new DisplayAnnouncementsView.Announcement {
                            Dismissable = accountInfo.ApplicationAnnouncementDismiss,
                            HTML = accountInfo.ApplicationAnnouncementHTML,
                            AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Application,
                            Warning = accountInfo.ApplicationAnnouncementWarning,
                        });
                    }
                }
                // Uses the same cutoff rules as the application notice, but against
                // AccountAnnouncementDismissed and the account's own date and flag.
                if (!string.IsNullOrWhiteSpace(accountInfo.AccountAnnouncementHTML)) {
                    DateTime? dismissedLimit;
                    if (accountInfo.AccountAnnouncementDismiss) {
                        dismissedLimit = accountInfo.AccountAnnouncementDate;
                    } else {
                        dismissedLimit = DateTime.UtcNow.AddHours(-(24 - 2));
                    }
                    if (dismissedLimit == null || (config.AccountAnnouncementDismissed == null || config.AccountAnnouncementDismissed.Value <= dismissedLimit.Value)) {
                        Announcements.Add(new DisplayAnnouncementsView.Announcement {
                            Dismissable = true,
                            HTML = accountInfo.AccountAnnouncementHTML,
                            AnnouncementType = DisplayAnnouncementsView.AnnouncementTypeEnum.Account,
                            Warning = accountInfo.AccountAnnouncementWarning,
                        });
                    }
                }
            }

            // Returning EmptyResult instead of an empty view keeps the module from rendering
            // anything when nothing applies.
            if (Announcements.Count == 0)
                return new EmptyResult();

            return View(Announcements);
        }

        /// <summary>
        /// Called by the view when a notice is closed. It stamps the current UTC time into the
        /// Config field that DisplayAnnouncements compares with its cutoff for that type. If no
        /// Config record exists, nothing is stored.
        /// </summary>
        [AllowPost]
        public async Task<ActionResult> Dismiss(DisplayAnnouncementsView.AnnouncementTypeEnum importance) {
            using (ConfigDataProvider configDP = new ConfigDataProvider()) {
                Config config = await configDP.GetItemAsync();
                if (config != null) {
                    // Other notices and unknown values change no field, but the Config is still
                    // written back by the UpdateConfigAsync call below.
                    switch (importance) {
                        case DisplayAnnouncementsView.AnnouncementTypeEnum.Application:
                            config.ApplicationAnnouncementDismissed = DateTime.UtcNow;
                            break;
                        case DisplayAnnouncementsView.AnnouncementTypeEnum.Account:
                            config.AccountAnnouncementDismissed = DateTime.UtcNow;
                            break;
                        case DisplayAnnouncementsView.AnnouncementTypeEnum.NewVersion:
                            config.NewVersionDismissed = DateTime.UtcNow;
                            break;
                        default:
                        case DisplayAnnouncementsView.AnnouncementTypeEnum.Other: // can't dismiss this one
                            break;
                    }
                    await configDP.UpdateConfigAsync(config);
                }
            }
            return new EmptyResult();
        }
    }
}
