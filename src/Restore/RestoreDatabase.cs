using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Data.SqlClient;
using Alnonix.Modules.DBBackupRestore.Backup;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.Localize;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Restore {

    /// <summary>
    /// Restores a SQL Server database from a backup file in the SQL temp folder. A .zip, .tar or
    /// .tar.gz file is first unpacked there to its .bak file, which is removed again afterwards.
    /// </summary>
    public class RestoreDatabase {

        public async Task<BackupAll.BackupInfo> RestoreAsync(ServerEntry server, string database, string fileName, List<string> log, bool inScheduler) {

            BackupAll.BackupInfo info = new BackupAll.BackupInfo { Success = true };
            Config config = await ConfigDataProvider.GetConfigAsync();
            string filePath = Path.Combine(config.SQLTempFolder, fileName);
            string? unpackedPath = null;

            try {
                AddInfo(info, log, this.__ResStr("restoreStart", "Restoring SQL database {0} from {1}", database, fileName));
                string lower = fileName.ToLower();
                if (lower.EndsWith(".zip") || lower.EndsWith(".tar") || lower.EndsWith(".tar.gz")) {
                    unpackedPath = Unpack(filePath, config.SQLTempFolder);
                    AddInfo(info, log, this.__ResStr("unpacked", "Unpacked {0} to {1}", fileName, Path.GetFileName(unpackedPath)));
                }

                SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder {
                    DataSource = $"{server.SQLServer},{server.SQLPort}",
                };
                if (!string.IsNullOrWhiteSpace(server.SQLUserName))
                    connString.UserID = server.SQLUserName;
                if (!string.IsNullOrWhiteSpace(server.SQLPassword))
                    connString.Password = server.SQLPassword;

                using (SqlConnection conn = new SqlConnection(connString.ToString())) {
                    await conn.OpenAsync();
                    using (SqlCommand cmd = new SqlCommand("RESTORE DATABASE @Database FROM DISK = @FileName WITH REPLACE", conn)) {
                        // A restore may take as long as a backup.
                        cmd.CommandTimeout = 3600;
                        cmd.Parameters.AddWithValue("@Database", database);
                        cmd.Parameters.AddWithValue("@FileName", unpackedPath ?? filePath);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                AddInfo(info, log, this.__ResStr("restoreDone", "Restored SQL database {0}", database));
            } catch (Exception exc) {
                info.Success = false;
                string msg = this.__ResStr("restoreFail", "Restore of SQL database {0} failed - {1}", database, ErrorHandling.FormatExceptionMessage(exc));
                info.AddError(msg);
                log?.Add(msg);
            } finally {
                if (unpackedPath != null && File.Exists(unpackedPath))
                    File.Delete(unpackedPath);
            }
            return info;
        }

        private static void AddInfo(BackupAll.BackupInfo info, List<string> log, string message) {
            info.AddInfo(message);
            log?.Add(message);
        }

        /// <summary>
        /// Where a file of the archive is unpacked: under its own name, or a new one when a file of that
        /// name (e.g. an uploaded .bak) is in the folder already, as the unpacked file is deleted afterwards.
        /// </summary>
        private static string UnpackTarget(string folder, string name) {
            string target = Path.Combine(folder, name);
            return File.Exists(target) ? Path.Combine(folder, Guid.NewGuid().ToString("N") + "_" + name) : target;
        }

        /// <summary>
        /// Extracts the .bak file held in a .zip, .tar or .tar.gz archive into the folder and
        /// returns its path.
        /// </summary>
        private string Unpack(string archive, string folder) {
            if (archive.ToLower().EndsWith(".zip")) {
                using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                    ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.Name.ToLower().EndsWith(".bak")) ?? zip.Entries.FirstOrDefault(e => e.Name != "")
                        ?? throw new Error(this.__ResStr("emptyArchive", "The file {0} contains no backup file", Path.GetFileName(archive)));
                    string target = UnpackTarget(folder, Path.GetFileName(entry.Name));
                    entry.ExtractToFile(target, true);
                    return target;
                }
            }
            using (Stream fileStream = File.OpenRead(archive)) {
                Stream stream = archive.ToLower().EndsWith(".gz") ? new GZipInputStream(fileStream) : fileStream;
                using (TarInputStream tar = new TarInputStream(stream, System.Text.Encoding.UTF8)) {
                    TarEntry? entry;
                    while ((entry = tar.GetNextEntry()) != null) {
                        if (entry.IsDirectory) continue;
                        string target = UnpackTarget(folder, Path.GetFileName(entry.Name));
                        using (Stream output = File.Create(target))
                            tar.CopyEntryContents(output);
                        return target;
                    }
                }
            }
            throw new Error(this.__ResStr("emptyArchive", "The file {0} contains no backup file", Path.GetFileName(archive)));
        }
    }
}
