/*
 * Writes plain-text backup logs to a per-area folder named in app settings instead of passing them
 * to the framework's log sinks. Init fixes the file path, makes sure the folder exists and deletes
 * any earlier log, so it must run before WriteToLogFile. LimitTo binds the logger to one manager,
 * and writes made under another manager, or with no manager, are dropped. The other ILogging
 * members do nothing, and the level is always Info.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using YetaWF.Core.Log;
using static YetaWF.Core.Log.Logging;
using YetaWF.Core.Support;
using Alnonix.Modules.DBBackupRestore.Controllers;

/*
 * NOTE: This code writes logs to a local folder, rather than using the YetaWF.Core architecture.
 */

namespace Alnonix.Modules.DBBackupRestore.BackupLog {

    public class BackupLogging : ILogging {

        public string GetFolderName() {
            string folderName = WebConfigHelper.GetValue<string>(AreaRegistration.CurrentPackage.AreaName, "BackupLog", null, useAppSettings: true);
            if (string.IsNullOrWhiteSpace(folderName)) throw new InternalError("BackupLog not defined in AppSettings.json for " + AreaRegistration.CurrentPackage.AreaName);
            // Example: with BackupLog set to "{RootFolder}/Data", the folder is that path under
            // the web project root, then the area name, then Logs. A blank setting throws instead.
            return Utility.FileToPhysical(Path.Combine(folderName.Replace("{RootFolder}", YetaWFManager.RootFolderWebProject), AreaRegistration.CurrentPackage.AreaName, "Logs"));
        }
        public string GetFileName(string name) {
            return Path.Combine(GetFolderName(), MakeValidFileName(name + ".txt"));
        }
        private string MakeValidFileName(string file) {
            // Characters that are invalid in file names on the current platform are dropped, not
            // replaced. For example, the name "db/1" becomes "db1.txt".
            char[] invalids = Path.GetInvalidFileNameChars();
            StringBuilder fixedname = new StringBuilder();
            foreach (var ch in file) {
                if (!invalids.Contains(ch))
                    fixedname.Append(ch);
            }
            return fixedname.ToString();
        }

        private string LogFile { get; set; }

        public void Init(string name) {
            LogFile = GetFileName(name);
            // The folder is created before File.Delete because deleting inside a missing directory
            // throws. Deleting the old file means each Init starts an empty log.
            Directory.CreateDirectory(GetFolderName());
            File.Delete(LogFile);
        }

        private YetaWFManager LimitToManager;
        internal void LimitTo(YetaWFManager manager) {
            LimitToManager = manager;
        }
        public LevelEnum GetLevel() {
            return LevelEnum.Info;
        }
        public Task InitAsync() { return Task.CompletedTask; }
        public Task ClearAsync() { return Task.CompletedTask; }
        public Task FlushAsync() { return Task.CompletedTask; }
        public Task<bool> IsInstalledAsync() { return Task.FromResult<bool>(true); }

        bool ILogging.IsProcessing { get; set; }

        public void WriteToLogFile(string category, LevelEnum level, int relStack, string text) {
            if (!YetaWFManager.HaveManager) return;
            // If LimitTo was never called, LimitToManager is null and this check drops the write.
            // Category, level and relStack are ignored. Each line is the local time, the text and
            // a CRLF.
            if (YetaWFManager.Manager != LimitToManager)
                return;
            File.AppendAllText(LogFile, string.Format("{0} {1}\r\n", DateTime.Now, text));
        }
    }
}
