/*
 * Starts the web site in-process on Kestrel at a free loopback port, with a new temporary data
 * folder that is deleted when the collection finishes. Tests then use its helpers to make
 * cookie-keeping clients, sign in as administrator, post forms, find module URLs, run code inside
 * the site's context and read input values from HTML. ServerProcess launches external servers, an
 * FTP server through python3 and SqlServer.dll through dotnet, and returns only once their port
 * accepts a TCP connection. SiteCollection binds SiteFixture to the "Site" collection, so all
 * classes marked with it share one site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using YetaWF.Core.Support;

namespace DBBackupRestore.Tests {

    /// <summary>The site as stubs/Site starts it, on Kestrel, with its own temporary data folder.</summary>
    public class SiteFixture : IAsyncLifetime {

        public WebApplicationFactory<Program> Factory { get; private set; }
        public string BaseUrl { get; private set; }
        /// <summary>
        /// A GUID in the name gives each fixture instance its own folder, so separate runs do not
        /// share data.
        /// </summary>
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "dbbr-tests-" + Guid.NewGuid().ToString("N"));
        public const string AdminName = "admin";
        public const string AdminPassword = "Admin#Pass1";

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port; it is read back and the
        /// listener is stopped, so the port is free for the caller to bind.
        /// </summary>
        public static int FreePort() {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Task InitializeAsync() {
            Directory.CreateDirectory(DataFolder);
            int port = FreePort();
            BaseUrl = $"http://127.0.0.1:{port}";
            // Points the module's CommAPI URL at this same site, set before the server starts, so
            // the module's calls to CommAPI reach the test server.
            Environment.SetEnvironmentVariable("Alnonix_DBBackupRestore_CommAPIUrl", BaseUrl + "/CommAPI/");
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => {
                b.UseSetting("DataFolder", DataFolder);
                // Both the data folder and the backup log go into the temporary folder, away from
                // any other data.
                b.UseSetting("Alnonix_DBBackupRestore:BackupLog", DataFolder);
                // Adding the test assembly as an application part makes the site serve
                // TestAccountController.
                b.ConfigureServices(s => s.AddControllers().AddApplicationPart(typeof(TestAccountController).Assembly));
            });
            // Kestrel makes the factory run a real socket server on the chosen port, so plain
            // HttpClient instances and external processes can reach BaseUrl.
            Factory.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            Factory.StartServer();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync() {
            await Factory.DisposeAsync();
            // Deletion errors are ignored so that a locked or already removed file does not fail
            // teardown.
            try { Directory.Delete(DataFolder, true); } catch (Exception) { }
        }

        /// <summary>A browser-like client: keeps cookies, does not follow redirects.</summary>
        public HttpClient NewClient() {
            // Each call makes a separate cookie jar, which is a separate session; redirects are
            // not followed so that tests can assert on the 302 and its Location.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
        }

        /// <summary>A client signed in as the administrator (registered on first use).</summary>
        public async Task<HttpClient> AdminClientAsync() {
            HttpClient client = NewClient();
            // Registration is tried first. When a user already exists, the register post redirects
            // to "/" without setting a cookie, and that is the signal to log in instead.
            HttpResponseMessage resp = await PostFormAsync(client, "/Alnonix_DBBackupRestore/RegisterModule/Register_Partial", new Dictionary<string, string> {
                { "UserName", AdminName }, { "Email", "admin@example.com" }, { "Password", AdminPassword }, { "ConfirmPassword", AdminPassword },
            });
            if (resp.Headers.Location?.ToString() == "/" && !resp.Headers.Contains("Set-Cookie")) {
                resp = await PostFormAsync(client, "/YetaWF/LoginModule/Login_Partial", new Dictionary<string, string> {
                    { "UserName", AdminName }, { "Password", AdminPassword },
                });
            }
            // Anything other than a redirect fails here, rather than returning a client that is
            // not signed in.
            Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
            return client;
        }

        public static Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, Dictionary<string, string> fields) {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> f in fields)
                content.Add(new StringContent(f.Value ?? ""), f.Key);
            return client.PostAsync(url, content);
        }

        public static string ModuleUrl(Type moduleType) {
            // A module's page is addressed as "/!Mod/" followed by its permanent GUID.
            return YetaWF.Core.Modules.ModuleDefinition.GetPermanentGuid(moduleType) is Guid g ? "/!Mod/" + g : null;
        }

        /// <summary>Runs code inside the site's context (its own manager), as the scheduler does.</summary>
        public static Task<T> InSiteAsync<T>(Func<Task<T>> func) {
            return Task.Run(async () => {
                // The manager instance is made on the thread-pool task before func runs, so the
                // data providers that func uses have a site context.
                YetaWFManager.MakeInstance();
                return await func();
            });
        }

        /// <summary>The value of an input field in a page.</summary>
        public static string InputValue(string html, string name) {
            // Matches only inputs written with single-quoted attributes and name before value in
            // the same tag. Returns null when there is no match and decodes entities in the value.
            Match m = Regex.Match(html, $"name='{Regex.Escape(name)}'[^>]*value='([^']*)'");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }

    /// <summary>A server process of the test's own on a loopback port (a free one unless given), stopped by its PID when disposed.</summary>
    public sealed class ServerProcess : IDisposable {
        public Process Proc { get; private set; }
        public int Port { get; private set; }

        public static async Task<ServerProcess> StartAsync(string file, Func<int, string> args, string ip = "127.0.0.1", int port = 0) {
            ServerProcess s = new ServerProcess { Port = port != 0 ? port : SiteFixture.FreePort() };
            // Both streams are redirected and read asynchronously, so the child process does not
            // stall on full pipes.
            s.Proc = Process.Start(new ProcessStartInfo(file, args(s.Port)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            s.Proc.BeginOutputReadLine();
            s.Proc.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a TCP connect to the
            // port succeeds.
            for (int i = 0; i < 100; i++) {
                try { using TcpClient c = new TcpClient(); await c.ConnectAsync(IPAddress.Parse(ip), s.Port); return s; } catch (SocketException) { await Task.Delay(100); }
            }
            // On timeout the process is killed before the exception is thrown.
            s.Dispose();
            throw new Exception($"{file} did not start");
        }
        /// <summary>Debian's pyftpdlib serving the folder.</summary>
        public static Task<ServerProcess> StartFtpAsync(string dir, string ip, string user, string password, int port = 0) {
            Directory.CreateDirectory(dir);
            // The lambda receives the chosen port. The folder is created first so the server has a
            // root, and -w lets clients write to it.
            return StartAsync("/usr/bin/python3", p => $"-m pyftpdlib -i {ip} -p {p} -w -d \"{dir}\" -u {user} -P {password}", ip, port);
        }
        /// <summary>The SQL Server stand-in; each sub-folder of the data folder is a database.</summary>
        public static Task<ServerProcess> StartSqlAsync(string dataFolder, string user, string password) {
            // SqlServer.dll is taken from the test output folder and given the port, data folder
            // and credentials.
            return StartAsync("dotnet", p => $"\"{Path.Combine(AppContext.BaseDirectory, "SqlServer.dll")}\" {p} \"{dataFolder}\" {user} {password}");
        }
        /// <summary>
        /// InvalidOperationException arises when there is no running process to kill; it is ignored
        /// so that Dispose can be called again.
        /// </summary>
        public void Dispose() { try { Proc.Kill(); Proc.WaitForExit(); } catch (InvalidOperationException) { } }
    }

    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }
}
