// Stand-in for smaller host framework services the module calls: scheduler, skins/images, uploads, zip, auditing,
// site email, add-ons, user settings and pages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using YetaWF.Core.Log;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;

namespace YetaWF.Core.Scheduler {

    public class SchedulerFrequency {
        public enum TimeUnitEnum { Minutes = 1, Hours = 60, Days = 1440 }
        public TimeUnitEnum TimeUnits { get; set; }
        public int Value { get; set; }
        public TimeSpan GetTimeSpan() { return TimeSpan.FromMinutes((int)TimeUnits * Value); }
    }

    public class SchedulerItemBase {
        public string Name { get; set; }
        public string Description { get; set; }
        public string EventName { get; set; }
        public bool Enabled { get; set; }
        public bool EnableOnStartup { get; set; }
        public bool RunOnce { get; set; }
        public bool Startup { get; set; }
        public bool SiteSpecific { get; set; }
        public SchedulerFrequency Frequency { get; set; }
        public DateTime? NextRun { get; set; }
        public List<string> Log { get; set; } = new List<string>();
    }

    public interface IScheduling {
        Task RunItemAsync(SchedulerItemBase evnt);
        SchedulerItemBase[] GetItems();
    }

    /// <summary>Runs the registered scheduler items: at once when asked, and when their NextRun comes.</summary>
    public static class SchedulerSupport {

        private class Entry {
            public IScheduling Owner;
            public SchedulerItemBase Item;
            public SemaphoreSlim Running = new SemaphoreSlim(1, 1);
        }
        private static readonly ConcurrentDictionary<string, Entry> Items = new ConcurrentDictionary<string, Entry>();

        public static void Register(IScheduling owner) {
            foreach (SchedulerItemBase item in owner.GetItems()) {
                item.NextRun = DateTime.UtcNow.Add(item.Frequency.GetTimeSpan());
                Items[item.Name] = new Entry { Owner = owner, Item = item };
            }
        }
        public static IEnumerable<SchedulerItemBase> GetItems() { return Items.Values.Select(e => e.Item); }

        /// <summary>Starts the named item now, in the background.</summary>
        public static Task RunItemAsync(string name) {
            if (!Items.TryGetValue(name, out Entry entry))
                throw new Error("Scheduler item {0} not found", name);
            _ = Task.Run(() => RunAsync(entry));
            return Task.CompletedTask;
        }

        private static async Task RunAsync(Entry entry) {
            await entry.Running.WaitAsync();
            try {
                YetaWFManager.MakeInstance();
                entry.Item.Log.Clear();
                entry.Item.NextRun = DateTime.UtcNow.Add(entry.Item.Frequency.GetTimeSpan());
                await entry.Owner.RunItemAsync(entry.Item);
            } catch (Exception exc) {
                Logging.AddErrorLog($"Scheduler item {entry.Item.Name} failed - {ErrorHandling.FormatExceptionMessage(exc)}");
            } finally {
                entry.Running.Release();
            }
        }

        /// <summary>Checks once a minute for items whose NextRun has come.</summary>
        public static async Task RunLoopAsync(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                foreach (Entry entry in Items.Values.ToList()) {
                    if (entry.Item.Enabled && entry.Item.NextRun != null && entry.Item.NextRun <= DateTime.UtcNow && entry.Running.CurrentCount > 0)
                        _ = Task.Run(() => RunAsync(entry));
                }
                try { await Task.Delay(TimeSpan.FromMinutes(1), token); } catch (TaskCanceledException) { }
            }
        }
    }
}

namespace YetaWF.Core.Skins {
    public class SkinImages {
        public static string PackageIconUrl(Package package, string name) {
            return $"/Addons/{package.AreaName}/Icons/{name}";
        }
        public Task<string> FindIcon_PackageAsync(string name, Package package) {
            return Task.FromResult(PackageIconUrl(package, name));
        }
    }
}

namespace YetaWF.Core.Pages {
    public static class CssManager {
        public static string CombineCss(string css1, string css2) {
            return string.Join(" ", new[] { css1, css2 }.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));
        }
    }
    public class PageDefinition {
        public enum PageSecurityType { Any = 0, httpOnly = 1, httpsOnly = 2 }
    }
}

namespace YetaWF.Core.Image {
    /// <summary>Image handlers by image type; the site serves image URLs through them.</summary>
    public static class ImageSupport {
        public class GetImageAsFileInfo {
            public string File { get; set; }
            public bool Success { get; set; }
        }
        public class GetImageInBytesInfo {
            public byte[] Content { get; set; }
            public bool Success { get; set; }
        }
        public delegate Task<GetImageInBytesInfo> GetImageInBytesAsync(string name, string location);
        public delegate Task<GetImageAsFileInfo> GetImageAsFileAsync(string name, string location);

        private static readonly Dictionary<string, GetImageAsFileAsync> Handlers = new Dictionary<string, GetImageAsFileAsync>();
        public static void AddHandler(string type, GetImageInBytesAsync getBytesAsync = null, GetImageAsFileAsync getAsFileAsync = null) {
            lock (Handlers) { Handlers[type] = getAsFileAsync; }
        }
        /// <summary>The file of an image, or null when no handler finds it (or its handler fails on the name).</summary>
        public static async Task<string> GetImageFileAsync(string type, string location, string name) {
            GetImageAsFileAsync handler;
            lock (Handlers) { Handlers.TryGetValue(type ?? "", out handler); }
            if (handler == null) return null;
            GetImageAsFileInfo info;
            try { info = await handler(name, location); } catch (Exception exc) {
                Logging.AddErrorLog($"Image {type} {name} not found - {ErrorHandling.FormatExceptionMessage(exc)}");
                return null; // a handler refusing the name finds no file
            }
            return info.Success && System.IO.File.Exists(info.File) ? info.File : null;
        }
    }
}

namespace YetaWF.Core.Components {
    public static class ImageHTML {
        public const string ImageUrl = "/FileHndlr.image";
        public static string FormatUrl(string imageType, string location, string name, int width = 0, int height = 0, string css = null,
                bool stdSize = false, Pages.PageDefinition.PageSecurityType securityType = Pages.PageDefinition.PageSecurityType.Any, bool force = false) {
            string url = $"{ImageUrl}?Type={Uri.EscapeDataString(imageType)}&Name={Uri.EscapeDataString(name ?? "")}";
            if (!string.IsNullOrEmpty(location)) url += $"&Location={Uri.EscapeDataString(location)}";
            if (width > 0 && height > 0) url += $"&Width={width}&Height={height}";
            return url;
        }
        /// <summary>A built-in icon ("#Name") with a tooltip.</summary>
        public static string BuildKnownIcon(string name, string title = null, string width = null, string height = null, string cssClass = null, string id = null, string alt = null) {
            return $"<span class='yicon {System.Net.WebUtility.HtmlEncode(name.TrimStart('#').ToLower())} {System.Net.WebUtility.HtmlEncode(cssClass)}' title='{System.Net.WebUtility.HtmlEncode(title)}' role='button'></span>";
        }
    }
}

namespace YetaWF.Core.Upload {

    public class UploadResponse {
        public string Result { get; set; }
        public string FileName { get; set; }
        public string RealFileName { get; set; }
        public string Attributes { get; set; }
        public string List { get; set; }
    }
    public class UploadRemoveResponse {
        public string Result { get; set; }
        public string List { get; set; }
    }

    /// <summary>Stores uploaded files: into a named folder, or as temporary files that a later save moves.</summary>
    public class FileUpload {
        public const string TempPrefix = "__TEMP__";

        public static string TempFolder { get { return Path.Combine(YetaWFManager.DataFolder, "TempUploads"); } }

        /// <summary>Stores a file in the folder under its own (file) name and returns that name.</summary>
        public async Task<string> StoreFileAsync(IFormFile file, string folder, string mimeSection, bool useTempFile) {
            string name = Path.GetFileName(file.FileName);
            if (useTempFile) {
                folder = TempFolder;
                name = TempPrefix + Guid.NewGuid().ToString("N");
            }
            Directory.CreateDirectory(folder);
            using (FileStream fs = new FileStream(Path.Combine(folder, name), FileMode.Create))
                await file.CopyToAsync(fs);
            return name;
        }
        /// <summary>The path of a temporary upload with the given name, or null when the name is not one.</summary>
        public static string GetTempFilePath(string name) {
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith(TempPrefix) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            string path = Path.Combine(TempFolder, name);
            return File.Exists(path) ? path : null;
        }
    }
}

namespace YetaWF.Core.Support.Zip {
    /// <summary>A zip file built from files on disk.</summary>
    public class YetaWFZipFile : IDisposable {
        private readonly List<(string File, string EntryName)> Files = new List<(string, string)>();
        public void AddFile(string file, string entryName) { Files.Add((file, entryName)); }
        public Task SaveAsync(string zipFile) {
            using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create)) {
                foreach (var f in Files)
                    archive.CreateEntryFromFile(f.File, f.EntryName);
            }
            return Task.CompletedTask;
        }
        public void Dispose() { }
    }
}

namespace YetaWF.Core.Audit {
    /// <summary>Auditing is off in the stand-in; records are written to the log only.</summary>
    public static class Auditing {
        public static bool Active { get { return false; } }
        public static Task AddAuditAsync(string identifier, string name, Guid guid, string description, int siteIdentity = 0, bool requiresRestart = false,
                bool logData = false, object origValue = null, object newValue = null) {
            Logging.AddLog($"Audit: {identifier} {description}");
            return Task.CompletedTask;
        }
    }
}

namespace YetaWF.Core.SendEmail {
    /// <summary>The site's email service, provided by a package.</summary>
    public interface ISendEmail {
        Task<object> PrepareEmailMessageAsync(string toEmail, string subject, string emailFile, string fromEmail = null, object Parameters = null, System.Collections.Specialized.NameValueCollection Headers = null);
        Task<string> GetEmailFileAsync(Package package, string filename);
        void AddBcc(object data, string ccEmail);
        Task SendAsync(object data, bool fThrowError = true);
        Task<string> GetSendingEmailAddressAsync(object data);
    }
}

namespace YetaWF.Core.Addons {
    public interface IAddOnSupport {
        Task AddSupportAsync(YetaWFManager manager);
    }
}

namespace YetaWF.Core.Identity {
    /// <summary>The current user's own settings (the stand-in keeps them in the user's claims of the same name).</summary>
    public static class UserSettings {
        public static T GetProperty<T>(string name) {
            if (!YetaWFManager.HaveManager) return default;
            string value = YetaWFManager.Manager.User?.FindFirst(name)?.Value;
            return value == null ? default : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace YetaWF.Core.Localize {
    public static class Formatting {
        public static string FormatDate(DateTime date) { return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }
}

namespace YetaWF.Core.IO {
    /// <summary>File access of the site (the local file system).</summary>
    public static class FileSystem {
        public static FileSystemProvider FileSystemProvider { get; } = new FileSystemProvider();
    }
    public class FileSystemProvider {
        public Task<List<string>> GetFilesAsync(string folder) {
            return Task.FromResult(Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).ToList() : new List<string>());
        }
        public Task<DateTime> GetCreationTimeUtcAsync(string file) { return Task.FromResult(File.GetCreationTimeUtc(file)); }
        public Task<DateTime> GetLastWriteTimeUtcAsync(string file) { return Task.FromResult(File.GetLastWriteTimeUtc(file)); }
        public Task<long> GetFileSizeAsync(string file) { return Task.FromResult(new FileInfo(file).Length); }
        public Task DeleteFileAsync(string file) { File.Delete(file); return Task.CompletedTask; }
        public Task<string> ReadAllTextAsync(string file) { return File.ReadAllTextAsync(file); }
    }
}
