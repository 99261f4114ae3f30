/*
 * Exercises the restore page of the backup module against a SQL server process that SqlStandIn
 * runs on a free port for the whole class, with its data and temp folders under one temporary
 * folder. SetUpAsync points the module's SQL temp folder at that temp folder, where uploads land,
 * and stores a server entry. RestoreAsync posts the restore form, which only schedules the work.
 * WaitForRestoreAsync then polls ScheduledRestore until the background run frees its slot, and
 * returns the scheduler's log. Databases are folders of plain files, so Snapshot compares a
 * database before backup and after restore by file names and contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Alnonix.Modules.DBBackupRestore.Scheduler;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using YetaWF.Core.Scheduler;
using YetaWF.Core.Support;
using YetaWF.Modules.Identity.DataProvider;
using YetaWF.Modules.Identity.Modules;

namespace DBBackupRestore.Tests {

    /// <summary>The SQL Server stand-in on a free port, with its databases and the SQL temp folder in a temporary folder.</summary>
    public class SqlStandIn : IAsyncLifetime {
        /// <summary>
        /// A new Guid for each fixture instance keeps runs from sharing a folder, and DisposeAsync
        /// deletes the whole tree.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dbbr-restore-" + Guid.NewGuid().ToString("N"));
        public string Data { get { return Path.Combine(Folder, "data"); } }
        public string Temp { get { return Path.Combine(Folder, "temp"); } }
        public int Port { get; private set; }
        public const string User = "sa", Password = "Restore#1";
        private ServerProcess Server;

        /// <summary>
        /// Both folders must exist before the server starts, because it keeps its databases in Data
        /// and uploads go to Temp. Port is valid only after this runs.
        /// </summary>
        public async Task InitializeAsync() {
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Temp);
            Server = await ServerProcess.StartSqlAsync(Data, User, Password);
            Port = Server.Port;
        }
        public Task DisposeAsync() {
            Server.Dispose();
            // Deletion failures are swallowed, so cleanup never fails the test class.
            try { Directory.Delete(Folder, true); } catch (Exception) { }
            return Task.CompletedTask;
        }

        /// <summary>A backup of the database by the stand-in, and the .zip, .tar and .tar.gz of it as the backup job makes them (the .bak under its bare name).</summary>
        public string[] MakeBackups(string database, string name) {
            // The backups folder sits beside data and temp, so the files reach Temp only by being
            // uploaded.
            string folder = Path.Combine(Folder, "backups");
            // CreateDirectory returns the folder even when it already exists, and the name gets
            // .bak appended: "restore-sql Shop 20260101" becomes "restore-sql Shop 20260101.bak".
            string bak = Path.Combine(Directory.CreateDirectory(folder).FullName, name + ".bak");
            SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder { DataSource = $"127.0.0.1,{Port}", UserID = User, Password = Password };
            using (SqlConnection conn = new SqlConnection(cs.ToString())) {
                conn.Open();
                // The path is quoted inside the statement, so it must not contain a single quote.
                // The server process writes the .bak itself.
                using (SqlCommand cmd = new SqlCommand($"BACKUP DATABASE [{database}] TO DISK = '{bak}'", conn))
                    cmd.ExecuteNonQuery();
            }
            // Each archive holds one entry under the bare file name, so unpacking it gives the
            // same .bak name as the plain upload.
            using (ZipArchive zip = ZipFile.Open(Path.ChangeExtension(bak, ".zip"), ZipArchiveMode.Create))
                zip.CreateEntryFromFile(bak, Path.GetFileName(bak));
            Tar(bak, File.Create(Path.ChangeExtension(bak, ".tar")));
            Tar(bak, new GZipOutputStream(File.Create(Path.ChangeExtension(bak, ".tar.gz"))));
            // ChangeExtension replaces only the last extension, so "…20260101.bak" with ".tar.gz"
            // becomes "…20260101.tar.gz". The order is .bak, .zip, .tar, .tar.gz, so the first
            // path is the plain .bak.
            return new[] { ".bak", ".zip", ".tar", ".tar.gz" }.Select(ext => Path.ChangeExtension(bak, ext)).ToArray();
        }
        private static void Tar(string file, Stream output) {
            using (TarArchive tar = TarArchive.CreateOutputTarArchive(output, Encoding.UTF8)) {
                // The entry name is cut to the bare file name so the archive stores no folder
                // path, and false writes the single file without recursing.
                TarEntry entry = TarEntry.CreateEntryFromFile(file);
                entry.Name = Path.GetFileName(file);
                tar.WriteEntry(entry, false);
            }
        }
    }

    [Collection("Site")]
    public class RestoreTests : IClassFixture<SqlStandIn> {
        private readonly SiteFixture Site;
        private readonly SqlStandIn Sql;
        public RestoreTests(SiteFixture site, SqlStandIn sql) { Site = site; Sql = sql; }

        private const string UploadUrl = "/Alnonix_DBBackupRestore/UploadedFiles/UploadFile";
        private const string RemoveUrl = "/Alnonix_DBBackupRestore/RestoreFile/RemoveRestoreFile";
        /// <summary>
        /// The server entry is chosen by its name in the query string.
        /// </summary>
        private static string PageUrl(string server) { return SiteFixture.ModuleUrl(typeof(EditRestoreModule)) + "?name=" + server; }

        /// <summary>The SQL temp folder set to the stand-in's, the server entry stored (the opt-in service refuses after the entry is stored), the admin's client.</summary>
        private async Task<HttpClient> SetUpAsync(string server, ServerEntry.ServerTypeEnum type = ServerEntry.ServerTypeEnum.Sql, int port = 0) {
            // The config is saved before the entry is added, so uploads and restores already use
            // Sql.Temp.
            await SiteFixture.InSiteAsync(async () => {
                Config config = await ConfigDataProvider.GetConfigAsync();
                config.SQLTempFolder = Sql.Temp;
                using (ConfigDataProvider configDP = new ConfigDataProvider())
                    await configDP.UpdateConfigAsync(config);
                using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                    try {
                        // A port of 0 means the SqlStandIn port, and a test passes another port to
                        // aim the entry at a different listener.
                        await serverDP.AddItemAsync(new ServerEntry { Name = server, ServerType = type, SQLServer = "127.0.0.1", SQLPort = port == 0 ? Sql.Port : port, SQLUserName = SqlStandIn.User, SQLPassword = SqlStandIn.Password });
                    } catch (Error) { }
                    // The add may throw after the entry is stored, so the Error is ignored and the
                    // entry is read back. IsType fails the test if it is missing.
                    return Assert.IsType<ServerEntry>(await serverDP.GetItemAsync(server));
                }
            });
            return await Site.AdminClientAsync();
        }

        private static Task<HttpResponseMessage> PostUploadAsync(HttpClient client, string file) {
            // The file travels as one multipart part named "__filename", carrying its own file
            // name.
            MultipartFormDataContent content = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(file)), "__filename", Path.GetFileName(file) } };
            return client.PostAsync(UploadUrl, content);
        }
        private static async Task<string> UploadAsync(HttpClient client, string file) {
            return await (await PostUploadAsync(client, file)).Content.ReadAsStringAsync();
        }

        private static async Task<string> RestoreAsync(HttpClient client, string server, bool newDB, string database, string file) {
            // NewDB chooses the field that carries the name: SQLDatabase for an existing database,
            // SQLDatabaseNew for a new one. For example, newDB true with "Copy_zip" posts
            // SQLDatabaseNew=Copy_zip.
            HttpResponseMessage resp = await SiteFixture.PostFormAsync(client, "/Alnonix_DBBackupRestore/EditRestoreModule/EditRestore_Partial", new Dictionary<string, string> {
                { "NewDB", newDB ? "true" : "false" }, { newDB ? "SQLDatabaseNew" : "SQLDatabase", database }, { "RestoreFile", file },
                { "ServerName", server }, { "__returnUrl", PageUrl(server) },
            });
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>Waits for the scheduled restore, which the scheduler runs in the background, to end; returns the scheduler item's log.</summary>
        private static async Task<string> WaitForRestoreAsync() {
            // Polls every 50 ms, up to 600 times (about 30 seconds), while ScheduledRestore still
            // names a server. The Assert fails if the slot never frees.
            for (int i = 0; i < 600 && ScheduledRestore.ServerRestoreName != null; i++)
                await Task.Delay(50);
            Assert.Null(ScheduledRestore.ServerRestoreName);
            // Single() needs exactly one scheduler item with the restore event's name. Its log
            // lines are joined with newlines for the Contains checks.
            return string.Join("\n", SchedulerSupport.GetItems().Single(item => item.Name == ScheduledRestore.EventName).Log);
        }

        /// <summary>The files of a database folder and their contents.</summary>
        private static string Snapshot(string folder) {
            // Paths are sorted, so snapshots of equal folders give equal strings whatever order
            // the file system lists them in.
            return string.Join("\n", from f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories) orderby f
                                     select Path.GetRelativePath(folder, f) + ": " + File.ReadAllText(f));
        }

        [Fact]
        public async Task BackupOfEachKindIsRestoredOverTheDatabaseAndIntoANewOne() {
            HttpClient client = await SetUpAsync("restore-sql");
            // Creating Shop/tables makes both folders, and Parent gives the Shop database folder
            // itself.
            string shop = Directory.CreateDirectory(Path.Combine(Sql.Data, "Shop", "tables")).Parent.FullName;
            File.WriteAllText(Path.Combine(shop, "tables", "orders.dat"), "order 1");
            File.WriteAllText(Path.Combine(shop, "shop_log.ldf"), "log");
            // Taken before any backup, so every restore below is compared with this state.
            string backedUp = Snapshot(shop);
            string[] files = Sql.MakeBackups("Shop", "restore-sql Shop 20260101");
            foreach (string file in files)
                Assert.Contains($"File {Path.GetFileName(file)} has been successfully uploaded", await UploadAsync(client, file));

            string page = await client.GetStringAsync(PageUrl("restore-sql"));
            Assert.Contains("<option value=''>(select)</option><option value='Shop'>Shop</option>", page);
            foreach (string file in files)
                Assert.Contains($"<span class='yt_string'>{Path.GetFileName(file)}</span>", page);

            foreach (string file in files) {
                // copy names the new database after the archive kind: "…20260101.tar.gz" gives
                // "tar.gz", then "Copy_tar_gz", and the .bak gives "Copy_bak". The file name has
                // no dot before its extension, so IndexOf lands on it.
                string name = Path.GetFileName(file), copy = "Copy_" + name.Substring(name.IndexOf('.') + 1).Replace('.', '_');
                // Before each restore, one file is changed and another is added, so the equality
                // check proves the restore undoes both.
                File.WriteAllText(Path.Combine(shop, "tables", "orders.dat"), "changed");
                File.WriteAllText(Path.Combine(shop, "added.dat"), "added");
                Assert.Contains("Restore successfully scheduled", await RestoreAsync(client, "restore-sql", false, "Shop", name));
                Assert.Contains("Restored SQL database Shop", await WaitForRestoreAsync());
                Assert.Equal(backedUp, Snapshot(shop));

                // Restoring under a new name must produce a separate database folder holding the
                // backed-up files.
                Assert.Contains("Restore successfully scheduled", await RestoreAsync(client, "restore-sql", true, copy, name));
                Assert.Contains($"Restored SQL database {copy}", await WaitForRestoreAsync());
                Assert.Equal(backedUp, Snapshot(Path.Combine(Sql.Data, copy)));
            }
            // the unpacked .bak files are removed again, the uploaded .bak of the same name stays
            Assert.Equal(files.Length, Directory.GetFiles(Sql.Temp, "*Shop 20260101*").Length);
            // files[0] is the .bak, following the order MakeBackups returns.
            Assert.True(File.Exists(Path.Combine(Sql.Temp, Path.GetFileName(files[0]))));
        }

        [Fact]
        public async Task UploadStoresTheFileRemoveDeletesItAndANameOutsideTheFolderIsRefused() {
            HttpClient client = await SetUpAsync("restore-sql");
            string file = Path.Combine(Sql.Folder, "upload test.bak");
            File.WriteAllText(file, "backup");
            // A fresh client is not signed in, so the upload is answered with a redirect whose
            // Location starts with the login page URL.
            Assert.StartsWith(SiteFixture.ModuleUrl(typeof(LoginModule)), (await PostUploadAsync(Site.NewClient(), file)).Headers.Location.ToString());
            // a signed-in user without the restore right is refused too
            using (IServiceScope scope = Site.Factory.Services.CreateScope())
                await SiteFixture.InSiteAsync(() => scope.ServiceProvider.GetRequiredService<UserManager<UserDefinition>>().CreateAsync(
                    new UserDefinition { UserName = "plain", Email = "plain@example.com", UserStatus = UserStatusEnum.Approved }, "Plain#Pass1"));
            // A separate client signs in as the new user, so the upload that follows comes from
            // that user.
            HttpClient plain = Site.NewClient();
            await SiteFixture.PostFormAsync(plain, "/YetaWF/LoginModule/Login_Partial", new Dictionary<string, string> { { "UserName", "plain" }, { "Password", "Plain#Pass1" } });
            Assert.Equal(HttpStatusCode.Forbidden, (await PostUploadAsync(plain, file)).StatusCode);
            // The refused upload must leave nothing in the temp folder.
            Assert.False(File.Exists(Path.Combine(Sql.Temp, "upload test.bak")));

            await UploadAsync(client, file);
            Assert.Equal("backup", File.ReadAllText(Path.Combine(Sql.Temp, "upload test.bak")));
            Assert.Contains("<span class='yt_string'>upload test.bak</span>", await client.GetStringAsync(PageUrl("restore-sql")));
            // the form shown again keeps the chosen file in its name box
            Assert.Matches("<div class='t_name'>\\s*<span class='yt_text' id='\\w+'>upload test.bak</span>", await RestoreAsync(client, "restore-sql", false, "", "upload test.bak"));

            // The remove endpoint takes the bare file name and deletes the file from the temp
            // folder.
            HttpResponseMessage resp = await SiteFixture.PostFormAsync(client, RemoveUrl, new Dictionary<string, string> { { "filename", "upload test.bak" } });
            Assert.Contains("File upload test.bak successfully deleted", await resp.Content.ReadAsStringAsync());
            Assert.False(File.Exists(Path.Combine(Sql.Temp, "upload test.bak")));
            Assert.DoesNotContain("upload test.bak", await client.GetStringAsync(PageUrl("restore-sql")));

            // "../upload test.bak" taken from Temp resolves to the test's own file in Sql.Folder,
            // so the refusal and the file still being there show that names are kept inside the
            // temp folder.
            resp = await SiteFixture.PostFormAsync(client, RemoveUrl, new Dictionary<string, string> { { "filename", "../upload test.bak" } });
            Assert.Contains("File ../upload test.bak is not a valid restore file", await resp.Content.ReadAsStringAsync());
            Assert.True(File.Exists(file));
        }

        [Fact]
        public async Task ASecondRestoreIsRefusedWhileOneIsPendingAndAFailedRestoreIsLogged() {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection, never answers
            silent.Start();
            try {
                // The entry points at the listener's port, which the system assigned from port 0,
                // so the scheduled restore hangs there and is still pending when the second
                // request arrives.
                HttpClient client = await SetUpAsync("restore-silent", port: ((IPEndPoint)silent.LocalEndpoint).Port);
                Assert.Contains("Restore successfully scheduled", await RestoreAsync(client, "restore-silent", true, "Never", "none.bak"));
                Assert.Contains("A restore is already scheduled/in progress", await RestoreAsync(client, "restore-silent", true, "Other", "none.bak"));
            } finally {
                // Stopping the listener lets the pending restore fail, which the log check below
                // expects.
                silent.Stop();
            }
            Assert.Contains("Restore of SQL database Never failed", await WaitForRestoreAsync());
            // The failed restore must leave no database folder behind.
            Assert.False(Directory.Exists(Path.Combine(Sql.Data, "Never")));
            // a server removed before the scheduler runs frees the slot too
            await SiteFixture.InSiteAsync(async () => { await ScheduledRestore.ScheduleRestoreAsync("restore-removed", "Gone", "none.bak"); return 0; });
            await WaitForRestoreAsync();
        }

        [Fact]
        public async Task RestoreOfAServerThatIsNotSqlServerIsRefused() {
            // A Postgres entry gets an error on the page and no restore file field, so no restore
            // can be posted for it.
            HttpClient client = await SetUpAsync("restore-pg", ServerEntry.ServerTypeEnum.Postgres);
            string page = await client.GetStringAsync(PageUrl("restore-pg"));
            Assert.Contains("Server entry restore-pg is not a SQL Server - Only SQL Server database restores are currently supported", page);
            Assert.DoesNotContain("name='RestoreFile'", page);
        }
    }
}
