/*
 * Lists the databases on a MySQL server and checks whether the server can be reached.
 * ValidateServerAsync reuses GetDatabasesAsync with ValidationOnly set, so connection failures
 * throw instead of giving an empty list. It then turns any exception into a message and returns
 * null on success.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.DataProvider.MySQL {

    public class MySQLDataProvider {

        public static async Task<string> ValidateServerAsync(string server, int port, string userName, string password) {
            try {
                await GetDatabasesAsync(server, port, userName, password, ValidationOnly: true);
                return null;
            } catch (Exception exc) {
                return ErrorHandling.FormatExceptionMessage(exc);
            }
        }
        public static async Task<List<string>> GetDatabasesAsync(string server, int port, string userName, string password, bool ValidationOnly = false) {
            List<string> dbs = new List<string>();
            // A blank server returns an empty list without connecting, so ValidateServerAsync
            // reports success for it.
            if (string.IsNullOrWhiteSpace(server)) return dbs;

            string connectionString = null;
            try {
                // ConnectionTimeout is 2 seconds, which keeps checks against unreachable hosts
                // short. User name and password are added only when they are not blank.
                MySqlConnectionStringBuilder sqlsb = new MySqlConnectionStringBuilder {
                    Server = server,
                    Port = (uint)port,
                    ConnectionTimeout = 2,
                };

                if (!string.IsNullOrWhiteSpace(userName)) sqlsb.UserID = userName;
                if (!string.IsNullOrWhiteSpace(password)) sqlsb.Password = password;
                connectionString = sqlsb.ToString();
            } catch (Exception) {
                // In list mode, a bad connection string or a failed open gives an empty list. In
                // validation mode the exception goes on to ValidateServerAsync.
                if (ValidationOnly) throw;
                return dbs;
            }

            using (MySqlConnection conn = new MySqlConnection(connectionString)) {
                try {
                    // IsSync chooses the blocking Open when the framework is running
                    // synchronously.
                    if (YetaWFManager.IsSync())
                        conn.Open();
                    else
                        await conn.OpenAsync();
                } catch (Exception) {
                    if (ValidationOnly) throw;
                    return dbs;
                }
                using (MySqlCommand cmd = new MySqlCommand()) {
                    cmd.Connection = conn;
                    // Failures while the query runs are not caught here, so they propagate in both
                    // modes.
                    cmd.CommandText = "SHOW DATABASES;";
                    using (MySqlDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            string db = reader.GetString(0);
                            dbs.Add(db);
                        }
                    }
                }
                return dbs;
            }
        }
    }
}
