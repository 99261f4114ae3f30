using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.Backup;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;
using YetaWF.Core.Components;
using YetaWF.Core.Log;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;
using Fmt = Alnonix.Modules.DBBackupRestore.DataProvider.ServerEntry.CompressFormatEnum;

namespace DBBackupRestore.Tests {

    [Collection("Site")]
    public class BackupTests {
        private readonly SiteFixture Site;
        private readonly string Root;
        public BackupTests(SiteFixture site) {
            Site = site;
            Root = Path.Combine(site.DataFolder, "bk-" + Guid.NewGuid().ToString("N"));
            foreach (string d in new[] { "folder", "ftp", "sqltemp", "sqldata/shop" })
                Directory.CreateDirectory(Path.Combine(Root, d));
        }

        // on a loopback address of these tests' own: FTP hosts are unique, so other tests' hosts are left alone
        private const string FtpIp = "127.0.0.5";
        private Task<ServerProcess> StartFtpAsync() => ServerProcess.StartFtpAsync(Path.Combine(Root, "ftp"), FtpIp, "bkuser", "bkpass");

        // Records every log message; optionally acts on one.
        private sealed class LogCatcher : ILogging {
            public List<string> Lines = new List<string>();
            public Action<string> OnMessage;
            public Logging.LevelEnum GetLevel() { return Logging.LevelEnum.Info; }
            public Task InitAsync() { return Task.CompletedTask; }
            public Task ClearAsync() { return Task.CompletedTask; }
            public Task FlushAsync() { return Task.CompletedTask; }
            public Task<bool> IsInstalledAsync() { return Task.FromResult(true); }
            public bool IsProcessing { get; set; }
            public void WriteToLogFile(string category, Logging.LevelEnum level, int relStack, string text) { lock (Lines) Lines.Add(text); OnMessage?.Invoke(text); }
        }

        private static Task<int> ConfigAsync(Action<Config> change) => SiteFixture.InSiteAsync(async () => {
            using (ConfigDataProvider dp = new ConfigDataProvider()) {
                Config c = await dp.GetItemAsync(), d = new Config { AuthKey = c.AuthKey, Token = c.Token };
                change?.Invoke(d);
                await dp.UpdateConfigAsync(d);
            }
            return 0;
        });

        private static Task<int> StoreAsync(params ServerEntry[] entries) => SiteFixture.InSiteAsync(async () => {
            using (ServerEntryDataProvider dp = new ServerEntryDataProvider()) {
                foreach (ServerEntry s in entries) {
                    await dp.RemoveItemAsync(s.Name);
                    // the entry is stored, then the opt-in service (the licence stand-in) refuses
                    await Assert.ThrowsAsync<Error>(() => dp.AddItemAsync(s));
                }
            }
            return 0;
        });

        private static Task<int> FtpEntryAsync(int port) => SiteFixture.InSiteAsync(async () => {
            using (FTPServerEntryDataProvider dp = new FTPServerEntryDataProvider()) {
                FTPServerEntry f = (await dp.GetItemsAsync(0, 0, null, null)).Data.FirstOrDefault(e => e.Host == FtpIp) ?? new FTPServerEntry { Host = FtpIp };
                f.Port = port; f.Authentication = FTPServerEntry.AuthEnum.Signon; f.UserName = "bkuser"; f.Password = "bkpass";
                if (f.Id == 0) Assert.True(await dp.AddItemAsync(f)); else await dp.UpdateItemAsync(f);
                return f.Id;
            }
        });

        private static Task<BackupAll.BackupInfo> BackupAsync(string name) => SiteFixture.InSiteAsync(async () => {
            ServerEntry server;
            using (ServerEntryDataProvider dp = new ServerEntryDataProvider())
                server = await dp.GetItemAsync(name);
            BackupAll.BackupInfo info = new BackupAll.BackupInfo { Success = true };
            await new BackupAll().PerformBackupAsync(server, info);
            return info;
        });

        private ServerEntry Entry(string name, ServerEntry.ServerTypeEnum type, params string[] dbs) {
            return new ServerEntry {
                Name = name, ServerType = type, Databases = new SerializableList<string>(dbs),
                PostgresServer = "127.0.0.1", PostgresUserName = "ubackup", PostgresPassword = "ubackup",
                MySQLServer = "127.0.0.1", MySQLUserName = "ubackup", MySQLPassword = "ubackup",
                SQLServer = "127.0.0.1", SQLUserName = "sa", SQLPassword = "Sa#Pass1",
                FolderEnabled = true, FolderLocation = Path.Combine(Root, "folder"),
            };
        }

        // A server's one backup file in a folder: the dump itself, or an archive holding only the dump under its bare file name.
        private static void AssertDump(string folder, string server, string ext, string marker) {
            string file = Assert.Single(Directory.GetFiles(folder, server + " *")), entry = Path.GetFileName(file);
            byte[] data = File.ReadAllBytes(file);
            if (file.EndsWith(".zip")) {
                using ZipArchive zip = ZipFile.OpenRead(file);
                (entry, data) = (Assert.Single(zip.Entries).FullName, ReadAll(zip.Entries[0].Open()));
            } else if (file.EndsWith(".tar") || file.EndsWith(".tar.gz")) {
                using TarReader tar = new TarReader(file.EndsWith(".gz") ? new GZipStream(File.OpenRead(file), CompressionMode.Decompress) : File.OpenRead(file));
                TarEntry e = tar.GetNextEntry();
                (entry, data) = (e.Name, ReadAll(e.DataStream));
                Assert.Null(tar.GetNextEntry());
            }
            Assert.Equal(Regex.Replace(Path.GetFileName(file), @"\.(zip|tar|tar\.gz)$", ext), entry);
            Assert.Matches($"^{Regex.Escape(server)} \\S+ \\d{{8}} \\d{{6}} \\w+\\{ext}$", entry);
            if (ext == ".bak") // the SQL Server stand-in's backup: a zip of the database's folder
                data = ReadAll(new ZipArchive(new MemoryStream(data)).GetEntry("data.mdf").Open());
            Assert.Contains(marker, Encoding.UTF8.GetString(data));
        }
        private static byte[] ReadAll(Stream s) { using MemoryStream ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }
        private static void AssertNoTempFiles(string folder, string server) {
            Assert.Empty(Directory.GetFiles(folder, server + " *"));
        }

        [Fact]
        public async Task PostgresBacksUpToFolderAsTarGzAndToANewFtpFolderAsZip() {
            BackupAll.RunCommand("/usr/bin/psql", "postgresql://ubackup:ubackup@127.0.0.1:5432/postgres -q -c \"DROP DATABASE IF EXISTS dbbr_bk\" -c \"CREATE DATABASE dbbr_bk\"");
            BackupAll.RunCommand("/usr/bin/psql", "postgresql://ubackup:ubackup@127.0.0.1:5432/dbbr_bk -q -c \"CREATE TABLE marker(v text); INSERT INTO marker VALUES ('pg-marker-17'); " +
                "DO $$BEGIN FOR i IN 1..2000 LOOP EXECUTE format('CREATE TABLE t%s(v int)', i); END LOOP; END$$\"");
            // pg_dump's progress for 2000 tables outgrows the standard error pipe's buffer
            await ConfigAsync(c => c.PostgresPgDumpArguments += " --verbose");
            using ServerProcess ftp = await StartFtpAsync();
            ServerEntry s = Entry("pg1", ServerEntry.ServerTypeEnum.Postgres, "dbbr_bk");
            s.FolderCompressFormat = Fmt.TarGzip;
            s.FTPEnabled = true; s.FTPServer = await FtpEntryAsync(ftp.Port); s.FTPFolder = "/pg/new"; s.FTPCompressFormat = Fmt.Zip;
            await StoreAsync(s);

            BackupAll.BackupInfo info = await BackupAsync("pg1").WaitAsync(TimeSpan.FromMinutes(1));

            Assert.True(info.Success, string.Join("\n", info.ErrorMessages));
            Assert.Contains(info.InfoMessages, m => m.EndsWith("Creating remote folder /pg/new"));
            Assert.Contains(info.InfoMessages, m => m.Contains("dumping contents of table \"public.t2000\""));
            AssertDump(s.FolderLocation, "pg1", ".pgsql", "pg-marker-17");
            AssertDump(Path.Combine(Root, "ftp/pg/new"), "pg1", ".pgsql", "pg-marker-17");
            Assert.EndsWith(".tar.gz", Directory.GetFiles(s.FolderLocation).Single());
            AssertNoTempFiles(Path.GetTempPath(), "pg1");
        }

        [Fact]
        public async Task MariaDbBacksUpPlainToFolderAndAsTarToFtpAndRemovesOnlyItsExpiredFiles() {
            BackupAll.RunCommand("/usr/bin/mysql", "-h127.0.0.1 -uubackup -pubackup -e \"DROP DATABASE IF EXISTS dbbr_bk; CREATE DATABASE dbbr_bk; CREATE TABLE dbbr_bk.marker(v varchar(40)); INSERT INTO dbbr_bk.marker VALUES ('my-marker-23')\"");
            await ConfigAsync(null);
            using ServerProcess ftp = await StartFtpAsync();
            ServerEntry s = Entry("my1", ServerEntry.ServerTypeEnum.MySql, "dbbr_bk");
            s.FolderCompressFormat = Fmt.None; s.FolderRetention = 5;
            s.FTPEnabled = true; s.FTPServer = await FtpEntryAsync(ftp.Port); s.FTPCompressFormat = Fmt.Tar; s.FTPRetention = 5;
            await StoreAsync(s);
            // old files: the server's own (expired / not yet), another server's with a similar name, and an unrelated one
            string[] names = { "my1 dbbr_bk 20200101 000000 MySQL.mysql", "my1 recent.tar", "my10 old.tar", "other old.tar" };
            foreach (string dir in new[] { s.FolderLocation, Path.Combine(Root, "ftp") }) {
                foreach (string n in names) {
                    File.WriteAllText(Path.Combine(dir, n), "old");
                    File.SetLastWriteTimeUtc(Path.Combine(dir, n), DateTime.UtcNow.AddDays(n.Contains("recent") ? -4 : -6));
                }
            }

            BackupAll.BackupInfo info = await BackupAsync("my1");

            Assert.True(info.Success, string.Join("\n", info.ErrorMessages));
            foreach (string dir in new[] { s.FolderLocation, Path.Combine(Root, "ftp") }) {
                Assert.False(File.Exists(Path.Combine(dir, names[0])));
                Assert.True(File.Exists(Path.Combine(dir, names[1])) && File.Exists(Path.Combine(dir, names[2])) && File.Exists(Path.Combine(dir, names[3])));
                File.Delete(Path.Combine(dir, names[1]));
            }
            AssertDump(s.FolderLocation, "my1", ".mysql", "my-marker-23");
            AssertDump(Path.Combine(Root, "ftp"), "my1", ".mysql", "my-marker-23");
            Assert.EndsWith(".tar", Directory.GetFiles(Path.Combine(Root, "ftp"), "my1 *").Single());
            Assert.Equal(2, info.InfoMessages.Count(m => m.Contains("Removed old backup file")));
            AssertNoTempFiles(Path.GetTempPath(), "my1");
        }

        [Fact]
        public async Task SqlServerBacksUpThroughTheSharedTempFolderToFolderAsZipAndToFtpAsTarGz() {
            File.WriteAllText(Path.Combine(Root, "sqldata/shop/data.mdf"), "sql-marker-31");
            using ServerProcess sql = await ServerProcess.StartSqlAsync(Path.Combine(Root, "sqldata"), "sa", "Sa#Pass1");
            using ServerProcess ftp = await StartFtpAsync();
            await ConfigAsync(c => c.SQLTempFolder = Path.Combine(Root, "sqltemp"));
            ServerEntry s = Entry("sql1", ServerEntry.ServerTypeEnum.Sql, "shop");
            s.SQLPort = sql.Port; s.FolderCompressFormat = Fmt.Zip;
            s.FTPEnabled = true; s.FTPServer = await FtpEntryAsync(ftp.Port); s.FTPFolder = "/sql"; s.FTPCompressFormat = Fmt.TarGzip;
            await StoreAsync(s);

            BackupAll.BackupInfo info = await BackupAsync("sql1");

            Assert.True(info.Success, string.Join("\n", info.ErrorMessages));
            AssertDump(s.FolderLocation, "sql1", ".bak", "sql-marker-31");
            AssertDump(Path.Combine(Root, "ftp/sql"), "sql1", ".bak", "sql-marker-31");
            Assert.EndsWith(".tar.gz", Directory.GetFiles(Path.Combine(Root, "ftp/sql")).Single());
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, "sqltemp")));
        }

        [Fact]
        public async Task UnreachableServerBadArgumentsAndUnknownDatabaseAreReportedInTheResult() {
            using ServerProcess sql = await ServerProcess.StartSqlAsync(Path.Combine(Root, "sqldata"), "sa", "Sa#Pass1");
            await ConfigAsync(c => { c.SQLTempFolder = Path.Combine(Root, "sqltemp"); c.PostgresPgDumpArguments += " {Schema}"; });
            ServerEntry pg = Entry("pgbad", ServerEntry.ServerTypeEnum.Postgres, "postgres");
            ServerEntry my = Entry("mydown", ServerEntry.ServerTypeEnum.MySql, "mysql");
            my.MySQLPort = SiteFixture.FreePort();
            ServerEntry ms = Entry("sqlnodb", ServerEntry.ServerTypeEnum.Sql, "nosuchdb");
            ms.SQLPort = sql.Port;
            await StoreAsync(pg, my, ms);

            BackupAll.BackupInfo info = await BackupAsync("pgbad");
            Assert.False(info.Success);
            Assert.Contains("The pg_dump argument string contains invalid variable indicators after replacing all variables - ", info.ErrorMessages.Single());
            Assert.Contains("{Schema}", info.ErrorMessages.Single());
            Assert.Contains("ubackup:{Password}@", info.ErrorMessages.Single());
            info = await BackupAsync("mydown");
            Assert.False(info.Success);
            Assert.Contains("/usr/bin/mysqldump", info.ErrorMessages.Single());
            Assert.Contains("Can't connect to server on '127.0.0.1'", info.ErrorMessages.Single());
            info = await BackupAsync("sqlnodb");
            Assert.False(info.Success);
            Assert.Contains("Database 'nosuchdb' does not exist", info.ErrorMessages.Single());
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, "folder")));
        }

        [Fact]
        public async Task CancelStopsTheRunBetweenSteps() {
            await ConfigAsync(null);
            ServerEntry s = Entry("pgcancel", ServerEntry.ServerTypeEnum.Postgres, "postgres", "template1");
            s.FolderCompressFormat = Fmt.None; s.FolderRetention = 1;
            await StoreAsync(s);
            string old = Path.Combine(s.FolderLocation, "pgcancel old.pgsql");
            File.WriteAllText(old, "old");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));
            LogCatcher catcher = new LogCatcher { OnMessage = m => { if (m.StartsWith("Saving PostgreSQL database postgres to")) BackupAll.RunningBackupCancel = true; } };
            await Logging.RegisterLoggingAsync(catcher);
            try {
                BackupAll.BackupInfo info = await BackupAsync("pgcancel");
                // the step under way (the folder dump of the first database) ends; nothing after it runs
                Assert.Single(Directory.GetFiles(s.FolderLocation, "pgcancel postgres *.pgsql"));
                Assert.Empty(Directory.GetFiles(s.FolderLocation, "pgcancel template1 *"));
                Assert.True(File.Exists(old));
                Assert.DoesNotContain(info.InfoMessages, m => m.Contains("template1") || m.Contains("expired"));
            } finally {
                Logging.UnregisterLogging(catcher);
                BackupAll.RunningBackupCancel = false;
            }
        }

        [Fact]
        public async Task RunBackupNowStartsTheScheduledRunWhichEndsAtTheAccountCheckAndLogsIt() {
            HttpClient client = await Site.AdminClientAsync();
            ServerEntry s = Entry("acct1", ServerEntry.ServerTypeEnum.Postgres, "postgres");
            await StoreAsync(s);
            LogCatcher catcher = new LogCatcher();
            await Logging.RegisterLoggingAsync(catcher);
            try {
                string page = await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(BrowseServerModule)));
                MatchCollection forms = Regex.Matches(page, "<form class='yaction-form' method='post' action='([^']*Backup)'>(.*?)</form>");
                Match run = forms.First(m => m.Groups[2].Value.Contains("value='acct1'") && m.Groups[2].Value.Contains("Run Backup Now"));
                Dictionary<string, string> fields = Regex.Matches(run.Groups[2].Value, "name='([^']*)' value='([^']*)'").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                HttpResponseMessage resp = await client.PostAsync(WebUtility.HtmlDecode(run.Groups[1].Value), new FormUrlEncodedContent(fields));
                Assert.Contains("Backup successfully started", await resp.Content.ReadAsStringAsync());
                for (int i = 0; i < 100 && !catcher.Lines.ToList().Any(l => l.StartsWith("Scheduler item Backup All Databases failed")); i++)
                    await Task.Delay(100);
                Assert.Contains(catcher.Lines.ToList(), l => l == "Scheduler item Backup All Databases failed - Unable to connect to https://ubackup.example");
            } finally {
                Logging.UnregisterLogging(catcher);
            }
            // the same run for this server alone: ends at the account check, backs up nothing, its log tells why
            ServerEntry stored = null;
            Error err = await Assert.ThrowsAsync<Error>(() => SiteFixture.InSiteAsync(async () => {
                using (ServerEntryDataProvider dp = new ServerEntryDataProvider())
                    stored = await dp.GetItemAsync("acct1");
                return await new BackupAll().BackupAsync(stored);
            }));
            Assert.Equal("Unable to connect to https://ubackup.example", err.Message);
            Assert.NotNull(stored.RunForcedDateTime);
            Assert.Null(stored.LastBackup);
            Assert.Empty(Directory.GetFiles(s.FolderLocation));
            string display = WebUtility.HtmlDecode(await client.GetStringAsync(SiteFixture.ModuleUrl(typeof(DisplayServerModule)) + "?name=acct1"));
            Assert.Matches(@"Error accessing http://127\.0\.0\.1:\d+/CommAPI/GetAccountInfo - Can't reach https://ubackup\.example - Error Forbidden", display);
            await SiteFixture.InSiteAsync(async () => { using (ServerEntryDataProvider dp = new ServerEntryDataProvider()) return await dp.RemoveItemAsync("acct1"); });
        }

        private static DateTime? Earliest(ServerEntryDataProvider dp, ServerEntry s, DateTime now) {
            return (DateTime?)typeof(ServerEntryDataProvider).GetMethod("GetEarlistBackup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dp, new object[] { s, now });
        }

        [Fact]
        public async Task ScheduleRulesGiveTheEarliestRunAndTheDueServers() {
            DateTime L(int month, int day, int hour, int min = 0) => new DateTime(2025, month, day, hour, min, 0, DateTimeKind.Local).ToUniversalTime();
            DateTime now = L(4, 30, 12); // Wednesday 30 April, 12:00 local
            ServerEntry S(Action<ServerEntry> set) { ServerEntry e = new ServerEntry(); set(e); return e; }
            TimeOfDay T(int h, int m = 0) => new TimeOfDay(h, m);
            await SiteFixture.InSiteAsync(async () => {
                using (ServerEntryDataProvider dp = new ServerEntryDataProvider()) {
                    void Is(DateTime? expected, Action<ServerEntry> set, DateTime? at = null) => Assert.Equal(expected, Earliest(dp, S(set), at ?? now));
                    Is(null, e => { });
                    // interval: at once when never run, else last backup + interval (even if past)
                    Is(now, e => e.Interval = TimeSpan.FromHours(6));
                    Is(now.AddHours(5), e => { e.Interval = TimeSpan.FromHours(6); e.LastBackup = now.AddHours(-1); });
                    // four daily times: the next one today, else the first one tomorrow
                    Is(L(4, 30, 13, 30), e => { e.DailyTimeOfDay1 = T(6); e.DailyTimeOfDay2 = T(9); e.DailyTimeOfDay3 = T(13, 30); e.DailyTimeOfDay4 = T(20); });
                    Is(L(5, 1, 6), e => { e.DailyTimeOfDay1 = T(6); e.DailyTimeOfDay2 = T(7); e.DailyTimeOfDay3 = T(8); e.DailyTimeOfDay4 = T(11); });
                    // weekly: later today, later this week, or next week
                    Is(L(4, 30, 12, 30), e => { e.WeeklyDay = DayOfWeek.Wednesday; e.WeeklyTimeOfDay = T(12, 30); });
                    Is(L(5, 2, 8), e => { e.WeeklyDay = DayOfWeek.Friday; e.WeeklyTimeOfDay = T(8); });
                    Is(L(5, 7, 11), e => { e.WeeklyDay = DayOfWeek.Wednesday; e.WeeklyTimeOfDay = T(11); });
                    // monthly: a day past the month's end is its last day; when passed, that day of the next month
                    Is(L(4, 30, 13), e => { e.MonthlyDay = 31; e.MonthlyTimeOfDay = T(13); });
                    Is(L(5, 31, 10), e => { e.MonthlyDay = 31; e.MonthlyTimeOfDay = T(10); });
                    Is(L(5, 15, 10), e => { e.MonthlyDay = 15; e.MonthlyTimeOfDay = T(10); });
                    Is(L(2, 28, 10), e => { e.MonthlyDay = 30; e.MonthlyTimeOfDay = T(10); }, L(2, 10, 12));
                    Is(L(3, 30, 10), e => { e.MonthlyDay = 30; e.MonthlyTimeOfDay = T(10); }, L(2, 28, 12));
                    // one-time and forced runs count while still ahead
                    Is(now.AddHours(2), e => e.RunDateTime = now.AddHours(2));
                    Is(null, e => e.RunDateTime = now.AddHours(-1));
                    Is(now.AddMinutes(1), e => { e.RunForcedDateTime = now.AddMinutes(1); e.RunDateTime = now.AddHours(2); });
                    Is(null, e => e.RunForcedDateTime = now);
                    // several schedules: the earliest of them
                    Is(L(4, 30, 13, 30), e => { e.Interval = TimeSpan.FromHours(6); e.LastBackup = now.AddHours(-1); e.DailyTimeOfDay1 = T(13, 30); e.MonthlyDay = 31; e.MonthlyTimeOfDay = T(13); }, L(4, 30, 13, 5));
                }
                return 0;
            });

            DateTime utc = DateTime.UtcNow;
            ServerEntry[] entries = {
                S(e => { e.Name = "due-interval"; e.Interval = TimeSpan.FromHours(1); e.LastBackup = utc.AddHours(-2); }),
                S(e => { e.Name = "wait-interval"; e.Interval = TimeSpan.FromHours(1); e.LastBackup = utc.AddMinutes(-10); }),
                S(e => { e.Name = "due-forced"; e.RunForcedDateTime = utc.AddSeconds(-1); e.LastBackup = utc.AddDays(-1); }),
                S(e => { e.Name = "wait-onetime"; e.RunDateTime = utc.AddHours(1); }),
                S(e => { e.Name = "due-daily"; e.DailyTimeOfDay2 = T(18); e.DailyTimeOfDay3 = T(6); }),
                S(e => { e.Name = "wait-none"; }),
            };
            await StoreAsync(entries);
            try {
                List<ServerEntry> due = await SiteFixture.InSiteAsync(async () => {
                    using (ServerEntryDataProvider dp = new ServerEntryDataProvider())
                        return await dp.GetDueServers();
                });
                Assert.Equal(new[] { "due-daily", "due-forced", "due-interval" }, due.Select(d => d.Name).Where(n => entries.Any(e => e.Name == n)).OrderBy(n => n));
                // daily times are stored in order, first slots first
                ServerEntry daily = due.Single(d => d.Name == "due-daily");
                Assert.Equal(new[] { "06:00", "18:00", null, null }, new[] { daily.DailyTimeOfDay1, daily.DailyTimeOfDay2, daily.DailyTimeOfDay3, daily.DailyTimeOfDay4 }.Select(t => t?.ToString()));
            } finally {
                await SiteFixture.InSiteAsync(async () => {
                    using (ServerEntryDataProvider dp = new ServerEntryDataProvider())
                        foreach (ServerEntry e in entries) await dp.RemoveItemAsync(e.Name);
                    return 0;
                });
            }
        }
    }
}
