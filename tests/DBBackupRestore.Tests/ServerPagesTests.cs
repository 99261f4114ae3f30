/*
 * Pages collects the HTTP and data helpers that these tests and the FTP page tests share: form
 * posting with HTML-decoded answers, module page reads, server form building and direct store
 * access inside the site. ServerPagesTests drives the add, edit, browse and display pages for
 * database server entries and the notification list endpoints. It uses real PostgreSQL and MariaDB
 * logins prepared by MakeDatabases, a SQL server process for the databases component, and free
 * ports wherever a connection must fail. Page work is gated on an account check, so most tests
 * first go through BehindCheckAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;
using YetaWF.Core.Serializers;

namespace DBBackupRestore.Tests;

public static class Pages {
    /// <summary>
    /// Name of the test database on both PostgreSQL and MariaDB. MariaDB also gets a second one
    /// with "2" appended, which the edit test selects.
    /// </summary>
    public const string Db = "ubackup_pages";

    /// <summary>PostgreSQL's "ubackup" (the login's default database) and the test databases on PostgreSQL and MariaDB.</summary>
    public static void MakeDatabases() {
        // Each CREATE runs separately, and the PostgresException for a database that already
        // exists is ignored, so repeated calls do no harm.
        using (Npgsql.NpgsqlConnection c = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=ubackup;Password=ubackup;Database=postgres")) {
            c.Open();
            foreach (string db in new[] { "ubackup", Db })
                try { new Npgsql.NpgsqlCommand($"CREATE DATABASE {db}", c).ExecuteNonQuery(); } catch (Npgsql.PostgresException) { } // made before
        }
        using MySql.Data.MySqlClient.MySqlConnection m = new MySql.Data.MySqlClient.MySqlConnection("Server=127.0.0.1;Uid=ubackup;Pwd=ubackup");
        m.Open();
        // IF NOT EXISTS makes this statement safe to rerun, and both MariaDB databases are made in
        // one command.
        new MySql.Data.MySqlClient.MySqlCommand($"CREATE DATABASE IF NOT EXISTS {Db}; CREATE DATABASE IF NOT EXISTS {Db}2", m).ExecuteNonQuery();
    }

    public static async Task<HttpClient> BehindCheckAsync(SiteFixture site) {
        // Setting the test account lets pages pass their account check instead of showing the
        // service error.
        HttpClient client = await site.AdminClientAsync();
        await TestAccount.SetAsync(client, TestAccount.Make());
        return client;
    }

    /// <summary>Posts name/value pairs (names may repeat, as checked boxes do).</summary>
    public static async Task<(HttpStatusCode, string)> PostAsync(HttpClient client, string path, params string[] kv) {
        MultipartFormDataContent content = new MultipartFormDataContent();
        // Reads pairs only while a value follows its name, so an odd trailing name is dropped. For
        // example, ("Skip","0","Take","20") posts two parts, and a repeated name becomes repeated
        // parts.
        for (int i = 0; i + 1 < kv.Length; i += 2) content.Add(new StringContent(kv[i + 1]), kv[i]);
        HttpResponseMessage resp = await client.PostAsync("/Alnonix_DBBackupRestore/" + path, content);
        // Answers are HTML-decoded so that assertions can use plain characters.
        return (resp.StatusCode, WebUtility.HtmlDecode(await resp.Content.ReadAsStringAsync()));
    }
    public static async Task<string> GetAsync(HttpClient client, Type module, string query = "") {
        return WebUtility.HtmlDecode(await client.GetStringAsync(SiteFixture.ModuleUrl(module) + query));
    }

    /// <summary>The server form for the type's field prefix (Postgres, MySQL).</summary>
    public static string[] ServerForm(string name, string type, int port, params string[] more) {
        // The ServerType value for MySQL is "MySql", while the field prefix stays "MySQL", giving
        // MySQLServer, MySQLPort and so on. FTPServer 0 leaves no FTP entry chosen, and the pairs
        // in more are appended last.
        return new[] { "__returnUrl", "/", "Name", name, "ServerType", type == "MySQL" ? "MySql" : type, type + "Server", "127.0.0.1", type + "Port", port.ToString(),
            type + "UserName", "ubackup", type + "Password", "ubackup", "FTPServer", "0", "FTPFolder", "/" }.Concat(more).ToArray();
    }

    /// <summary>Stores an entry as the data provider does; the opt-in error that follows the save is expected.</summary>
    public static Task<ServerEntry> SeedAsync(ServerEntry entry) {
        return SiteFixture.InSiteAsync(async () => {
            using ServerEntryDataProvider dp = new ServerEntryDataProvider();
            // The add is expected to throw Error after storing, and the test fails here if it does
            // not throw. The object passed in is returned, not a reread copy.
            await Assert.ThrowsAsync<YetaWF.Core.Support.Error>(() => dp.AddItemAsync(entry));
            return entry;
        });
    }
    public static Task<ServerEntry> EntryAsync(string name) {
        // Returns null when no entry has the name, which the rename and remove tests assert.
        return SiteFixture.InSiteAsync(async () => { using ServerEntryDataProvider dp = new ServerEntryDataProvider(); return await dp.GetItemAsync(name); });
    }
    public static Task<bool> AddFtpAsync(FTPServerEntry e) {
        return SiteFixture.InSiteAsync(async () => { using FTPServerEntryDataProvider dp = new FTPServerEntryDataProvider(); return await dp.AddItemAsync(e); });
    }
}

[Collection("Site")]
public class ServerPagesTests {
    private readonly SiteFixture Site;
    /// <summary>
    /// xUnit builds the class for each test, so the databases are made before every test, and
    /// MakeDatabases tolerates existing ones.
    /// </summary>
    public ServerPagesTests(SiteFixture site) { Site = site; Pages.MakeDatabases(); }
    private const string Add = "AddServerModule/AddServer_Partial", Edit = "EditServerModule/EditServer_Partial";

    [Fact]
    public async Task AddServerChecksTheAccountOnPostThenBehindItTestsTheConnectionAppliesValidatesAndSaves() {
        HttpClient client = await Site.AdminClientAsync();
        // Without a test account, both the GET and the POST answer with the account-service error.
        Assert.Contains("Unable to connect to https://ubackup.example", await Pages.GetAsync(client, typeof(AddServerModule)));
        (_, string html) = await Pages.PostAsync(client, Add, Pages.ServerForm("add1", "Postgres", 5432));
        Assert.Contains("Unable to connect to https://ubackup.example", html);

        await TestAccount.SetAsync(client, TestAccount.Make());
        html = await Pages.GetAsync(client, typeof(AddServerModule));
        // Defaults of a new form: port 1433 for SQL Server, 14 for folder retention, and "/" as
        // the FTP folder.
        Assert.Equal(("1433", "14", "/"), (SiteFixture.InputValue(html, "SQLPort"), SiteFixture.InputValue(html, "FolderRetention"), SiteFixture.InputValue(html, "FTPFolder")));
        // SQL Server is the default type, so the PostgreSQL port row is rendered hidden.
        Assert.Matches("t_postgresport' data-processif='[^']*' style='display:none'>", html);
        // the hidden PostgreSQL port posts back as the page holds it when the type changes
        (_, html) = await Pages.PostAsync(client, Add, "__returnUrl", "/", "Name", "add1", "ServerType", "Postgres", "PostgresPort", SiteFixture.InputValue(html, "PostgresPort"));
        // Posting type Postgres with only a few fields re-renders the form with the PostgreSQL row
        // shown and its port at 5432.
        Assert.Equal("5432", SiteFixture.InputValue(html, "PostgresPort"));
        Assert.Matches("t_postgresport' data-processif='[^']*'>", html);

        (_, html) = await Pages.PostAsync(client, Add, Pages.ServerForm("add1", "Postgres", SiteFixture.FreePort()));
        // Nothing listens on a free port, so the access error is attached to the PostgreSQL server
        // field.
        Assert.Matches("t_postgresserver'[^>]*>[^\\n]*field-validation-error'>The PostgreSQL database server cannot be accessed", html);

        (_, html) = await Pages.PostAsync(client, Add, Pages.ServerForm("add1", "Postgres", 5432, "__apply", "Apply"));
        // Apply re-renders the form with the server's databases listed as checkboxes and no
        // validation errors.
        Assert.Contains($"name='PostgresDatabases' value='{Pages.Db}' />", html);
        Assert.DoesNotContain("field-validation-error", html);

        (_, html) = await Pages.PostAsync(client, Add, Pages.ServerForm("add1", "Postgres", 5432));
        // A plain save with nothing chosen reports all three missing choices at once.
        foreach (string error in new[] { "Both FTP and folder backups are disabled", "No PostgreSQL databases have been selected", "No backup schedule has been selected" })
            Assert.Contains(error, html);

        // good ends with the RunDateTime name but no value, so appending a date completes the last
        // pair.
        string[] good = Pages.ServerForm("add1", "Postgres", 5432, "PostgresDatabases", Pages.Db, "FolderEnabled", "true", "FolderLocation", Site.DataFolder,
            "EnableRunDateTime", "true", "NotificationEmails.index", "k", "NotificationEmails[k].Email", "ops@example.com", "Interval", "1.00:00:00", "RunDateTime");
        (_, html) = await Pages.PostAsync(client, Add, good.Append("2001-01-01T10:00").ToArray());
        // A one-time date in the past is refused, and the next post with a future date is saved.
        Assert.Contains("The date/time for the one time backup is in the past", html);

        (_, html) = await Pages.PostAsync(client, Add, good.Append("2099-01-01T10:00").ToArray());
        // The entry is saved even though the notification service could not be contacted about the
        // emails.
        Assert.Contains("The email addresses have been saved but we can't contact", html);
        ServerEntry saved = await Pages.EntryAsync("add1");
        Assert.Equal((ServerEntry.ServerTypeEnum.Postgres, Pages.Db, "ops@example.com"), (saved.ServerType, saved.Databases.Single(), saved.NotificationEmails.Single().Email));
        Assert.Null(saved.Interval); // posted by its hidden row, while Enable Backup Frequency is off
    }

    [Fact]
    public async Task EditServerShowsTheTypesFieldsAppliesTheNewConnectionAndSavesARenamedEntryWithItsLists() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        // Nothing listens on this free port, so the seeded MySQL entry cannot be reached.
        int closed = SiteFixture.FreePort();
        // Seeded through the store instead of the page, with one database, one email and a daily
        // interval, to show what the edit page reads back.
        await Pages.SeedAsync(new ServerEntry { Name = "edit1", ServerType = ServerEntry.ServerTypeEnum.MySql, MySQLServer = "127.0.0.1", MySQLPort = closed,
            Databases = new SerializableList<string> { Pages.Db }, Interval = TimeSpan.FromDays(1), LastBackup = DateTime.UtcNow,
            NotificationEmails = new SerializableList<ServerEntry.EmailEntry> { new ServerEntry.EmailEntry { Email = "a@example.com" } } });

        string html = await Pages.GetAsync(client, typeof(EditServerModule), "?name=edit1");
        foreach (string category in new[] { "DB Server", "Folder Backup", "FTP Backup", "Notifications", "Schedule" })
            Assert.Contains($"<legend>{category}</legend>", html);
        Assert.Contains("name='MySQLServer'", html);
        // Because the server cannot be reached, the page has no list of databases to show.
        Assert.DoesNotContain("name='MySQLDatabases'", html); // nothing is listed from the closed port
        Assert.Matches("name='NotificationEmails\\[0\\].Email' value='a@example.com'", html);
        Assert.Contains("(n/a)", html);

        (_, html) = await Pages.PostAsync(client, Edit, Pages.ServerForm("edit1", "MySQL", closed, "OriginalName", "edit1"));
        // A MySQL post to the closed port puts the access error on the server field.
        Assert.Matches("t_mysqlserver'[^>]*>[^\\n]*field-validation-error'>The MySQL database server cannot be accessed", html);

        (_, html) = await Pages.PostAsync(client, Edit, Pages.ServerForm("edit1", "MySQL", 3306, "OriginalName", "edit1", "__apply", "Apply"));
        // Apply against port 3306 lists the databases there, including the second one.
        Assert.Contains($"name='MySQLDatabases' value='{Pages.Db}2' />", html);

        (_, html) = await Pages.PostAsync(client, Edit, Pages.ServerForm("edit1b", "MySQL", 3306, "OriginalName", "edit1",
            "MySQLDatabases", Pages.Db, "MySQLDatabases", Pages.Db + "2", "FolderEnabled", "true", "FolderLocation", Site.DataFolder, "WeeklyDay", "Monday", "WeeklyTimeOfDay", "03:30",
            "Interval", "1.00:00:00", "DailyTimeOfDay1", "01:00", "RunDateTime", "2001-01-01T10:00", // hidden rows of the schedules turned off
            "NotificationEmails.index", "0", "NotificationEmails[0].Email", "a@example.com", "NotificationEmails.index", "x", "NotificationEmails[x].Email", "b@example.com",
            "NotificationPhones.index", "p", "NotificationPhones[p].PhoneNumber", "+15555550100", "NotificationPhones[p].DisplayNumber", "(555) 555-0100"));
        Assert.Contains("The email addresses have been saved but we can't contact", html);
        // Posting a new Name with OriginalName edit1 renames the entry: the old name is gone, and
        // the new one holds the posted lists.
        Assert.Null(await Pages.EntryAsync("edit1"));
        ServerEntry saved = await Pages.EntryAsync("edit1b");
        Assert.Equal(new[] { Pages.Db, Pages.Db + "2" }, saved.Databases);
        // Email rows use arbitrary index keys ("0", "x") and are saved in posted order.
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, saved.NotificationEmails.Select(e => e.Email));
        Assert.Equal("+15555550100", saved.NotificationPhones.Single().PhoneNumber);
        // Only the weekly schedule was on, so the values posted in the hidden rows of the other
        // schedules end up null, while the weekly day and time are kept.
        Assert.Equal((DayOfWeek.Monday, "03:30", null, null, null), (saved.WeeklyDay, saved.WeeklyTimeOfDay.ToString(), saved.Interval, saved.DailyTimeOfDay1, saved.RunDateTime));
    }

    [Fact]
    public async Task BrowseServersListsEntriesWithTheirActionsRunsCancelsAndRemoves() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        // LastBackup is 2030-01-02 03:04 UTC with a one-day interval, and the row is checked for
        // both that time and 2030-01-03 03:04.
        await Pages.SeedAsync(new ServerEntry { Name = "browse1", Description = "Browse me", ServerType = ServerEntry.ServerTypeEnum.Postgres, PostgresServer = "127.0.0.1",
            PostgresPort = SiteFixture.FreePort(), Interval = TimeSpan.FromDays(1), LastBackup = new DateTime(2030, 1, 2, 3, 4, 0, DateTimeKind.Utc) });

        string html = await Pages.GetAsync(client, typeof(BrowseServerModule));
        string row = html.Split("<tr>").Single(r => r.Contains("<span class='yt_string'>browse1</span>"));
        foreach (string part in new[] { ">Display</a>", "?name=browse1' title='Edit database server'", "Remove Database Server</button>", "Run Backup Now</button>", "Restore</a>",
                "<td class='t_running'><input type='checkbox' disabled /></td>", "Browse me", "<span>PostgreSQL</span>", "2030-01-03 03:04", "2030-01-02 03:04" })
            Assert.Contains(part, row);
        // The entry is not running, so its row offers no cancel action.
        Assert.DoesNotContain("Cancel Backup", row);

        (_, string rows) = await Pages.PostAsync(client, "BrowseServerModule/BrowseServer_GridData", "Skip", "0", "Take", "20");
        Assert.Contains("<span class='yt_string'>browse1</span>", rows);

        (_, html) = await Pages.PostAsync(client, "BrowseServerModule/CancelBackup", "Name", "browse1");
        // Cancelling an entry that is not running answers with a notice.
        Assert.Contains("Backup of database server browse1 is no longer running", html);

        (_, html) = await Pages.PostAsync(client, "BrowseServerModule/Backup", "Name", "browse1");
        Assert.Contains("Backup successfully started", html);
        // Starting a backup records a forced run time on the entry, which is checked through the
        // store.
        Assert.NotNull((await Pages.EntryAsync("browse1")).RunForcedDateTime);

        // Remove answers with a redirect and deletes the entry.
        Assert.Equal(HttpStatusCode.Redirect, (await Pages.PostAsync(client, "BrowseServerModule/Remove", "Name", "browse1")).Item1);
        Assert.Null(await Pages.EntryAsync("browse1"));
    }

    [Fact]
    public async Task DisplayServerShowsSettingsAndTheLogWhichGetServerLogAnswers() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        // The FTP entry is added first so that its Id can be stored in the server entry, and the
        // page shows its host.
        FTPServerEntry ftp = new FTPServerEntry { Host = "ftp://display.example" };
        await Pages.AddFtpAsync(ftp);
        await Pages.SeedAsync(new ServerEntry { Name = "display1", Description = "Nightly set", ServerType = ServerEntry.ServerTypeEnum.MySql, FolderEnabled = true,
            FolderLocation = "/srv/backups", FTPEnabled = true, FTPServer = ftp.Id, LastBackup = DateTime.UtcNow });

        string html = await Pages.GetAsync(client, typeof(DisplayServerModule), "?name=display1");
        foreach (string part in new[] { "Nightly set", "<span>MySQL</span>", "/srv/backups", ">ftp://display.example</span>", "** No Log Available **" })
            Assert.Contains(part, html);

        (_, string json) = await Pages.PostAsync(client, "DisplayServerModule/GetServerLog", "name", "display1");
        // GetServerLog answers with a JSON string, hence the quotes, and before any log file
        // exists it returns the placeholder text.
        Assert.Equal("\"** No Log Available **\"", json);
        // The log path comes from BackupLogging for the server name. Its folder may not exist yet,
        // so it is created before writing.
        string logFile = await SiteFixture.InSiteAsync(() => Task.FromResult(new Alnonix.Modules.DBBackupRestore.BackupLog.BackupLogging().GetFileName("display1")));
        Directory.CreateDirectory(Path.GetDirectoryName(logFile));
        File.WriteAllText(logFile, "Backup of display1 started");
        (_, json) = await Pages.PostAsync(client, "DisplayServerModule/GetServerLog", "name", "display1");
        // Once the file exists, its text comes back as written.
        Assert.Equal("\"Backup of display1 started\"", json);
    }

    [Fact]
    public async Task NotificationListsAddRowsAndRefuseInvalidOrDuplicateInputOrWhatTheServiceRefuses() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        // Each call posts the current list as JSON with one address already in it, the field
        // prefix for new rows, and the address to add.
        Task<(HttpStatusCode, string)> AddEmail(string email) => Pages.PostAsync(client, "ListOfEmailAddresses/AddEmailAddressHTML",
            "data", "[{\"Email\":\"a@example.com\"}]", "fieldPrefix", "NotificationEmails", "newEmailAddress", email);
        Assert.Equal((HttpStatusCode.BadRequest, "The email address is invalid"), await AddEmail("not-an-address"));
        // The duplicate check ignores case, so an address that differs from the listed one only in
        // case counts as already added.
        Assert.Equal((HttpStatusCode.BadRequest, "Email address A@example.com has already been added"), await AddEmail("A@example.com"));
        (HttpStatusCode status, string answer) = await AddEmail("b@example.com");
        Assert.Equal(HttpStatusCode.OK, status);
        // A valid address comes back as a single table row, whose input name holds an index key in
        // the NotificationEmails list.
        Assert.Matches("^<tr>.*name='NotificationEmails\\[\\w+\\]\\.Email' value='b@example.com'.*</tr>$", answer);
        Assert.Contains("(n/a)", answer);

        // The phone add, the phone opt-in resend and the email opt-in resend all reach the
        // notification service, which refuses them, so each returns 400 with the same message.
        // post[0] is the path and the rest are its pairs.
        foreach (string[] post in new[] { new[] { "ListOfPhoneNumbers/AddPhoneNumber", "data", "[]", "fieldPrefix", "NotificationPhones", "newPhoneNumber", "+15555550100" },
                new[] { "ListOfPhoneNumbers/ResendOptinMessageAsync", "phoneNumber", "+15555550100" }, new[] { "ListOfEmailAddresses/ResendOptinMessage", "Email", "a@example.com" } })
            Assert.Equal((HttpStatusCode.BadRequest, "Can't reach https://ubackup.example - Error Forbidden"), await Pages.PostAsync(client, post[0], post.Skip(1).ToArray()));
    }

    [Fact]
    public async Task DatabasesComponentListsSqlServerDatabasesAndTheFtpDropDownListsEntries() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        // The server process shows each folder in its data folder as a database, so Sales and
        // Payroll are made before it starts.
        string data = Path.Combine(Site.DataFolder, "sqlserver");
        Directory.CreateDirectory(Path.Combine(data, "Sales"));
        Directory.CreateDirectory(Path.Combine(data, "Payroll"));
        await Pages.AddFtpAsync(new FTPServerEntry { Host = "ftp://dropdown.example" });
        using ServerProcess sql = await ServerProcess.StartSqlAsync(data, "sa", "Passw0rd!");
        int port = sql.Port;
        (_, string html) = await Pages.PostAsync(client, Add, "__returnUrl", "/", "Name", "sql1", "ServerType", "Sql", "SQLServer", "127.0.0.1",
            "SQLPort", port.ToString(), "SQLUserName", "sa", "SQLPassword", "Passw0rd!", "FTPFolder", "/", "__apply", "Apply");
        // Apply on a SQL Server entry lists both databases, and the FTP drop-down starts at value
        // 0, shown as "(select)".
        foreach (string part in new[] { "name='SQLDatabases' value='Sales' />", "name='SQLDatabases' value='Payroll' />", "<option value='0' selected>(select)</option>" })
            Assert.Contains(part, html);
        // Stored FTP entries follow in the drop-down, each with its numeric Id as the value.
        Assert.Matches("<option value='\\d+'>ftp://dropdown.example</option>", html);
    }
}
