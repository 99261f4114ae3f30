using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DBBackupRestore.Tests {

    /// <summary>
    /// Test code only: puts account data of the test's own making into the caller's session, where the
    /// module's account cache looks first, so a test can begin behind the account check.
    /// </summary>
    public class TestAccountController : Controller {
        [HttpPost]
        public async Task<IActionResult> Set() {
            using StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8);
            HttpContext.Session.Set("AccountInfo", Encoding.UTF8.GetBytes(await reader.ReadToEndAsync()));
            return Ok();
        }
    }

    public static class TestAccount {
        /// <summary>An account allowing the given number of database and FTP servers (0 = any).</summary>
        public static CommDataProvider.AccountInfoDated Make(int dbs = 0, int ftps = 0) {
            return new CommDataProvider.AccountInfoDated {
                Created = DateTime.UtcNow,
                Features = new CommDataProvider.FeaturesInfo { DB = dbs, FTP = ftps },
                AccountInfo = new CommDataProvider.AccountInfo {
                    EmailAddress = "owner@example.com",
                    AccountData = $"{{\"DB\":{dbs},\"FTP\":{ftps}}}",
                    SMS = new CommDataProvider.AccountInfo.Transport(),
                    Email = new CommDataProvider.AccountInfo.Transport(),
                },
            };
        }

        /// <summary>Puts the account data into the client's session on the site.</summary>
        public static async Task SetAsync(HttpClient client, CommDataProvider.AccountInfoDated account) {
            HttpResponseMessage resp = await client.PostAsync("/Test/TestAccount/Set", new StringContent(System.Text.Json.JsonSerializer.Serialize(account)));
            resp.EnsureSuccessStatusCode();
        }
    }
}
