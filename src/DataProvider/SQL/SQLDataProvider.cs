/*
 * Lists the user databases on a SQL Server instance and checks whether it can be reached.
 * ValidateServerAsync calls GetDatabasesAsync in validation mode, where failures in the connection
 * string or the open are rethrown. It converts the exception to a message and returns null on
 * success. In list mode those same failures give an empty list.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.DataProvider.SQL {

    public class SQLDataProvider : IExternalDataProvider {

        public SQLDataProvider() { }

        public void Register() {
            // this is not actually a data provider, it is just used to access a SQL server
        }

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
            // A blank server gives an empty list with no connection attempt, which validation
            // treats as success.
            if (string.IsNullOrWhiteSpace(server)) return dbs;

            string connectionString = null;
            try {
                SqlConnectionStringBuilder sqlsb = new SqlConnectionStringBuilder();
                // Server and port form one DataSource joined by a comma, for example
                // "dbhost,1433". ConnectTimeout is 2 seconds.
                sqlsb.DataSource = $"{server},{port}";
                if (!string.IsNullOrWhiteSpace(userName)) sqlsb.UserID = userName;
                if (!string.IsNullOrWhiteSpace(password)) sqlsb.Password = password;
                sqlsb.ConnectTimeout = 2;
                connectionString = sqlsb.ToString();
            } catch (Exception) {
                if (ValidationOnly) throw;
                return dbs;
            }

            using (SqlConnection conn = new SqlConnection(connectionString)) {
                try {
                    // Opens the connection synchronously when the framework runs in sync mode, and
                    // asynchronously otherwise.
                    if (YetaWFManager.IsSync())
                        conn.Open();
                    else
                        await conn.OpenAsync();
                } catch (Exception) { 
                    if (ValidationOnly) throw;
                    return dbs;
                }
                using (SqlCommand cmd = new SqlCommand()) {
                    cmd.Connection = conn;
                    // The four system databases are filtered out by name. Query errors are not
                    // caught here and reach the caller in both modes.
                    cmd.CommandText = "SELECT name FROM master.sys.databases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')";
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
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
