/*
 * Lists the non-template databases on a PostgreSQL server and checks whether it can be reached.
 * ValidateServerAsync calls GetDatabasesAsync with ValidationOnly true, so errors in building the
 * connection string or opening the connection are rethrown. It formats those errors into a message
 * and returns null on success. In normal mode the same errors give an empty list.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.DataProvider.Postgres {

    public class PostgresDataProvider {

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
            // A blank server is never contacted: the list is empty, and validation returns null.
            if (string.IsNullOrWhiteSpace(server)) return dbs;

            string connectionString = null;
            try {
                NpgsqlConnectionStringBuilder sqlsb = new NpgsqlConnectionStringBuilder {
                    Host = server,
                    Port = port,
                    Timeout = 2,
                };
                if (!string.IsNullOrWhiteSpace(userName)) sqlsb.Username = userName;
                if (!string.IsNullOrWhiteSpace(password)) sqlsb.Password = password;
                connectionString = sqlsb.ToString();
            } catch (Exception) {
                if (ValidationOnly) throw;
                return dbs;
            }

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString)) {
                try {
                    // The synchronous Open is used when YetaWFManager.IsSync reports a synchronous
                    // request.
                    if (YetaWFManager.IsSync())
                        conn.Open();
                    else
                        await conn.OpenAsync();
                } catch (Exception) {
                    if (ValidationOnly) throw;
                    return dbs;
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand()) {
                    cmd.Connection = conn;
                    // The datistemplate filter excludes template databases such as template0 and
                    // template1. Errors from this query are not caught and propagate in either
                    // mode.
                    cmd.CommandText = "SELECT datname FROM pg_database WHERE NOT datistemplate";
                    using (NpgsqlDataReader reader = cmd.ExecuteReader()) {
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
