// Stand-in for the host framework's data layer (YetaWF.Core.DataProvider, YetaWF.Core.IO, YetaWF.DataProvider):
// data providers registered by name, a file store with one JSON file per record, in-memory sort/filter/paging, locks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.IO;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core.Support;

namespace YetaWF.Core.DataProvider {

    public interface IExternalDataProvider {
        void Register();
    }

    public enum UpdateStatusEnum { OK = 0, NewKeyExists = 1, RecordDeleted = 2, DuplicateKey = 3 }

    public class DataProviderSortInfo {
        public enum SortDirection { Ascending = 0, Descending = 1 }
        public string Field { get; set; }
        public SortDirection Order { get; set; }
    }

    public class DataProviderFilterInfo {
        public string Field { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }

        public static List<DataProviderFilterInfo> Join(List<DataProviderFilterInfo> filters, DataProviderFilterInfo filter) {
            filters = filters == null ? new List<DataProviderFilterInfo>() : new List<DataProviderFilterInfo>(filters);
            filters.Add(filter);
            return filters;
        }

        public bool Matches(object record) {
            object v = record.GetType().GetProperty(Field)?.GetValue(record);
            int cmp = Compare(v, Value);
            switch ((Operator ?? "==").ToLower()) {
                case "==": return cmp == 0;
                case "!=": return cmp != 0;
                case "<": return cmp < 0;
                case "<=": return cmp <= 0;
                case ">": return cmp > 0;
                case ">=": return cmp >= 0;
                case "contains": return (v?.ToString() ?? "").Contains(Value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                case "startswith": return (v?.ToString() ?? "").StartsWith(Value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                case "endswith": return (v?.ToString() ?? "").EndsWith(Value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                default: throw new InternalError("Unsupported filter operator {0}", Operator);
            }
        }
        internal static int Compare(object a, object b) {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a is string sa) return string.Compare(sa, b.ToString(), StringComparison.OrdinalIgnoreCase);
            if (a is IComparable ca) {
                try { return ca.CompareTo(b.GetType() == a.GetType() ? b : Convert.ChangeType(b, a.GetType())); } catch (Exception) { }
            }
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class DataProviderGetRecords<TObj> {
        public List<TObj> Data { get; set; } = new List<TObj>();
        public int Total { get; set; }
    }

    public class DataProviderExportChunk {
        public object ObjectList { get; set; }
        public bool More { get; set; }
    }

    public interface IDataProvider<KEYTYPE, OBJTYPE> {
        Task<OBJTYPE> GetAsync(KEYTYPE key);
        Task<bool> AddAsync(OBJTYPE obj);
        Task<UpdateStatusEnum> UpdateAsync(KEYTYPE origKey, KEYTYPE newKey, OBJTYPE obj);
        Task<bool> RemoveAsync(KEYTYPE key);
        Task<OBJTYPE> GetOneRecordAsync(List<DataProviderFilterInfo> filters);
        Task<DataProviderGetRecords<OBJTYPE>> GetRecordsAsync(int skip, int take, List<DataProviderSortInfo> sort, List<DataProviderFilterInfo> filters);
        Task<int> RemoveRecordsAsync(List<DataProviderFilterInfo> filters);
    }

    /// <summary>Sorting, filtering and paging of records in memory (take 0 = all).</summary>
    public static class DataProviderImpl<TObj> {
        public static DataProviderGetRecords<TObj> GetRecords(List<object> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) {
            return GetRecords(data.Cast<TObj>(), skip, take, sorts, filters);
        }
        public static DataProviderGetRecords<TObj> GetRecords(IEnumerable<TObj> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters) {
            IEnumerable<TObj> list = data;
            if (filters != null)
                list = list.Where(r => filters.All(f => f.Matches(r)));
            if (sorts != null && sorts.Count > 0) {
                IOrderedEnumerable<TObj> ordered = null;
                foreach (DataProviderSortInfo s in sorts) {
                    Func<TObj, object> key = r => typeof(TObj).GetProperty(s.Field)?.GetValue(r);
                    Comparer<object> comparer = Comparer<object>.Create(DataProviderFilterInfo.Compare);
                    if (ordered == null)
                        ordered = s.Order == DataProviderSortInfo.SortDirection.Ascending ? list.OrderBy(key, comparer) : list.OrderByDescending(key, comparer);
                    else
                        ordered = s.Order == DataProviderSortInfo.SortDirection.Ascending ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer);
                }
                list = ordered;
            }
            List<TObj> all = list.ToList();
            IEnumerable<TObj> page = all.Skip(skip);
            if (take > 0) page = page.Take(take);
            return new DataProviderGetRecords<TObj> { Data = page.ToList(), Total = all.Count };
        }
    }

    /// <summary>Base of the package's data providers: creates the registered provider implementation for its dataset.</summary>
    public class DataProviderImpl : IDisposable {

        private static readonly Dictionary<(string, Type), Type> Registered = new Dictionary<(string, Type), Type>();
        public static string DefaultExternalName { get; set; } = YetaWF.DataProvider.FileDataProviderBase.ExternalName;

        public static void RegisterExternalDataProvider(string externalName, Type type, Type implType) {
            lock (Registered) { Registered[(externalName, type)] = implType; }
        }

        public int SiteIdentity { get; }
        private object _dataProvider;

        public DataProviderImpl(int siteIdentity) { SiteIdentity = siteIdentity; }

        protected void SetDataProvider(object dp) { _dataProvider = dp; }
        protected dynamic GetDataProvider() { return _dataProvider; }

        protected dynamic MakeDataProvider(Package package, string dataset, int dummy = -1, int cacheSize = 0, bool Observable = false, bool logging = false, bool checkPackage = false) {
            Type implType;
            lock (Registered) {
                if (!Registered.TryGetValue((DefaultExternalName, GetType()), out implType))
                    throw new InternalError("No data provider is registered for {0}", GetType().FullName);
            }
            Dictionary<string, object> options = new Dictionary<string, object> {
                { "Package", package }, { "Dataset", dataset }, { "SiteIdentity", SiteIdentity },
            };
            return Activator.CreateInstance(implType, options);
        }
        protected IDataProvider<KEYTYPE, OBJTYPE> MakeDataProvider<KEYTYPE, OBJTYPE>(Package package, string dataset, int dummy = -1, int cacheSize = 0, bool Observable = false, bool logging = false, bool checkPackage = false) {
            return (IDataProvider<KEYTYPE, OBJTYPE>)MakeDataProvider(package, dataset, dummy, cacheSize, Observable, logging, checkPackage);
        }

        /// <summary>Moves newly uploaded images (UIHint "Image") into the module's data folder.</summary>
        protected Task SaveImagesAsync(Guid moduleGuid, object obj) {
            foreach (PropertyInfo pi in obj.GetType().GetProperties()) {
                if (pi.GetCustomAttribute<UIHintAttribute>()?.Value != "Image" || !pi.CanWrite) continue;
                PropertyInfo piGuid = obj.GetType().GetProperty(pi.Name + "_Guid");
                string value = pi.GetValue(obj) as string;
                if (string.IsNullOrWhiteSpace(value)) {
                    piGuid?.SetValue(obj, Guid.Empty);
                    continue;
                }
                string tempFile = Upload.FileUpload.GetTempFilePath(value);
                if (tempFile == null) continue; // not a new upload, keeps its stored name
                Guid fileGuid = Guid.NewGuid();
                string folder = Path.Combine(Modules.ModuleDefinition.GetModuleDataFolder(moduleGuid), pi.Name);
                Directory.CreateDirectory(folder);
                File.Move(tempFile, Path.Combine(folder, fileGuid.ToString()));
                if (piGuid != null) {
                    pi.SetValue(obj, null);
                    piGuid.SetValue(obj, fileGuid);
                } else
                    pi.SetValue(obj, $"{moduleGuid},{pi.Name},{fileGuid}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// In this stub the install checks and steps only report success and never touch storage.
        /// The host framework's versions pass them to the dataset's data provider, which creates or
        /// removes its storage.
        /// </summary>
        protected Task<bool> IsInstalledAsync() { return Task.FromResult(true); }
        protected Task<bool> InstallModelAsync(List<string> errorList) { return Task.FromResult(true); }
        protected Task<bool> UninstallModelAsync(List<string> errorList) { return Task.FromResult(true); }
        protected Task AddSiteDataAsync() { return Task.CompletedTask; }
        protected Task RemoveSiteDataAsync() { return Task.CompletedTask; }
        /// <summary>
        /// Export here always gives an empty chunk with More false, and import ignores its input,
        /// so no records move. The host framework exports and imports the dataset's records chunk
        /// by chunk.
        /// </summary>
        protected Task<DataProviderExportChunk> ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return Task.FromResult(new DataProviderExportChunk()); }
        protected Task ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { return Task.CompletedTask; }
        protected Task LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) { return Task.CompletedTask; }

        public virtual void Dispose() { (_dataProvider as IDisposable)?.Dispose(); }
    }
}

namespace YetaWF.Core.IO {
    public interface IInstallableModel {
        Task<bool> IsInstalledAsync();
        Task<bool> InstallModelAsync(List<string> errorList);
        Task<bool> UninstallModelAsync(List<string> errorList);
        Task AddSiteDataAsync();
        Task RemoveSiteDataAsync();
        Task<YetaWF.Core.DataProvider.DataProviderExportChunk> ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList);
        Task ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj);
        Task LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync);
    }

    public interface ILockObject : IDisposable, IAsyncDisposable {
        Task UnlockAsync();
    }

    /// <summary>A value kept in the user's session under a key.</summary>
    public class SessionStateIO<TObj> {
        public string Key { get; set; }
        public TObj Data { get; set; }
        public TObj Load() {
            byte[] bytes = YetaWFManager.Manager.CurrentSession.Get(Key);
            if (bytes == null) return default;
            Data = JsonSerializer.Deserialize<TObj>(bytes);
            return Data;
        }
        public void Save() {
            YetaWFManager.Manager.CurrentSession.Set(Key, JsonSerializer.SerializeToUtf8Bytes(Data));
        }
    }
}

namespace YetaWF.Core.IO.Caching {
    /// <summary>Named locks within this process.</summary>
    public static class LockProvider {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public static async Task<ILockObject> LockResourceAsync(string name) {
            SemaphoreSlim sem = Locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            return new LockObject(sem);
        }
        private class LockObject : ILockObject {
            private SemaphoreSlim Sem;
            public LockObject(SemaphoreSlim sem) { Sem = sem; }
            public Task UnlockAsync() { Release(); return Task.CompletedTask; }
            public void Dispose() { Release(); }
            public ValueTask DisposeAsync() { Release(); return ValueTask.CompletedTask; }
            private void Release() { Interlocked.Exchange(ref Sem, null)?.Release(); }
        }
    }
}

namespace YetaWF.Core.Serializers {
    public class SerializableList<TObj> : List<TObj> {
        public SerializableList() { }
        public SerializableList(IEnumerable<TObj> list) : base(list) { }
    }
    public class SerializableFile {
        public string FileName { get; set; }
    }
}

namespace YetaWF.DataProvider {

    public static class FileDataProviderBase {
        public const string ExternalName = "File";

        /// <summary>JSON options for stored records: properties marked DontSave are left out.</summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver {
                Modifiers = {
                    ti => {
                        if (ti.Kind != JsonTypeInfoKind.Object) return;
                        foreach (JsonPropertyInfo p in ti.Properties) {
                            if (p.AttributeProvider is PropertyInfo pi && pi.GetCustomAttribute<DontSaveAttribute>() != null)
                                p.ShouldSerialize = (_, _) => false;
                        }
                    }
                }
            }
        };
    }

    /// <summary>Keeps one JSON file per record under GetBaseFolder(); the file name is the primary key.</summary>
    public class FileDataProvider<KEYTYPE, OBJTYPE> : IDataProvider<KEYTYPE, OBJTYPE>, IDisposable {

        private static readonly ConcurrentDictionary<string, SemaphoreSlim> FolderLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public Dictionary<string, object> Options { get; }
        public string Dataset { get; }
        public Package Package { get; }
        public int SiteIdentity { get; }

        private readonly PropertyInfo KeyProperty;
        private readonly PropertyInfo IdentityProperty;

        public FileDataProvider(Dictionary<string, object> options) {
            Options = options;
            Dataset = options.TryGetValue("Dataset", out object ds) ? (string)ds : typeof(OBJTYPE).FullName;
            Package = options.TryGetValue("Package", out object p) ? (Package)p : null;
            SiteIdentity = options.TryGetValue("SiteIdentity", out object s) ? (int)s : 0;
            KeyProperty = typeof(OBJTYPE).GetProperties().FirstOrDefault(pi => pi.GetCustomAttribute<Data_PrimaryKeyAttribute>() != null)
                ?? throw new InternalError("{0} has no primary key", typeof(OBJTYPE).FullName);
            IdentityProperty = typeof(OBJTYPE).GetProperties().FirstOrDefault(pi => pi.GetCustomAttribute<Data_IdentityAttribute>() != null);
        }

        public virtual string GetBaseFolder() {
            return Path.Combine(YetaWFManager.DataFolder, Dataset);
        }

        private string FileFor(object key) {
            string name = Uri.EscapeDataString(key.ToString().ToLowerInvariant());
            return Path.Combine(GetBaseFolder(), name + ".json");
        }
        private async Task<IDisposable> LockAsync() {
            SemaphoreSlim sem = FolderLocks.GetOrAdd(GetBaseFolder(), _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            return new Releaser(sem);
        }
        private class Releaser : IDisposable {
            private readonly SemaphoreSlim Sem;
            public Releaser(SemaphoreSlim sem) { Sem = sem; }
            public void Dispose() { Sem.Release(); }
        }

        private OBJTYPE Read(string file) {
            if (!File.Exists(file)) return default;
            return JsonSerializer.Deserialize<OBJTYPE>(File.ReadAllText(file), FileDataProviderBase.JsonOptions);
        }
        private void Write(string file, OBJTYPE obj) {
            Directory.CreateDirectory(GetBaseFolder());
            File.WriteAllText(file, JsonSerializer.Serialize(obj, FileDataProviderBase.JsonOptions));
        }
        private List<OBJTYPE> ReadAll() {
            if (!Directory.Exists(GetBaseFolder())) return new List<OBJTYPE>();
            return (from f in Directory.GetFiles(GetBaseFolder(), "*.json") orderby f select Read(f)).ToList();
        }

        public async Task<OBJTYPE> GetAsync(KEYTYPE key) {
            if (key == null) return default; // no record has a null key
            using (await LockAsync())
                return Read(FileFor(key));
        }
        public async Task<bool> AddAsync(OBJTYPE obj) {
            using (await LockAsync()) {
                if (IdentityProperty != null && Convert.ToInt32(IdentityProperty.GetValue(obj)) == 0) {
                    int max = ReadAll().Select(r => Convert.ToInt32(IdentityProperty.GetValue(r))).DefaultIfEmpty(0).Max();
                    IdentityProperty.SetValue(obj, max + 1);
                }
                string file = FileFor(KeyProperty.GetValue(obj));
                if (File.Exists(file)) return false;
                Write(file, obj);
                return true;
            }
        }
        public async Task<UpdateStatusEnum> UpdateAsync(KEYTYPE origKey, KEYTYPE newKey, OBJTYPE obj) {
            using (await LockAsync()) {
                string origFile = FileFor(origKey), newFile = FileFor(newKey);
                if (!File.Exists(origFile)) return UpdateStatusEnum.RecordDeleted;
                if (origFile != newFile) {
                    if (File.Exists(newFile)) return UpdateStatusEnum.NewKeyExists;
                    File.Delete(origFile);
                }
                Write(newFile, obj);
                return UpdateStatusEnum.OK;
            }
        }
        public async Task<bool> RemoveAsync(KEYTYPE key) {
            using (await LockAsync()) {
                string file = FileFor(key);
                if (!File.Exists(file)) return false;
                File.Delete(file);
                return true;
            }
        }
        public async Task<OBJTYPE> GetOneRecordAsync(List<DataProviderFilterInfo> filters) {
            DataProviderGetRecords<OBJTYPE> recs = await GetRecordsAsync(0, 1, null, filters);
            return recs.Data.FirstOrDefault();
        }
        public async Task<DataProviderGetRecords<OBJTYPE>> GetRecordsAsync(int skip, int take, List<DataProviderSortInfo> sort, List<DataProviderFilterInfo> filters) {
            using (await LockAsync())
                return DataProviderImpl<OBJTYPE>.GetRecords(ReadAll(), skip, take, sort, filters);
        }
        public async Task<int> RemoveRecordsAsync(List<DataProviderFilterInfo> filters) {
            using (await LockAsync()) {
                List<OBJTYPE> recs = DataProviderImpl<OBJTYPE>.GetRecords(ReadAll(), 0, 0, null, filters).Data;
                foreach (OBJTYPE r in recs)
                    File.Delete(FileFor(KeyProperty.GetValue(r)));
                return recs.Count;
            }
        }
        public void Dispose() { }
    }
}
