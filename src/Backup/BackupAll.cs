/*
 * Runs one backup pass for a configured database server entry. Each listed database is dumped: SQL
 * Server through a backup query that the server executes into a shared temp folder, MySQL and
 * PostgreSQL through an external dump program. The dump is optionally packed as zip, tar or tar.gz
 * and copied to a local folder, uploaded over FTP, or both. Backups older than the retention
 * period are then pruned. BackupAsync is the entry point; it clears the static cancel flag that
 * later stages check between steps. One BackupInfo carries messages, the shared Success flag and
 * per-database file paths through all calls.
 */
using FluentFTP;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Data.SqlClient;
using Alnonix.Modules.DBBackupRestore.BackupLog;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using YetaWF.Core.Extensions;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Log;
using YetaWF.Core.Support;
using YetaWF.Core.Support.Zip;

namespace Alnonix.Modules.DBBackupRestore.Backup {
 
    public class BackupAll {
 
        /// <summary>
        /// Mutable state for one run, passed to every step. Success starts true in
        /// InternalBackupAsync and is only ever set to false afterwards. A failure in one database
        /// therefore also blocks the success-gated steps of every later database in the same run.
        /// </summary>
        public class BackupInfo {
         
            public bool Success { get; set; }
            public List<string> InfoMessages { get; set; }
            public List<string> ErrorMessages { get; set; }
            public BackupInfo() {
                InfoMessages = new List<string>();
                ErrorMessages = new List<string>();
            }

            public bool FtpFolderCreated { get; set; }
            /// <summary>
            /// Intermediate files of the SQL Server path, all placed in the configured SQL temp
            /// folder. BackupSQLDatabaseAsync clears them per database and deletes each one that is
            /// set once that database is done.
            /// </summary>
            public string? BackupPathTempBak { get; set; }
            public string? BackupPathTempZip { get; set; }
            public string? BackupPathTempTar { get; set; }
            public string? BackupPathTempTarGzip { get; set; }
            /// <summary>
            /// Current location of the plain dump and each packed form. For MySQL and PostgreSQL
            /// these point into the destination folder or the system temp folder, depending on
            /// which step produced them. For SQL Server they hold the copies made in the
            /// destination folder.
            /// </summary>
            public string? BackupPathBak { get; set; }
            public string? BackupPathZip { get; set; }
            public string? BackupPathTar { get; set; }
            public string? BackupPathTarGzip { get; set; }
            /// <summary>
            /// Mark which of the four files above must survive the MySQL and PostgreSQL cleanup.
            /// Only the file matching the folder's compress format is kept; every other file
            /// recorded in a path property is deleted after the database is handled.
            /// </summary>
            public bool KeepBak { get; set; }
            public bool KeepZip { get; set; }
            public bool KeepTar { get; set; }
            public bool KeepTarGzip { get; set; }

            public void AddInfo(string message) {
                // The stored message carries a local-time prefix for the run log and the
                // notification bodies, while the registered logger receives the bare text.
                string stampedMessage = string.Format("{0} {1}", DateTime.Now, message);
                InfoMessages.Add(stampedMessage);
                Logging.AddLog(message);
            }
            /// <summary>
            /// Errors go into both lists. The complete log, shown in notifications and stored on
            /// the entry, keeps them in sequence with the informational steps, while ErrorMessages
            /// alone feeds the entry's Errors field.
            /// </summary>
            public void AddError(string message) {
                string stampedMessage = string.Format("{0} {1}", DateTime.Now, message);
                InfoMessages.Add(stampedMessage);
                ErrorMessages.Add(stampedMessage);
                Logging.AddErrorLog(message);
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance. It names the entry being backed up only from
        /// the start of BackupAsync until its finally block, and is null otherwise.
        /// </summary>
        public static ServerEntry? RunningBackup { get; private set; }
        /// <summary>
        /// Static cancel request, cleared when BackupAsync starts. Nothing here interrupts a
        /// running dump, query or upload. The flag is only checked between steps and loop
        /// iterations, so setting it stops work at the next check and makes the run end as
        /// CANCELED.
        /// </summary>
        public static bool RunningBackupCancel { get; set; }

        /// <summary>
        /// Entry point for one server. A logger named after the server and limited to the current
        /// manager is registered for the duration of the run. The finally block unregisters it and
        /// clears RunningBackup even when the backup throws.
        /// </summary>
        public async Task<BackupInfo> BackupAsync(ServerEntry server, List<string>? Log = null, bool InScheduler = true) {
            // Set up logging
            Config config = await ConfigDataProvider.GetConfigAsync();
            BackupLogging logging = new BackupLogging();
            logging.Init(server.Name);
            logging.LimitTo(YetaWFManager.Manager);
            await Logging.RegisterLoggingAsync(logging);
            // Set before the backup starts so other code can see which entry is busy. The cancel
            // flag is reset here so a request left over from an earlier run does not stop this
            // one.
            RunningBackup = server;
            RunningBackupCancel = false;
            try {
                return await InternalBackupAsync(server, Log, InScheduler);
            } catch (Exception) {
                throw;
            } finally {
                Logging.UnregisterLogging(logging);
                RunningBackup = null;
            }
        }
        /// <summary>
        /// Checks account limits, marks the entry as in progress, runs the backup, stores the
        /// outcome on the entry and sends notifications. Failures from the backup steps are turned
        /// into error messages rather than exceptions, so the entry update and the notifications
        /// still happen when the backup fails.
        /// </summary>
        private async Task<BackupInfo> InternalBackupAsync(ServerEntry server, List<string>? Log = null, bool InScheduler = true) {

            BackupInfo info = new BackupInfo {
                Success = true,
            };

            CommDataProvider commDP = new CommDataProvider();
            CommDataProvider.AccountInfoDated accountInfo = await commDP.GetCachedAccountInfo();
            using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {

                // A feature limit of 0 disables the check. With a limit of 3 and 4 servers
                // defined, 4 > 3, so the backup is refused. The refusal is still recorded on the
                // entry and sent as a notification below.
                int maxDBs = accountInfo.Features.DB;
                int currentDBs = await serverDP.GetCurrentDatabaseServersAsync();
                if (maxDBs != 0 && currentDBs > maxDBs) {
                    info.AddError($"This account supports up to {maxDBs} database servers, but {currentDBs} have been defined. Backups will not run until the number of database servers has been reduced.");
                    info.Success = false;
                }
                using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                    int maxFTPs = accountInfo.Features.FTP;
                    int currentFTPs = await ftpServerDP.GetCurrentFTPServersAsync();
                    if (maxFTPs != 0 && currentFTPs > maxFTPs) {
                        info.AddError($"This account supports up to {maxFTPs} FTP servers, but {currentFTPs} have been defined. Backups will not run until the number of FTP servers has been reduced.");
                        info.Success = false;
                    }
                }

                // The entry is re-read under its lock so the update starts from the stored copy
                // rather than the caller's object. Until the run finishes, its Errors field shows
                // the in-progress text and its previous log is cleared.
                if (info.Success) {
                    // lock the entry
                    using (ILockObject lockObject = await serverDP.LockAsync(server.Name)) {
                        server = (await serverDP.GetItemAsync(server.Name))!;
                        if (server != null) {
                            server.Errors = "Backup in progress";
                            server.Log = null;
                            await serverDP.UpdateItemAsync(server, UpdateScheduler: false);
                        }
                        await lockObject.UnlockAsync();
                    }
                }
            }
                
            // Any exception leaving PerformBackupAsync is recorded as an error and marks the run
            // failed instead of propagating.
            if (info.Success) {
                try {
                    info.AddInfo($"Starting {server.Name} server backup");
                    await PerformBackupAsync(server, info);
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }
            // Cancellation is checked first. A canceled run is therefore reported as CANCELED and
            // counted as a failure, even if every step before the cancel succeeded.
            if (RunningBackupCancel) {
                info.AddInfo($"CANCELED - {server.Name} server backup was canceled");
                info.Success = false;
            } else if (info.Success) {
                info.AddInfo($"SUCCESS - {server.Name} server backup ended");
            } else {
                info.AddInfo($"FAILURE - {server.Name} server backup ended");
            }
            try {
                using (ServerEntryDataProvider serverDP = new ServerEntryDataProvider()) {
                    // lock the entry
                    using (ILockObject lockObject = await serverDP.LockAsync(server.Name)) {
                        // The entry is read again under a new lock so the final write goes onto
                        // the latest stored copy. Errors is cleared first, so a run without errors
                        // replaces the in-progress text with null. Log always gets at least the
                        // final outcome line.
                        server = (await serverDP.GetItemAsync(server.Name))!;
                        if (server != null) {
                            server.Errors = null;
                            server.Log = null;
                            if (info.ErrorMessages.Count > 0)
                                server.Errors = info.ErrorMessages.Join("\r\n");
                            if (info.InfoMessages.Count > 0)
                                server.Log = info.InfoMessages.Join("\r\n");
                            // LastBackup is set in UTC whatever the outcome, including refused and
                            // canceled runs.
                            server.LastBackup = DateTime.UtcNow;
                            await serverDP.UpdateItemAsync(server, UpdateScheduler: false);
                        }
                        await lockObject.UnlockAsync();
                    }
                }
            } catch (Exception exc) {
                // A failure while saving the result is only added to the messages after the write
                // attempt. It is reported through the notifications but not stored on the entry,
                // and the run is marked failed.
                info.Success = false;
                info.AddError(ErrorHandling.FormatExceptionMessage(exc));
            }
            // Notifications go out after the entry update so their content includes any failure
            // from that update.
            await SendNotificationsAsync(commDP, server, info);
            return info;
        }

        /// <summary>
        /// Opens the FTP connection when the entry uses FTP, then runs the database-specific backup
        /// for the entry's server type. It then prunes expired backups at the enabled destinations
        /// and closes the connection. ftpServer and ftpClient stay null when FTP is off or the
        /// connection fails, and later steps test them to skip every FTP action.
        /// </summary>
        public async Task PerformBackupAsync(ServerEntry server, BackupInfo info) {

            FTPServerEntry ftpServer = null;
            FtpClient ftpClient = null;

            if (!RunningBackupCancel && server.FTPEnabled) {
                using (FTPServerEntryDataProvider ftpServerDP = new FTPServerEntryDataProvider()) {
                    // A missing FTP server entry ends the whole pass before any database is
                    // dumped, including the folder destination.
                    ftpServer = await ftpServerDP.GetItemAsync(server.FTPServer);
                    if (ftpServer == null) {
                        info.Success = false;
                        info.AddError(this.__ResStr("noFTP", "The FTP server defined for {0} does not exist", server.Name));
                        return;
                    }
                }
                info.AddInfo($"Connecting to {ftpServer.Host}");

                // Signon uses the stored user name and password; any other authentication setting
                // logs in as anonymous.
                NetworkCredential cred;
                if (ftpServer.Authentication == FTPServerEntry.AuthEnum.Signon) {
                    cred = new NetworkCredential(userName: ftpServer.UserName, password: ftpServer.Password);
                } else {
                    cred = new NetworkCredential(userName: "anonymous", password: "anonymous");
                }
                ftpClient = new FtpClient(
                    host: ftpServer.Host,
                    port: ftpServer.Port,
                    credentials: cred);

                // When the manager reports synchronous mode, this class uses the blocking
                // FluentFTP, SQL and zip calls instead of awaiting their async forms; the same
                // choice recurs at each such call below. AutoConnect returns null when it finds no
                // working connection.
                FtpProfile? result;
                if (YetaWFManager.IsSync()) {
                    result = ftpClient.AutoConnect();
                } else { 
                    result = await ftpClient.AutoConnectAsync();
                }
                // A failed connection marks the run failed but does not stop it. FTP is dropped by
                // nulling both objects and the database backup still runs. Because Success is now
                // false, steps gated on it are skipped: the SQL Server folder copy and every FTP
                // upload. The MySQL and PostgreSQL folder dumps check only the cancel flag, so
                // they still run.
                if (result == null) {
                    info.Success = false;
                    info.AddError(this.__ResStr("connFTP", "Can't connect to FTP server {0} defined for {1}", ftpServer.Host, server.Name));
                    ftpServer = null;
                    ftpClient = null;
                }

                // check to see if the target folder exists, and if not, create it
                if (!RunningBackupCancel && ftpClient != null && server.FTPFolder != "/") {
                    // The root folder "/" is assumed to exist. Any other FTP folder is created
                    // when the server reports it missing.
                    bool exists;
                    if (YetaWFManager.IsSync()) {
                        exists = ftpClient.DirectoryExists(server.FTPFolder);
                    } else {
                        exists = await ftpClient.DirectoryExistsAsync(server.FTPFolder);
                    }
                    if (!exists) {
                        info.AddInfo($"Creating remote folder {server.FTPFolder}");
                        if (YetaWFManager.IsSync()) {
                            ftpClient.CreateDirectory(server.FTPFolder);
                        } else {
                            await ftpClient.CreateDirectoryAsync(server.FTPFolder);
                        }
                    }
                }
            }

            // A cancel that arrives during FTP setup skips the database backup entirely.
            if (!RunningBackupCancel) {
                try {
                    // Server types outside these three fall through without doing anything. An
                    // exception escaping the per-type method, such as a failed SQL connection, is
                    // logged here and stops the remaining databases of that type. Pruning and
                    // disconnecting below still run.
                    switch (server.ServerType) {
                        case ServerEntry.ServerTypeEnum.Sql:
                            await BackupSQLDatabasesAsync(server, ftpClient, ftpServer, info);
                            break;
                        case ServerEntry.ServerTypeEnum.Postgres:
                            await BackupPostgresDatabasesAsync(server, ftpClient, ftpServer, info);
                            break;
                        case ServerEntry.ServerTypeEnum.MySql:
                            await BackupMySQLDatabasesAsync(server, ftpClient, ftpServer, info);
                            break;
                    }
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }

            // Pruning runs even after a failed backup, as long as the run was not canceled.
            if (!RunningBackupCancel && server.FolderEnabled) {
                // Delete expired files in folder location
                DeleteExpiredFiles(server, info);
            }

            // FTP pruning and the disconnect only happen with a live connection.
            if (!RunningBackupCancel && ftpClient != null ) {
                // Delete expired files on ftp server
                await DeleteExpiredFTPFilesAsync(server, ftpClient, ftpServer, info);

                if (YetaWFManager.IsSync()) {
                    ftpClient.Disconnect();
                } else {
                    await ftpClient.DisconnectAsync();
                }
            }
            // Dispose runs whenever a client exists, including after a cancel, where no disconnect
            // was sent.
            ftpClient?.Dispose();
        }

        /// <summary>
        /// Runs a process and returns its stdout followed by its stderr with trailing line breaks
        /// trimmed. A nonzero exit code throws with the output included. Stderr is read while
        /// stdout is read to the end.
        /// </summary>
        public static string? RunCommand(string cmd, string args) {
            // Output is captured through redirected pipes, which requires UseShellExecute to be
            // false; no console window is created.
            Process proc = new Process();
            proc.StartInfo.FileName = cmd;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.CreateNoWindow = true;
            proc.EnableRaisingEvents = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;
           
            string? data = null;
            if (proc.Start()) {
                // Standard error is read alongside, so a child filling that pipe can't block.
                Task<string> error = proc.StandardError.ReadToEndAsync();
                data = proc.StandardOutput.ReadToEnd();
                data += error.Result;
                // WaitForExit runs after both streams are drained, so the exit code is available
                // for the check below.
                proc.WaitForExit();
            } else {
                throw new InternalError($"Failed to start {cmd} - {data}");
            }

            if (proc.ExitCode != 0) {
                throw new InternalError($"{cmd} {args} failed - {proc.ExitCode} - {data}");
            }

            // TrimEnd('\n') runs before TrimEnd('\r'). So "done\r\n" becomes "done", while
            // "done\n\r\n" becomes "done\n" because the second pass stops at the inner \n. Null or
            // whitespace-only output is returned as is.
            if (!string.IsNullOrWhiteSpace(data))
                data = data.TrimEnd('\n').TrimEnd('\r');
            return data;
        }

        /// <summary>
        /// Drops, rather than replaces, every character the current platform rejects in file names,
        /// so the result depends on the OS. '/' is removed everywhere, so "prod my/db" becomes
        /// "prod mydb". The timestamp format used by callers contains only digits and a space and
        /// passes through unchanged.
        /// </summary>
        string MakeValidFileName(string file) {
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            StringBuilder cleanInvalidChars = new StringBuilder();
            foreach (char chr in file) {
                if (!invalidChars.Contains(chr)) {
                    cleanInvalidChars.Append(chr);
                }
            }
            return cleanInvalidChars.ToString();
        }

        /// <summary>
        /// Prunes the local destination folder; a retention of 0 or less disables pruning.
        /// </summary>
        private void DeleteExpiredFiles(ServerEntry server, BackupInfo info) {
            if (server.FolderRetention > 0) {
                int count = 0;
                // delete any files in the target folder that that are older than the specified retention
                info.AddInfo($"Removing expired backup files in {server.FolderLocation}");
                DateTime oldest = DateTime.UtcNow.AddDays(-server.FolderRetention);
                // The pattern matches files whose names start with the server name followed by a
                // space, which is how every backup file name built in this class begins. The space
                // keeps files of a server named "prod2" out of the match for server "prod".
                foreach (string file in Directory.GetFiles(server.FolderLocation, server.Name + " *.*")) {
                    DateTime created = File.GetCreationTimeUtc(file);
                    DateTime modified = File.GetLastWriteTimeUtc(file);
                    // A file is removed when either timestamp is older than the cutoff; times
                    // reported as DateTime.MinValue are treated as unknown and ignored. With a
                    // retention of 7, the cutoff is now minus 7 days. A file last written 8 days
                    // ago is removed even if its creation time is recent.
                    if ((created != DateTime.MinValue && created < oldest) || (modified != DateTime.MinValue && modified < oldest)) {
                        File.Delete(file);
                        info.AddInfo($"Removed old backup file {file}");
                        ++count;
                    }
                }
                if (count == 0) {
                    info.AddInfo($"No expired backup files found");
                }
            }
        }

        /// <summary>
        /// Applies the same rule as DeleteExpiredFiles to the listing of the FTP folder. Only plain
        /// file entries whose names start with the server name and a space are considered. Created
        /// or Modified values of DateTime.MinValue are treated as unknown.
        /// </summary>
        private async Task DeleteExpiredFTPFilesAsync(ServerEntry server, FtpClient ftpClient, FTPServerEntry ftpServer, BackupInfo info) {
            if (server.FTPRetention > 0) {
                int count = 0;
                // delete any files in the target folder that that are older than the specified retention
                info.AddInfo($"Removing expired backup files on {ftpServer.Host} folder {server.FTPFolder}");
                DateTime oldest = DateTime.UtcNow.AddDays(-server.FTPRetention);
                foreach (var item in ftpClient.GetListing(server.FTPFolder)) {
                    if (item.Type == FtpFileSystemObjectType.File && item.Name.StartsWith(server.Name + " ")) {
                        if ((item.Created != DateTime.MinValue && item.Created < oldest) || (item.Modified != DateTime.MinValue && item.Modified < oldest)) {
                            if (YetaWFManager.IsSync()) {
                                ftpClient.DeleteFile(item.FullName);
                            } else {
                                await ftpClient.DeleteFileAsync(item.FullName);
                            }
                            info.AddInfo($"Removed old backup file {item.FullName}");
                            ++count;
                        }
                    }
                }
                if (count == 0) {
                    info.AddInfo($"No expired backup files found");
                }
            }
        }

        /// <summary>
        /// Backs up each listed MySQL database in order, checking the cancel flag before each one.
        /// Failures are recorded in info rather than thrown, so the loop continues to the next
        /// database.
        /// </summary>
        private async Task BackupMySQLDatabasesAsync(ServerEntry server, FtpClient ftpClient, FTPServerEntry ftpServer, BackupInfo info) {

            // Process each MySQL database
            foreach (string db1 in server.Databases) {
                if (!RunningBackupCancel) {
                    info.AddInfo($"Backing up MySQL database {db1}");
                    await BackupMySQLDatabaseAsync(server, ftpClient, ftpServer, info, db1);
                }
            }
        }

        /// <summary>
        /// Produces the folder copy first, then the FTP upload, reusing the folder's output when
        /// its format matches. Finally it deletes every file recorded in info that is not marked to
        /// keep.
        /// </summary>
        private async Task<bool> BackupMySQLDatabaseAsync(ServerEntry server, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupInfo info, string dbName) {

            // Paths and keep flags are cleared because info is shared across databases. Without
            // this, the cleanup below could delete or upload the previous database's files.
            info.BackupPathBak = null;
            info.BackupPathZip = null;
            info.BackupPathTar = null;
            info.BackupPathTarGzip = null;
            info.KeepBak = false;
            info.KeepZip = false;
            info.KeepTar = false;
            info.KeepTarGzip = false;

            if (!RunningBackupCancel && server.FolderEnabled) {
                info.AddInfo($"Saving MySQL database {dbName} to {server.FolderLocation}");

                // Save DB directly to folder
                try {
                    await BackupMySQLDatabaseToFileAsync(server, info, dbName, server.FolderLocation, server.FolderCompressFormat);
                    // Only the file in the folder's chosen format is marked to keep. With Zip, the
                    // .mysql dump and the .zip are both written to the folder, KeepZip is true and
                    // KeepBak false, so the cleanup removes the raw dump and leaves the archive.
                    // The flags are set only after the dump succeeds, so a failed dump keeps
                    // nothing.
                    info.KeepBak = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.None;
                    info.KeepZip = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Zip;
                    info.KeepTar = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Tar;
                    info.KeepTarGzip = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.TarGzip;
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }

            // The upload is skipped once Success is false, whether the failure came from this
            // database's folder step or from any earlier failure in the run.
            if (info.Success && !RunningBackupCancel && ftpServer != null && server.FTPEnabled) {
                info.AddInfo($"Saving MySQL database {dbName} to {ftpServer.Host}{server.FTPFolder}");

                // Directly save to FTP server
                try {
                    await BackupMySQLDatabaseToFTPAsync(server, ftpClient, ftpServer, info, dbName);
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }

            // delete temp files
            if (info.BackupPathBak != null && !info.KeepBak) {
                // These deletes run whether or not the steps above succeeded. File.Delete does not
                // throw for a missing file in an existing directory, so a path recorded before its
                // dump failed does not raise here.
                File.Delete(info.BackupPathBak);
            }
            if (info.BackupPathZip != null && !info.KeepZip) {
                File.Delete(info.BackupPathZip);
            }
            if (info.BackupPathTar != null && !info.KeepTar) {
                File.Delete(info.BackupPathTar);
            }
            if (info.BackupPathTarGzip != null && !info.KeepTarGzip) {
                File.Delete(info.BackupPathTarGzip);
            }

            return info.Success;
        }

        /// <summary>
        /// Application specific - Save the database directly to the specified ftp folder.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="ftpClient"></param>
        /// <param name="ftpServer"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        private async Task BackupMySQLDatabaseToFTPAsync(ServerEntry server, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupAll.BackupInfo info, string dbName) {

            // Picks the file to upload from what the folder step already produced in the FTP's
            // format. With folder format Zip and FTP format None, the folder's .mysql dump is
            // still recorded in BackupPathBak. It is uploaded and then removed by the caller's
            // cleanup, since KeepBak is false.
            string? fileToCopy = null;

            switch (server.FTPCompressFormat) {
                case ServerEntry.CompressFormatEnum.None:
                    if (info.BackupPathBak != null) fileToCopy = info.BackupPathBak;
                    break;
                case ServerEntry.CompressFormatEnum.Zip:
                    if (info.BackupPathZip != null) fileToCopy = info.BackupPathZip;
                    break;
                case ServerEntry.CompressFormatEnum.Tar:
                    if (info.BackupPathTar != null) fileToCopy = info.BackupPathTar;
                    break;
                case ServerEntry.CompressFormatEnum.TarGzip:
                    if (info.BackupPathTarGzip != null) fileToCopy = info.BackupPathTarGzip;
                    break;
            }

            // Nothing reusable exists, so a fresh dump is made in the system temp folder in the
            // FTP's format. For example, with folder None and FTP Zip, the folder dump has KeepBak
            // true and stays in place. The flag is then cleared, and the new temp .mysql and .zip
            // are both deleted by the caller after the upload.
            if (fileToCopy == null) {
                // The temp dump takes BackupPathBak over from the folder's dump, which is kept or removed here.
                if (info.BackupPathBak != null && !info.KeepBak) File.Delete(info.BackupPathBak);
                info.KeepBak = false;
                // Create SQL database file using the system temp folder
                string tempFolder = System.IO.Path.GetTempPath();
                try {
                    await BackupMySQLDatabaseToFileAsync(server, info, dbName, tempFolder, server.FTPCompressFormat);
                } catch (Exception) {
                    throw;
                }
            }

            // The path is chosen again because the temp dump above may have replaced the recorded
            // paths. After a reuse, it selects the same file as before.
            if (!RunningBackupCancel) {
                // copy file to FTP server
                switch (server.FTPCompressFormat) {
                    case ServerEntry.CompressFormatEnum.None:
                        fileToCopy = info.BackupPathBak!;
                        break;
                    case ServerEntry.CompressFormatEnum.Zip:
                        fileToCopy = info.BackupPathZip!;
                        break;
                    case ServerEntry.CompressFormatEnum.Tar:
                        fileToCopy = info.BackupPathTar!;
                        break;
                    case ServerEntry.CompressFormatEnum.TarGzip:
                        fileToCopy = info.BackupPathTarGzip!;
                        break;
                }
                info.AddInfo($"Uploading {fileToCopy} to {ftpServer!.Host}{server.FTPFolder}");
                if (YetaWFManager.IsSync()) {
                    // The remote path is the FTP folder passed through AddSlashIfNone, followed by
                    // the local file name without its directory.
                    ftpClient!.UploadFile(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                } else {
                    await ftpClient!.UploadFileAsync(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                }
            }
        }

        /// <summary>
        /// Application specific - Backup the database to the specified file using the local MySQL backup capability
        /// </summary>
        /// <param name="server"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        /// <param name="targetPath"></param>
        /// <param name="compressFormat"></param>
        private async Task<string?> BackupMySQLDatabaseToFileAsync(ServerEntry server, BackupInfo info, string dbName, string targetPath, ServerEntry.CompressFormatEnum compressFormat) {

            // The base name holds the server name, the database, the UTC time to the second and an
            // engine tag, cleaned of invalid characters. Both pruning methods rely on it starting
            // with the server name and a space.
            string backupFileNoExt = this.MakeValidFileName($"{server.Name} {dbName} {DateTime.UtcNow.ToString("yyyyMMdd HHmmss")} MySQL");
            try {
                // The dump path is recorded before the tool runs so the caller's cleanup also
                // covers a partial file if the dump fails.
                info.BackupPathBak = System.IO.Path.Combine(targetPath, backupFileNoExt + ".mysql");
                Config config = await ConfigDataProvider.GetConfigAsync();
                string cmd;
                // The dump program path comes from configuration, with separate settings for
                // Windows and for other platforms.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    cmd = config.MySQLDumpWindows;
                else
                    cmd = config.MySQLDumpLinux;
                // The configured argument template uses the {Host}, {Port}, {UserName},
                // {Database}, {FileName} and {Password} placeholders. Replace substitutes every
                // occurrence, and a placeholder absent from the template is simply not used.
                string dumpArgs = config.MySQLDumpArguments;
                dumpArgs = dumpArgs.Replace("{Host}", server.MySQLServer);
                dumpArgs = dumpArgs.Replace("{Port}", $"{server.MySQLPort}");
                dumpArgs = dumpArgs.Replace("{UserName}", server.MySQLUserName);
                dumpArgs = dumpArgs.Replace("{Database}", dbName);
                dumpArgs = dumpArgs.Replace("{FileName}", info.BackupPathBak);
                // A copy is taken before the password is filled in, and only this copy is written
                // to the verbose log and to the template error below.
                string dumpArgs2 = dumpArgs;
                dumpArgs = dumpArgs.Replace("{Password}", server.MySQLPassword);
                // Any brace left after substitution counts as an unknown placeholder and stops the
                // dump, including a brace that came from a substituted value.
                if (dumpArgs.Contains("{") || dumpArgs.Contains("}"))
                    throw new Error(this.__ResStr("badMySQLArgs", "The mysqldump argument string contains invalid variable indicators after replacing all variables - {0}", dumpArgs2));
                if (config.VerboseLogs) {
                    info.AddInfo($"{cmd} {dumpArgs2}");
                }
                // RunCommand throws on a nonzero exit code; any output the tool printed on success
                // is added to the run log.
                string? data = RunCommand(cmd, dumpArgs);
                if (!string.IsNullOrWhiteSpace(data))
                    info.AddInfo(data);
                // The raw dump stays on disk in every format. Each compressed variant adds a
                // second file next to it, and the caller's keep flags decide which of the two is
                // removed.
                switch (compressFormat) {
                    case ServerEntry.CompressFormatEnum.None:
                    default:
                        //file already created
                        return info.BackupPathBak;
                    case ServerEntry.CompressFormatEnum.Zip:
                        // create zip file
                        info.BackupPathZip = System.IO.Path.Combine(targetPath, backupFileNoExt + ".zip");
                        info.AddInfo($"Compressing to {info.BackupPathZip}");
                        // The archive holds a single entry named after the dump file, without its
                        // directory.
                        using (YetaWFZipFile zip = new YetaWFZipFile()) {
                            zip.AddFile(info.BackupPathBak, System.IO.Path.GetFileName(info.BackupPathBak));
                            if (YetaWFManager.IsSync()) {
                                zip.SaveAsync(info.BackupPathZip).Wait();
                            } else {
                                await zip.SaveAsync(info.BackupPathZip);
                            }
                        }
                        return info.BackupPathZip;
                    case ServerEntry.CompressFormatEnum.Tar:
                        info.BackupPathTar = System.IO.Path.Combine(targetPath, backupFileNoExt + ".tar");
                        info.AddInfo($"Compressing to {info.BackupPathTar}");
                        using (Stream outStream = File.Create(info.BackupPathTar)) {
                            using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(outStream)) {
                                // The entry name is overwritten with the bare file name, so the
                                // archive contains only the file itself with no folder path.
                                tarArchive.RootPath = targetPath.Replace('\\', '/');
                                TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathBak);
                                tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathBak); // remove all path info
                                tarArchive.WriteEntry(tarEntry, false);
                                tarArchive.Close();
                            }
                        }
                        return info.BackupPathTar;
                    case ServerEntry.CompressFormatEnum.TarGzip:
                        info.BackupPathTarGzip = System.IO.Path.Combine(targetPath, backupFileNoExt + ".tar.gz");
                        info.AddInfo($"Compressing to {info.BackupPathTarGzip}");
                        using (Stream tarStream = File.Create(info.BackupPathTarGzip)) {
                            using (Stream gzipStream = new GZipOutputStream(tarStream)) {
                                using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(gzipStream)) {
                                    tarArchive.RootPath = targetPath.Replace('\\', '/');
                                    TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathBak);
                                    tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathBak); // remove all path info
                                    tarArchive.WriteEntry(tarEntry, false);
                                    tarArchive.Close();
                                }
                            }
                        }
                        return info.BackupPathTarGzip;
                }
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Chooses recipients from the entry's success or failure setting. It then sends a short
        /// text to each phone and a subject plus log to each e-mail address.
        /// </summary>
        private async Task SendNotificationsAsync(CommDataProvider commDP, ServerEntry server, BackupInfo info) {

            List<string> emails = new List<string>();
            List<string> phones = new List<string>();
            // Success and failure have separate settings. An entry can, for example, notify by
            // e-mail on success and by e-mail and SMS on failure.
            if (info.Success) {
                // success
                switch (server.NotificationsSuccess) {
                    case ServerEntry.NotificationsEnum.None:
                        // none
                        break;
                    case ServerEntry.NotificationsEnum.Email:
                        // email
                        emails = server.NotificationEmails.Select(em => em.Email).ToList();
                        break;
                    case ServerEntry.NotificationsEnum.EmailSMS:
                        // email & sms
                        emails = server.NotificationEmails.Select(em => em.Email).ToList();
                        phones = server.NotificationPhones.Select(ph => ph.PhoneNumber).ToList();
                        break;
                    case ServerEntry.NotificationsEnum.SMS:
                        // sms
                        phones = server.NotificationPhones.Select(ph => ph.PhoneNumber).ToList();
                        break;
                }
            } else {
                // failure
                switch (server.NotificationsFailure) {
                    case ServerEntry.NotificationsEnum.None:
                        // none
                        break;
                    case ServerEntry.NotificationsEnum.Email:
                        // email
                        emails = server.NotificationEmails.Select(em => em.Email).ToList();
                        break;
                    case ServerEntry.NotificationsEnum.EmailSMS:
                        // email & sms
                        emails = server.NotificationEmails.Select(em => em.Email).ToList();
                        phones = server.NotificationPhones.Select(ph => ph.PhoneNumber).ToList();
                        break;
                    case ServerEntry.NotificationsEnum.SMS:
                        // sms
                        phones = server.NotificationPhones.Select(ph => ph.PhoneNumber).ToList();
                        break;
                }
            }
            if (emails.Count > 0 || phones.Count > 0) {
                foreach (string phone in phones) {
                    string text;
                    if (info.Success) {
                        text = this.__ResStr("smsBackupMessage", "{0}: Database server {1} successfully backed up", "ubackup", server.Name);
                    } else {
                        text = this.__ResStr("smsBackupMessageFail", "{0}: Failure backing up database server {1}", "ubackup", server.Name);
                    }
                    // Send failures are swallowed, so one bad recipient neither stops the others
                    // nor changes the run's result.
                    try {
                        await commDP.SendSMSAsync(phone, text);
                    } catch (Exception) { }
                }
                foreach (string email in emails) {
                    string subj, body;
                    if (info.Success) {
                        subj = this.__ResStr("smsBackupMessage", "{0}: Database server {1} successfully backed up", "ubackup", server.Name);
                        // The e-mail subject uses the same text resources as the SMS message. A
                        // successful run's body is the subject followed by the complete
                        // timestamped log.
                        body = $"{subj}\r\n\r\n\r\n{info.InfoMessages.Join("\r\n")}";
                    } else {
                        subj = this.__ResStr("smsBackupMessageFail", "{0}: Failure backing up database server {1}", "ubackup", server.Name);
                        // A failed run's body lists the errors first and then the complete log,
                        // which repeats them in context.
                        body = $"{subj}\r\n\r\n\r\nError Log\r\n\r\n{info.ErrorMessages.Join("\r\n")}\r\n\r\n\r\nComplete Log\r\n\r\n{info.InfoMessages.Join("\r\n")}";
                    }
                    try {
                        await commDP.SendEmailAsync(email, subj, body);
                    } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Same flow as the MySQL loop, for PostgreSQL databases: the cancel flag is checked before
        /// each database and failures stay in info.
        /// </summary>
        private async Task BackupPostgresDatabasesAsync(ServerEntry server, FtpClient ftpClient, FTPServerEntry ftpServer, BackupAll.BackupInfo info) {
            // Process each Postgres database
            foreach (string db1 in server.Databases) {
                if (!RunningBackupCancel) {
                    info.AddInfo($"Backing up PostgreSQL database {db1}");
                    await BackupPostgresDatabaseAsync(server, ftpClient, ftpServer, info, db1);
                }
            }
        }

        /// <summary>
        /// Mirrors BackupMySQLDatabaseAsync step for step with the PostgreSQL dump. It resets
        /// per-database state and dumps to the folder. It then uploads to FTP, reusing the folder
        /// output when the format matches, and deletes everything not marked to keep.
        /// </summary>
        private async Task<bool> BackupPostgresDatabaseAsync(ServerEntry server, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupInfo info, string dbName) {

            info.BackupPathBak = null;
            info.BackupPathZip = null;
            info.BackupPathTar = null;
            info.BackupPathTarGzip = null;
            info.KeepBak = false;
            info.KeepZip = false;
            info.KeepTar = false;
            info.KeepTarGzip = false;


            if (!RunningBackupCancel && server.FolderEnabled) {
                info.AddInfo($"Saving PostgreSQL database {dbName} to {server.FolderLocation}");

                try {
                    // Save Postgres DB directly to folder
                    await BackupPostgresDatabaseToFileAsync(server, info, dbName, server.FolderLocation, server.FolderCompressFormat);
                    // As for MySQL, only the folder's chosen format survives; with TarGzip, the
                    // .pgsql dump is removed and the .tar.gz kept.
                    info.KeepBak = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.None;
                    info.KeepZip = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Zip;
                    info.KeepTar = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Tar;
                    info.KeepTarGzip = server.FolderCompressFormat == ServerEntry.CompressFormatEnum.TarGzip;
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }

            if (info.Success && !RunningBackupCancel && ftpServer != null && server.FTPEnabled) {
                info.AddInfo($"Saving PostgreSQL database {dbName} to {ftpServer.Host}{server.FTPFolder}");
                try {
                    await BackupPostgresDatabaseToFTPAsync(server, ftpClient, ftpServer, info, dbName);
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }
            }

            // delete temp files
            if (info.BackupPathBak != null && !info.KeepBak) {
                File.Delete(info.BackupPathBak);
            }
            if (info.BackupPathZip != null && !info.KeepZip) {
                File.Delete(info.BackupPathZip);
            }
            if (info.BackupPathTar != null && !info.KeepTar) {
                File.Delete(info.BackupPathTar);
            }
            if (info.BackupPathTarGzip != null && !info.KeepTarGzip) {
                File.Delete(info.BackupPathTarGzip);
            }

            return info.Success;
        }

        /// <summary>
        /// Application specific - Save the database directly to the specified ftp folder.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="ftpClient"></param>
        /// <param name="ftpServer"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        private async Task BackupPostgresDatabaseToFTPAsync(ServerEntry server, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupAll.BackupInfo info, string dbName) {

            // Reuses the folder output when it exists in the FTP's format, as in the MySQL upload.
            // Otherwise a fresh dump is made in the system temp folder below.
            string? fileToCopy = null;
            switch (server.FTPCompressFormat) {
                case ServerEntry.CompressFormatEnum.None:
                    if (info.BackupPathBak != null) fileToCopy = info.BackupPathBak;
                    break;
                case ServerEntry.CompressFormatEnum.Zip:
                    if (info.BackupPathZip != null) fileToCopy = info.BackupPathZip;
                    break;
                case ServerEntry.CompressFormatEnum.Tar:
                    if (info.BackupPathTar != null) fileToCopy = info.BackupPathTar;
                    break;
                case ServerEntry.CompressFormatEnum.TarGzip:
                    if (info.BackupPathTarGzip != null) fileToCopy = info.BackupPathTarGzip;
                    break;
            }
            if (fileToCopy == null) {
                // The temp dump takes BackupPathBak over from the folder's dump, which is kept or removed here.
                if (info.BackupPathBak != null && !info.KeepBak) File.Delete(info.BackupPathBak);
                info.KeepBak = false;
                string tempFolder = System.IO.Path.GetTempPath();
                try {
                    await BackupPostgresDatabaseToFileAsync(server, info, dbName, tempFolder, server.FTPCompressFormat);
                } catch (Exception) {
                    throw;
                }
            }

            // Selected again since a temp dump may have set new paths.
            if (!RunningBackupCancel) {
                // copy file to FTP server
                switch (server.FTPCompressFormat) {
                    case ServerEntry.CompressFormatEnum.None:
                        fileToCopy = info.BackupPathBak!;
                        break;
                    case ServerEntry.CompressFormatEnum.Zip:
                        fileToCopy = info.BackupPathZip!;
                        break;
                    case ServerEntry.CompressFormatEnum.Tar:
                        fileToCopy = info.BackupPathTar!;
                        break;
                    case ServerEntry.CompressFormatEnum.TarGzip:
                        fileToCopy = info.BackupPathTarGzip!;
                        break;
                }
                info.AddInfo($"Uploading {fileToCopy} to {ftpServer!.Host}{server.FTPFolder}");
                if (YetaWFManager.IsSync()) {
                    ftpClient!.UploadFile(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                } else {
                    await ftpClient!.UploadFileAsync(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                }
            }
        }

        /// <summary>
        /// Application specific - Backup the database to the specified file using the local Postgres capability
        /// </summary>
        /// <param name="server"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        /// <param name="targetPath"></param>
        /// <param name="compressFormat"></param>
        private async Task<string?> BackupPostgresDatabaseToFileAsync(ServerEntry server, BackupInfo info, string dbName, string targetPath, ServerEntry.CompressFormatEnum compressFormat) {

            // Same naming as the MySQL dump, with a PostgreSQL tag and a .pgsql extension, so both
            // engines' files share the server-name prefix that pruning matches.
            string backupFileNoExt = this.MakeValidFileName($"{server.Name} {dbName} {DateTime.UtcNow.ToString("yyyyMMdd HHmmss")} PostgreSQL");
            try {
                info.BackupPathBak = System.IO.Path.Combine(targetPath, backupFileNoExt + ".pgsql");
                Config config = await ConfigDataProvider.GetConfigAsync();
                string cmd;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    cmd = config.PostgresPgDumpWindows;
                else
                    cmd = config.PostgresPgDumpLinux;
                string dumpArgs = config.PostgresPgDumpArguments;
                dumpArgs = dumpArgs.Replace("{Host}", server.PostgresServer);
                dumpArgs = dumpArgs.Replace("{Port}", $"{server.PostgresPort}");
                dumpArgs = dumpArgs.Replace("{UserName}", server.PostgresUserName);
                dumpArgs = dumpArgs.Replace("{Database}", dbName);
                dumpArgs = dumpArgs.Replace("{FileName}", info.BackupPathBak);
                // The copy without the password is the only form shown in the verbose log and in
                // the template error.
                string dumpArgs2 = dumpArgs;
                dumpArgs = dumpArgs.Replace("{Password}", server.PostgresPassword);
                if (dumpArgs.Contains("{") || dumpArgs.Contains("}"))
                    throw new Error(this.__ResStr("badPostgresArgs", "The pg_dump argument string contains invalid variable indicators after replacing all variables - {0}", dumpArgs2));
                if (config.VerboseLogs) {
                    info.AddInfo($"{cmd} {dumpArgs2}");
                }
                // The configured dump program runs with the substituted arguments. A nonzero exit
                // throws through RunCommand, and output on success is logged.
                string? data = RunCommand(cmd, dumpArgs);
                if (!string.IsNullOrWhiteSpace(data))
                    info.AddInfo(data);
                switch (compressFormat) {
                    case ServerEntry.CompressFormatEnum.None:
                    default:
                        //file already created
                        return info.BackupPathBak;
                    case ServerEntry.CompressFormatEnum.Zip:
                        // create zip file
                        info.BackupPathZip = System.IO.Path.Combine(targetPath, backupFileNoExt + ".zip");
                        info.AddInfo($"Compressing to {info.BackupPathZip}");
                        using (YetaWFZipFile zip = new YetaWFZipFile()) {
                            zip.AddFile(info.BackupPathBak, System.IO.Path.GetFileName(info.BackupPathBak));
                            if (YetaWFManager.IsSync()) {
                                zip.SaveAsync(info.BackupPathZip).Wait();
                            } else {
                                await zip.SaveAsync(info.BackupPathZip);
                            }
                        }
                        return info.BackupPathZip;
                    case ServerEntry.CompressFormatEnum.Tar:
                        info.BackupPathTar = System.IO.Path.Combine(targetPath, backupFileNoExt + ".tar");
                        info.AddInfo($"Compressing to {info.BackupPathTar}");
                        using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(File.Create(info.BackupPathTar))) {
                            tarArchive.RootPath = targetPath.Replace('\\', '/');
                            TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathBak);
                            tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathBak); // remove all path info
                            tarArchive.WriteEntry(tarEntry, false);
                            tarArchive.Close();
                        }
                        return info.BackupPathTar;
                    case ServerEntry.CompressFormatEnum.TarGzip:
                        info.BackupPathTarGzip = System.IO.Path.Combine(targetPath, backupFileNoExt + ".tar.gz");
                        info.AddInfo($"Compressing to {info.BackupPathTarGzip}");
                        // The tar stream is written through a gzip stream over the new file. This
                        // produces a .tar.gz whose only entry is the dump under its bare file
                        // name.
                        using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(new GZipOutputStream(File.Create(info.BackupPathTarGzip)))) {
                            tarArchive.RootPath = targetPath.Replace('\\', '/');
                            TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathBak);
                            tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathBak); // remove all path info
                            tarArchive.WriteEntry(tarEntry, false);
                            tarArchive.Close();
                        }
                        return info.BackupPathTarGzip;
                }
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Back up all databases of the SQL server defined in server
        /// using the specified ftpClient and ftpServer data,
        /// recording results in info.ErrorMessages and info.InfoMessages.
        /// </summary>
        private async Task BackupSQLDatabasesAsync(ServerEntry server, FtpClient ftpClient, FTPServerEntry ftpServer, BackupAll.BackupInfo info) {

            // Connect to the server without specifying a database
            SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder {
                DataSource = $"{server.SQLServer},{server.SQLPort}",
            };
            // The connection names no database and uses the "host,port" data source form of SQL
            // Server, for example "dbhost,1433". The user ID and password are set only when
            // non-blank.
            if (!string.IsNullOrWhiteSpace(server.SQLUserName)) {
                connString.UserID = server.SQLUserName;
            }
            if (!string.IsNullOrWhiteSpace(server.SQLPassword)) {
                connString.Password = server.SQLPassword;
            }
            string connectionString = connString.ToString();
            // One open connection is shared by every database of the entry. An exception while
            // opening it, or one not caught per database, leaves this method and is caught in
            // PerformBackupAsync, which skips the remaining databases.
            using (SqlConnection conn = new SqlConnection(connectionString)) {
                if (YetaWFManager.IsSync()) {
                    conn.Open();
                } else {
                    await conn.OpenAsync();
                }

                // Process each database
                foreach (string db1 in server.Databases) {
                    // Each database is checked against the cancel flag before it starts; one
                    // already running is finished first.
                    if (!RunningBackupCancel) {
                        info.AddInfo($"Backing up SQL database {db1}");
                        await BackupSQLDatabaseAsync(server, conn, ftpClient, ftpServer, info, db1);
                    }
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Backup a database to the specified folder in a file with ".bak" extension, optionally compressed.
        /// Optionally copy the backup file to an FTP location.
        /// </summary>
        private async Task<bool> BackupSQLDatabaseAsync(ServerEntry server, SqlConnection conn, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupInfo info, string dbName) {

            // A fresh command is created per database. CommandTimeout is in seconds, so 3600
            // allows the backup query one hour.
            using (SqlCommand cmd = new SqlCommand()) {

                // Only the temp paths are reset. They act as "already built" markers in
                // BackupSQLDatabaseToTempFileAsync, so leaving old values would skip creating this
                // database's files.
                info.BackupPathTempBak = null;
                info.BackupPathTempZip = null;
                info.BackupPathTempTar = null;
                info.BackupPathTempTarGzip = null;

                cmd.CommandTimeout = 3600;

                // The backup query is executed by the SQL server itself, which writes the .bak
                // into the configured temp folder. This process then reads that file for packing
                // and copying, so the folder must be reachable from both.
                try {
                    // create SQL database file
                    await BackupSQLDatabaseToTempFileAsync(server, conn, cmd, info, dbName);
                } catch (Exception exc) {
                    info.Success = false;
                    info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                }

                // save to target folder
                if (info.Success && !RunningBackupCancel && server.FolderEnabled) {
                    // Copies the temp file matching the folder's format into the folder under the
                    // same file name; unrecognized formats are treated as None. File.Copy does not
                    // overwrite. An exception from it is not caught here, so it propagates through
                    // the database loop to PerformBackupAsync.
                    switch (server.FolderCompressFormat) {
                        case ServerEntry.CompressFormatEnum.None:
                        default:
                            info.BackupPathBak = System.IO.Path.Combine(server.FolderLocation, System.IO.Path.GetFileName(info.BackupPathTempBak));
                            info.AddInfo($"Saving SQL database {dbName} to {server.FolderLocation} - File {System.IO.Path.GetFileName(info.BackupPathTempBak)}");
                            System.IO.File.Copy(info.BackupPathTempBak!, info.BackupPathBak);
                            break;
                        case ServerEntry.CompressFormatEnum.Zip:
                            info.BackupPathZip = System.IO.Path.Combine(server.FolderLocation, System.IO.Path.GetFileName(info.BackupPathTempZip));
                            info.AddInfo($"Saving SQL database {dbName} to {server.FolderLocation} - File {System.IO.Path.GetFileName(info.BackupPathZip)}");
                            System.IO.File.Copy(info.BackupPathTempZip!, info.BackupPathZip);
                            break;
                        case ServerEntry.CompressFormatEnum.Tar:
                            info.BackupPathTar = System.IO.Path.Combine(server.FolderLocation, System.IO.Path.GetFileName(info.BackupPathTempTar));
                            info.AddInfo($"Saving SQL database {dbName} to {server.FolderLocation} - File {System.IO.Path.GetFileName(info.BackupPathTempTar)}");
                            System.IO.File.Copy(info.BackupPathTempTar!, info.BackupPathTar);
                            break;
                        case ServerEntry.CompressFormatEnum.TarGzip:
                            info.BackupPathTarGzip = System.IO.Path.Combine(server.FolderLocation, System.IO.Path.GetFileName(info.BackupPathTempTarGzip));
                            info.AddInfo($"Saving SQL database {dbName} to {server.FolderLocation} - File {System.IO.Path.GetFileName(info.BackupPathTempTarGzip)}");
                            System.IO.File.Copy(info.BackupPathTempTarGzip!, info.BackupPathTarGzip);
                            break;
                    }
                }

                // save to ftp server if specified
                if (info.Success && !RunningBackupCancel && ftpServer != null && server.FTPEnabled) {
                    info.AddInfo($"Saving SQL database {dbName} to {ftpServer.Host}{server.FTPFolder}");
                    try {
                        await BackupSQLDatabaseToFTPAsync(server, conn, cmd, ftpClient, ftpServer, info, dbName);
                    } catch (Exception exc) {
                        info.Success = false;
                        info.AddError(ErrorHandling.FormatExceptionMessage(exc));
                    }
                }

                // delete temp files
                if (info.BackupPathTempBak != null) System.IO.File.Delete(info.BackupPathTempBak);
                if (info.BackupPathTempZip != null) System.IO.File.Delete(info.BackupPathTempZip);
                if (info.BackupPathTempTar != null) System.IO.File.Delete(info.BackupPathTempTar);
                if (info.BackupPathTempTarGzip != null) System.IO.File.Delete(info.BackupPathTempTarGzip);

                return info.Success;
            }
        }

        /// <summary>
        /// Application specific - Save the database directly to the specified ftp folder.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="conn"></param>
        /// <param name="cmd"></param>
        /// <param name="ftpClient"></param>
        /// <param name="ftpServer"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        private async Task BackupSQLDatabaseToFTPAsync(ServerEntry server, SqlConnection conn, SqlCommand cmd, FtpClient? ftpClient, FTPServerEntry? ftpServer, BackupInfo info, string dbName) {

            // copy file to FTP server
            string? fileToCopy = null;
            // Uploads the temp file in the FTP's format. It exists because
            // BackupSQLDatabaseToTempFileAsync creates every format requested by either
            // destination. The path is taken from the temp files, not from the folder copies.
            switch (server.FTPCompressFormat) {
                case ServerEntry.CompressFormatEnum.None:
                    fileToCopy = info.BackupPathTempBak!;
                    break;
                case ServerEntry.CompressFormatEnum.Zip:
                    fileToCopy = info.BackupPathTempZip!;
                    break;
                case ServerEntry.CompressFormatEnum.Tar:
                    fileToCopy = info.BackupPathTempTar!;
                    break;
                case ServerEntry.CompressFormatEnum.TarGzip:
                    fileToCopy = info.BackupPathTempTarGzip!;
                    break;
            }

            // The selection repeats with the same result; the upload goes to the FTP folder under
            // the temp file's name.
            if (!RunningBackupCancel) {
                // copy file to FTP server
                switch (server.FTPCompressFormat) {
                    case ServerEntry.CompressFormatEnum.None:
                        fileToCopy = info.BackupPathTempBak!;
                        break;
                    case ServerEntry.CompressFormatEnum.Zip:
                        fileToCopy = info.BackupPathTempZip!;
                        break;
                    case ServerEntry.CompressFormatEnum.Tar:
                        fileToCopy = info.BackupPathTempTar!;
                        break;
                    case ServerEntry.CompressFormatEnum.TarGzip:
                        fileToCopy = info.BackupPathTempTarGzip!;
                        break;
                }
                info.AddInfo($"Uploading {fileToCopy} to {ftpServer!.Host}{server.FTPFolder}");
                if (YetaWFManager.IsSync()) {
                    ftpClient!.UploadFile(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                } else {
                    await ftpClient!.UploadFileAsync(fileToCopy, server.FTPFolder.AddSlashIfNone() + System.IO.Path.GetFileName(fileToCopy));
                }
            }
        }

        /// <summary>
        /// Application specific - Backup the database to the specified file using the local SQL backup capability,
        /// including the ability to compress the result.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="conn"></param>
        /// <param name="cmd"></param>
        /// <param name="info"></param>
        /// <param name="dbName"></param>
        private async Task<string> BackupSQLDatabaseToTempFileAsync(ServerEntry server, SqlConnection conn, SqlCommand cmd, BackupInfo info, string dbName) {

            // Uses the same naming scheme as the other engines, tagged SQL. The raw backup gets
            // .bak and the packed forms get .zip, .tar or .tar.gz, all in the configured SQL temp
            // folder.
            string backupFileNoExt = this.MakeValidFileName($"{server.Name} {dbName} {DateTime.UtcNow.ToString("yyyyMMdd HHmmss")} SQL");
            string backupFileBak = backupFileNoExt + ".bak";

            // create SQL database file
            Config config = await ConfigDataProvider.GetConfigAsync();

            // Save SQL DB to Temp folder - database BAK file
            if (info.BackupPathTempBak == null) {
                // The backup query runs only once per database; the caller resets this path to
                // null beforehand.
                info.BackupPathTempBak = System.IO.Path.Combine(config.SQLTempFolder, backupFileBak);

                // create backup in BAK format
                try {
                    // The backup query is a configured template using the same placeholders as the
                    // dump arguments. {FileName} receives the temp path as this process sees it,
                    // and the server must also be able to write there.
                    string query = config.SQLBackupQuery;
                    query = query.Replace("{Host}", server.SQLServer);
                    query = query.Replace("{Port}", server.SQLPort.ToString());
                    query = query.Replace("{UserName}", server.SQLUserName);
                    query = query.Replace("{Database}", dbName);
                    query = query.Replace("{FileName}", info.BackupPathTempBak);
                    // The password-free copy is the only form logged in verbose mode or shown in
                    // the template error.
                    string query2 = query;
                    query = query.Replace("{Password}", server.SQLPassword);
                    if (query.Contains("{") || query.Contains("}"))
                        throw new Error(this.__ResStr("badSQLQuery", "The SQL Query contains invalid variable indicators after replacing all variables - {0}", query2));
                    if (config.VerboseLogs) {
                        info.AddInfo(query2);
                    }
                    // The command runs on the shared connection opened in BackupSQLDatabasesAsync.
                    cmd.Connection = conn;
                    cmd.CommandText = query;
                    if (YetaWFManager.IsSync()) {
                        cmd.ExecuteNonQuery();
                    } else {
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // A successful query does not prove the file is visible here. If the server
                    // wrote it somewhere this process cannot see, the missing file is reported as
                    // a sharing problem.
                    if (!System.IO.File.Exists(info.BackupPathTempBak))
                        throw new Error($"The shared folder {config.SQLTempFolder} for SQL backups is not properly shared between this SQL server and this instance of ubackup - For more info see https://docs.example/Documentation/Topic/g_installing_sqlshared");
                } catch (Exception) {
                    throw;
                }
            }


            // && binds tighter than ||, so this reads (folder enabled and Zip) or (FTP enabled and
            // Zip). With folder Zip and FTP TarGzip, the .bak, .zip and .tar.gz are all built
            // here, and each destination later picks its own.
            if (server.FolderEnabled && server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Zip || server.FTPEnabled && server.FTPCompressFormat == ServerEntry.CompressFormatEnum.Zip) {
                // Save SQL DB to Temp folder - if zipping, create ZIP file containing database
                if (info.BackupPathTempZip == null) {
                    info.BackupPathTempZip = System.IO.Path.Combine(config.SQLTempFolder, backupFileNoExt + ".zip");
                    info.AddInfo($"Compressing to {info.BackupPathTempZip}");
                    using (YetaWFZipFile zip = new YetaWFZipFile()) {
                        zip.AddFile(info.BackupPathTempBak, System.IO.Path.GetFileName(info.BackupPathTempBak));
                        if (YetaWFManager.IsSync()) {
                            zip.SaveAsync(info.BackupPathTempZip).Wait();
                        } else {
                            await zip.SaveAsync(info.BackupPathTempZip);
                        }
                    }
                }
            }
            // Built only when a destination uses Tar, from the same .bak, with the entry name
            // stripped of its directory.
            if (server.FolderEnabled && server.FolderCompressFormat == ServerEntry.CompressFormatEnum.Tar || server.FTPEnabled && server.FTPCompressFormat == ServerEntry.CompressFormatEnum.Tar) {
                // Save SQL DB to Temp folder - if archiving, create TAR file containing database
                if (info.BackupPathTempTar == null) {
                    info.BackupPathTempTar = System.IO.Path.Combine(config.SQLTempFolder, backupFileNoExt + ".tar");
                    info.AddInfo($"Compressing to {info.BackupPathTempTar}");
                    using (Stream outStream = File.Create(info.BackupPathTempTar)) {
                        using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(outStream)) {
                            tarArchive.RootPath = config.SQLTempFolder.Replace('\\', '/');
                            TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathTempBak);
                            tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathTempBak); // remove all path info
                            tarArchive.WriteEntry(tarEntry, false);
                            tarArchive.Close();
                        }
                    }
                }
            }
            // Same test for TarGzip; the tar stream is written through a gzip stream into the
            // .tar.gz file.
            if (server.FolderEnabled && server.FolderCompressFormat == ServerEntry.CompressFormatEnum.TarGzip || server.FTPEnabled && server.FTPCompressFormat == ServerEntry.CompressFormatEnum.TarGzip) {
                // Save SQL DB to Temp folder - if compressing, create TGZ file containing database
                if (info.BackupPathTempTarGzip == null) {
                    info.BackupPathTempTarGzip = System.IO.Path.Combine(config.SQLTempFolder, backupFileNoExt + ".tar.gz");
                    info.AddInfo($"Compressing to {info.BackupPathTempTarGzip}");
                    using (Stream tarStream = File.Create(info.BackupPathTempTarGzip)) {
                        using (Stream gzipStream = new GZipOutputStream(tarStream)) {
                            using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(gzipStream)) {
                                tarArchive.RootPath = config.SQLTempFolder.Replace('\\', '/');
                                TarEntry tarEntry = TarEntry.CreateEntryFromFile(info.BackupPathTempBak);
                                tarEntry.Name = System.IO.Path.GetFileName(info.BackupPathTempBak); // remove all path info
                                tarArchive.WriteEntry(tarEntry, false);
                                tarArchive.Close();
                            }
                        }
                    }
                }
            }
            // Returns the raw backup path; the packed files are reported only through info.
            return info.BackupPathTempBak;
        }
    }
}
