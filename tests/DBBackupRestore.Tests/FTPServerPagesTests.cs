/*
 * Drives the FTP server pages of the backup module through an admin HTTP client, and stores and
 * reads entries directly through FTPServerEntryDataProvider inside the site to set up and check
 * state. The add test shows that the page refuses its work until TestAccount has been set for the
 * client. After that, the posted connection is tried against a real FTP process started on a free
 * port. The edit test walks through validation, refused connections, a successful save and a host
 * clash, and the browse test checks the grid row, the grid data and removal.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using Xunit;

namespace DBBackupRestore.Tests;

[Collection("Site")]
public class FTPServerPagesTests {
    private readonly SiteFixture Site;
    public FTPServerPagesTests(SiteFixture site) { Site = site; }
    private const string Edit = "EditFTPServerModule/EditFTPServer_Partial";

    /// <summary>
    /// Stores an entry through the data provider instead of the page, and fails the test if the add
    /// returns false. The same object is returned, so the Id set on it by the add can be used in
    /// the later ?id= queries.
    /// </summary>
    private static async Task<FTPServerEntry> AddAsync(string host, int port = 21) {
        FTPServerEntry e = new FTPServerEntry { Host = host, Port = port, UserName = "ftpuser", Password = "ftppass" };
        Assert.True(await Pages.AddFtpAsync(e));
        return e;
    }
    /// <summary>
    /// Reads the entry back inside the site context, and returns null once it is removed, which the
    /// browse test asserts.
    /// </summary>
    private static Task<FTPServerEntry> GetAsync(int id) {
        return SiteFixture.InSiteAsync(async () => { using FTPServerEntryDataProvider dp = new FTPServerEntryDataProvider(); return await dp.GetItemAsync(id); });
    }
    private static string[] Form(int id, string host, int port, string auth = "Signon", string user = "ftpuser", string password = "ftppass") {
        return new[] { "__returnUrl", "/", "Id", id.ToString(), "Host", host, "Port", port.ToString(), "Authentication", auth, "UserName", user, "Password", password };
    }

    [Fact]
    public async Task AddFTPServerChecksTheAccountThenTestsTheConnectionAndSaves() {
        HttpClient client = await Site.AdminClientAsync();
        Assert.Contains("Unable to connect to https://ubackup.example", await Pages.GetAsync(client, typeof(AddFTPServerModule)));
        (_, string html) = await Pages.PostAsync(client, "AddFTPServerModule/AddFTPServer_Partial", Form(0, "ftp://127.0.0.3", 21));
        Assert.Contains("Unable to connect to https://ubackup.example", html);

        // Before this, both the GET and the POST answered with the account-service error, because
        // the page reaches its own logic only once the test account is set.
        await TestAccount.SetAsync(client, TestAccount.Make());
        html = await Pages.GetAsync(client, typeof(AddFTPServerModule));
        Assert.Equal(("ftp://your.ftp.server", "21"), (SiteFixture.InputValue(html, "Host"), SiteFixture.InputValue(html, "Port")));
        Assert.Contains("<option value='Signon' selected>", html);

        int port = SiteFixture.FreePort();
        using ServerProcess ftp = await ServerProcess.StartFtpAsync(Path.Combine(Site.DataFolder, "ftp-add"), "127.0.0.3", "ftpuser", "ftppass", port);
        (_, html) = await Pages.PostAsync(client, "AddFTPServerModule/AddFTPServer_Partial", Form(0, "ftp://127.0.0.3", port));
        Assert.Contains("New FTP server saved", html);
        Assert.Contains($"<span class='yt_string'>ftp://127.0.0.3</span></td><td class='t_authentication'><span>Signon</span></td><td class='t_port'><span class='yt_intvalue'>{port}</span>",
            await Pages.GetAsync(client, typeof(BrowseFTPServersModule)));
    }

    [Fact]
    public async Task EditFTPServerValidatesTestsTheConnectionSavesAndRefusesAHostInUse() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        int port = SiteFixture.FreePort();
        FTPServerEntry first = await AddAsync("ftp://first.example"), second = await AddAsync("ftp://second.example");
        string html = await Pages.GetAsync(client, typeof(EditFTPServerModule), "?id=" + second.Id);
        Assert.Equal(second.Host, SiteFixture.InputValue(html, "Host"));
        Assert.Contains("FTP Server \"ftp://second.example\"", html);

        (_, html) = await Pages.PostAsync(client, Edit, Form(second.Id, "127.0.0.2", 70000, user: "", password: ""));
        foreach (string error in new[] { "The FTP server '127.0.0.2' is invalid - it should be in the format ftp://hostname", "The Port field must be between 0 and 65535",
                "The User Name field is required", "The Password field is required" })
            Assert.Contains(error, html);

        const string host = "ftp://127.0.0.2";
        (_, html) = await Pages.PostAsync(client, Edit, Form(second.Id, host, port, "Anonymous", "", ""));
        Assert.DoesNotContain("field is required", html);
        Assert.Contains($"Can't connect to FTP server {host} - Connection refused", html);

        using ServerProcess ftp = await ServerProcess.StartFtpAsync(Path.Combine(Site.DataFolder, "ftp-edit"), "127.0.0.2", "ftpuser", "ftppass", port);
        (_, html) = await Pages.PostAsync(client, Edit, Form(second.Id, host, port, password: "wrong"));
        // The server is running now, but the wrong password still fails the connection test, so
        // nothing is saved.
        Assert.Contains($"Can't connect to FTP server {host}", html);
        (_, html) = await Pages.PostAsync(client, Edit, Form(second.Id, host, port));
        Assert.Contains("FTP server saved", html);
        FTPServerEntry saved = await GetAsync(second.Id);
        Assert.Equal((host, port), (saved.Host, saved.Port));

        (_, html) = await Pages.PostAsync(client, Edit, Form(first.Id, host, port));
        // Saving the first entry with the host the second one now holds is refused, and the first
        // keeps its old host.
        Assert.Contains($"FTP server {host} already exists", html);
        Assert.Equal(first.Host, (await GetAsync(first.Id)).Host);
    }

    [Fact]
    public async Task BrowseFTPServersListsEntriesWithEditAndRemove() {
        HttpClient client = await Pages.BehindCheckAsync(Site);
        FTPServerEntry entry = await AddAsync("ftp://browse.example", 2121);
        string html = await Pages.GetAsync(client, typeof(BrowseFTPServersModule));
        // The page is cut into table rows to find the one for this entry, so each part below is
        // checked within that row only.
        string row = Array.Find(html.Split("<tr>"), r => r.Contains(">ftp://browse.example</span>"));
        foreach (string part in new[] { $"{SiteFixture.ModuleUrl(typeof(EditFTPServerModule))}?id={entry.Id}", "Remove FTP Server</button>", "<span>Signon</span>", ">2121</span>" })
            Assert.Contains(part, row);
        (_, string rows) = await Pages.PostAsync(client, "BrowseFTPServersModule/BrowseFTPServers_GridData", "Skip", "0", "Take", "20");
        Assert.Contains(">ftp://browse.example</span>", rows);

        // Remove answers with a redirect instead of a page, and the entry is then gone from the
        // store.
        Assert.Equal(HttpStatusCode.Redirect, (await Pages.PostAsync(client, "BrowseFTPServersModule/Remove", "Id", entry.Id.ToString())).Item1);
        Assert.Null(await GetAsync(entry.Id));
    }
}
