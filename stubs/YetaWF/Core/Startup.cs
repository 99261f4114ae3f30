// Stand-in for host framework pieces the module's start-up and pages use: the start-up interface, query strings,
// and the site skin's settings (Alnonix.Skins.ToolsSkin, kept in the file store).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.Support;

namespace YetaWF.Core {
    /// <summary>Called once when the site starts.</summary>
    public interface IInitializeApplicationStartup {
        Task InitializeApplicationStartupAsync();
    }
}

namespace YetaWF.Core.Utility {
    /// <summary>Builds a query string.</summary>
    public class QueryHelper {
        private readonly List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();
        public void Add(string key, string value, bool replace = true) {
            if (replace) Entries.RemoveAll(e => e.Key == key);
            Entries.Add(new KeyValuePair<string, string>(key, value));
        }
        public string ToUrl(string url) {
            if (Entries.Count == 0) return url;
            return url + (url.Contains('?') ? "&" : "?") + string.Join("&", Entries.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value ?? "")));
        }
    }
    public static class StringExtensions {
        public static string HtmlEncode(this string s) { return WebUtility.HtmlEncode(s ?? ""); }
    }
}

namespace Alnonix.Skins.ToolsSkin.DataProvider {

    public class SkinConfig {
        [Data_PrimaryKey]
        public int Id { get; set; }
        /// <summary>The URL of the logo shown on every page, or null.</summary>
        public string Logo { get; set; }
    }

    /// <summary>The skin's settings, one record in the file store.</summary>
    public class SkinConfigDataProvider : IDisposable {
        private const int KEY = 1;
        private readonly YetaWF.DataProvider.FileDataProvider<int, SkinConfig> DataProvider =
            new YetaWF.DataProvider.FileDataProvider<int, SkinConfig>(new Dictionary<string, object> { { "Dataset", "Alnonix_ToolsSkin_SkinConfig" } });

        public async Task<SkinConfig> GetItemAsync() {
            SkinConfig config = await DataProvider.GetAsync(KEY);
            if (config == null) {
                config = new SkinConfig { Id = KEY };
                await DataProvider.AddAsync(config);
            }
            return config;
        }
        public async Task UpdateConfigAsync(SkinConfig data) {
            data.Id = KEY;
            if (await DataProvider.UpdateAsync(KEY, KEY, data) != YetaWF.Core.DataProvider.UpdateStatusEnum.OK)
                throw new InternalError("Unexpected error saving the skin settings");
        }
        public void Dispose() { }
    }
}
