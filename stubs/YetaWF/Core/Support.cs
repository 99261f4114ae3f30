// Stand-in for the host framework's support classes (YetaWF.Core.Support and friends), written from the module's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using YetaWF.Core.Models.Attributes;

namespace YetaWF.Core.Support {

    /// <summary>The site the manager works for (the stand-in serves one site).</summary>
    public class SiteDefinition {
        public int Identity { get; set; } = 1;
        public string LoginUrl { get; set; } = "/User/Login";
    }

    /// <summary>Collects the script files and statements that components queue; the page emits them at its end.</summary>
    public class ScriptManager {
        private readonly List<string> Files = new List<string>();
        private readonly List<string> Last = new List<string>();
        public void AddLast(string script) { Last.Add(script); }
        /// <summary>A script file the page loads (once) before the queued statements.</summary>
        public void AddFile(string url) { if (!Files.Contains(url)) Files.Add(url); }
        /// <summary>The package's client scripts in Addons/{folder} (by name), served at /Addons/{area}/{folder}.</summary>
        public void AddPackageScripts(string areaName, string folder = "") {
            string dir = Path.Combine(AppContext.BaseDirectory, "Addons", folder);
            if (!Directory.Exists(dir)) return;
            foreach (string js in Directory.GetFiles(dir, "*.js").Order())
                AddFile($"/Addons/{areaName}/{(folder == "" ? "" : folder + "/")}{Path.GetFileName(js)}");
        }
        public string Render() {
            return string.Concat(Files.Select(f => $"<script src='{WebUtility.HtmlEncode(f)}'></script>\n"))
                + (Last.Count == 0 ? "" : "<script>\n" + string.Join("\n", Last) + "\n</script>");
        }
    }

    /// <summary>Per request (or per scheduler run) context: site, user, session, scripts and nested field prefixes.</summary>
    public class YetaWFManager {

        private static readonly AsyncLocal<YetaWFManager> _current = new AsyncLocal<YetaWFManager>();

        public static YetaWFManager Manager {
            get {
                YetaWFManager m = _current.Value;
                if (m == null) throw new InternalError("No manager is available in this context");
                return m;
            }
        }
        public static bool HaveManager { get { return _current.Value != null; } }

        /// <summary>Makes a new manager the current one for this async flow.</summary>
        public static YetaWFManager MakeInstance(HttpContext context = null) {
            YetaWFManager m = new YetaWFManager { CurrentContext = context };
            _current.Value = m;
            return m;
        }
        public static bool IsSync() { return false; }

        public static string DataFolder { get; set; }
        public static string RootFolderWebProject { get; set; }
        public static SiteDefinition Site { get; set; } = new SiteDefinition();

        public HttpContext CurrentContext { get; set; }
        public SiteDefinition CurrentSite { get { return Site; } }
        public ScriptManager ScriptManager { get; } = new ScriptManager();
        public bool EditMode { get; set; }
        /// <summary>Set while a form view renders its fields: actions then post with the form's buttons, as forms can't nest.</summary>
        public bool InForm { get; set; }

        public System.Security.Claims.ClaimsPrincipal User { get { return CurrentContext?.User; } }
        public bool HaveUser { get { return User?.Identity?.IsAuthenticated == true; } }
        public string UserName { get { return HaveUser ? User.Identity.Name : null; } }
        public bool HasSuperUserRole { get { return HaveUser && Identity.Resource.HasRole(User, Identity.Resource.SuperuserLevel); } }
        public string UserHostAddress { get { return CurrentContext?.Connection?.RemoteIpAddress?.ToString() ?? "127.0.0.1"; } }

        public bool HaveCurrentSession {
            get {
                try { return CurrentContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session != null; } catch (Exception) { return false; }
            }
        }
        public ISession CurrentSession { get { return CurrentContext.Session; } }

        public void NeedUser() {
            if (!HaveUser) throw new Error("Access denied - You must be logged on to use this function");
        }

        // Field prefixes of nested components, outermost first.
        public List<string> NestedComponents { get; } = new List<string>();
        public string NestedComponentPrefix { get { return string.Join(".", NestedComponents.Where(n => !string.IsNullOrEmpty(n))); } }
        public IDisposable StartNestedComponent(string fieldName) {
            NestedComponents.Add(fieldName);
            return new Disposer(() => NestedComponents.RemoveAt(NestedComponents.Count - 1));
        }
        private class Disposer : IDisposable {
            private readonly Action Action;
            public Disposer(Action action) { Action = action; }
            public void Dispose() { Action(); }
        }
    }

    public class Error : Exception {
        public Error(string message) : base(message) { }
        public Error(string format, params object[] parms) : base(parms == null || parms.Length == 0 ? format : string.Format(format, parms)) { }
    }
    public class InternalError : Exception {
        public InternalError(string message) : base(message) { }
        public InternalError(string format, params object[] parms) : base(parms == null || parms.Length == 0 ? format : string.Format(format, parms)) { }
    }

    public static class ErrorHandling {
        public static string FormatExceptionMessage(Exception exc) {
            StringBuilder sb = new StringBuilder(exc.Message);
            for (Exception inner = exc.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(" - ").Append(inner.Message);
            return sb.ToString();
        }
    }

    /// <summary>Reads the application settings (appsettings.json), one section per area.</summary>
    public static class WebConfigHelper {
        public static Microsoft.Extensions.Configuration.IConfiguration Configuration { get; set; }
        public static T GetValue<T>(string area, string key, T dflt = default, bool useAppSettings = false) {
            string value = Configuration?.GetSection(area)?[key];
            if (value == null) return dflt;
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public static class Utility {

        /// <summary>Maps a controller type and action to its URL: /{area}/{controller}/{action}.</summary>
        public static string UrlFor(Type type, string actionName, object args = null) {
            string controller = type.Name.EndsWith("Controller") ? type.Name.Substring(0, type.Name.Length - "Controller".Length) : type.Name;
            string area = Packages.Package.GetPackageFromType(type).AreaName;
            string url = $"/{area}/{controller}/{actionName}";
            string query = FormatQueryArgs(args);
            return string.IsNullOrEmpty(query) ? url : url + "?" + query;
        }
        public static string FormatQueryArgs(object args) {
            if (args == null) return null;
            return string.Join("&", from p in args.GetType().GetProperties()
                                    let v = p.GetValue(args)
                                    where v != null
                                    select WebUtility.UrlEncode(p.Name) + "=" + WebUtility.UrlEncode(v.ToString()));
        }

        /// <summary>Encodes a string for use inside a JavaScript string literal.</summary>
        public static string JserEncode(string s) {
            if (s == null) return "";
            string json = JsonSerializer.Serialize(s);
            return json.Substring(1, json.Length - 2).Replace("'", "\\'");
        }
        public static string HtmlAttributeEncode(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            IncludeFields = false,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };
        public static string JsonSerialize(object obj, bool Indented = false) {
            return JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Indented ? new JsonSerializerOptions(JsonOptions) { WriteIndented = true } : JsonOptions);
        }
        public static T JsonDeserialize<T>(string s) { return JsonSerializer.Deserialize<T>(s, JsonOptions); }
        public static object JsonDeserialize(string s, Type type) { return JsonSerializer.Deserialize(s, type, JsonOptions); }

        /// <summary>Maps a site-relative URL to a file of the web project.</summary>
        public static string UrlToPhysical(string url) {
            return Path.Combine(YetaWFManager.RootFolderWebProject, "wwwroot", url.TrimStart('/'));
        }
        /// <summary>Makes a file path absolute (relative paths are taken from the web project's folder).</summary>
        public static string FileToPhysical(string file) {
            return Path.IsPathRooted(file) ? file : Path.Combine(YetaWFManager.RootFolderWebProject, file);
        }
    }

    public class HtmlBuilder {
        private readonly StringBuilder sb = new StringBuilder();
        public HtmlBuilder Append(string s) { sb.Append(s); return this; }
        public override string ToString() { return sb.ToString(); }
    }

    public enum YTagRenderMode { Normal, StartTag, EndTag, SelfClosing }

    public class YTagBuilder {
        public string TagName { get; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
        public string InnerHtml { get; set; } = "";
        public YTagBuilder(string tagName) { TagName = tagName; }
        public void SetInnerText(string text) { InnerHtml = WebUtility.HtmlEncode(text ?? ""); }
        public void MergeAttribute(string name, string value, bool replace = false) {
            if (replace || !Attributes.ContainsKey(name)) Attributes[name] = value;
        }
        public void AddCssClass(string css) {
            Attributes.TryGetValue("class", out string cur);
            Attributes["class"] = Pages.CssManager.CombineCss(cur, css);
        }
        public string ToString(YTagRenderMode mode) {
            string attrs = string.Concat(from a in Attributes select $" {a.Key}='{WebUtility.HtmlEncode(a.Value)}'");
            switch (mode) {
                case YTagRenderMode.StartTag: return $"<{TagName}{attrs}>";
                case YTagRenderMode.EndTag: return $"</{TagName}>";
                case YTagRenderMode.SelfClosing: return $"<{TagName}{attrs} />";
                default: return $"<{TagName}{attrs}>{InnerHtml}</{TagName}>";
            }
        }
        public override string ToString() { return ToString(YTagRenderMode.Normal); }
    }
}

namespace YetaWF.Core.Extensions {
    public static class StringExtensions {
        public static string AddSlashIfNone(this string s) {
            if (s == null) return "/";
            return s.EndsWith("/") ? s : s + "/";
        }
    }
}

namespace YetaWF.Core.Localize {
    /// <summary>Localization: the stand-in has one language, so a resource is its default text, formatted with its arguments.</summary>
    public static class ResourceAccess {
        /// <summary>
        /// This stub ignores type and name and always formats the default text, unlike the
        /// framework, which looks the resource up by type and name for the current language.
        /// </summary>
        public static string GetResourceString(Type type, string name, string defaultValue, params object[] parms) {
            if (parms == null || parms.Length == 0) return defaultValue;
            return string.Format(defaultValue, parms);
        }
    }
    public static class LocalizeExtensions {
        public static string __ResStr(this object obj, string name, string defaultValue, params object[] parms) {
            return ResourceAccess.GetResourceString(obj?.GetType(), name, defaultValue, parms);
        }
    }
}

namespace YetaWF.Core.Log {
    public interface ILogging {
        Logging.LevelEnum GetLevel();
        Task InitAsync();
        Task ClearAsync();
        Task FlushAsync();
        Task<bool> IsInstalledAsync();
        bool IsProcessing { get; set; }
        void WriteToLogFile(string category, Logging.LevelEnum level, int relStack, string text);
    }
    /// <summary>Writes log records to the console and to every registered ILogging.</summary>
    public static class Logging {
        public enum LevelEnum { Trace = 0, Info = 25, Warning = 50, Error = 100 }
        private static readonly List<ILogging> Loggers = new List<ILogging>();
        private static readonly object LockObject = new object();

        public static Task RegisterLoggingAsync(ILogging logging) {
            lock (LockObject) { Loggers.Add(logging); }
            return Task.CompletedTask;
        }
        public static void UnregisterLogging(ILogging logging) {
            lock (LockObject) { Loggers.Remove(logging); }
        }
        public static void AddLog(string text, params object[] parms) { Write(LevelEnum.Info, text, parms); }
        public static void AddErrorLog(string text, params object[] parms) { Write(LevelEnum.Error, text, parms); }
        private static void Write(LevelEnum level, string text, object[] parms) {
            if (parms != null && parms.Length > 0) text = string.Format(text, parms);
            Console.WriteLine($"{level}: {text}");
            List<ILogging> loggers;
            lock (LockObject) { loggers = Loggers.ToList(); }
            foreach (ILogging l in loggers) {
                if (level < l.GetLevel() || l.IsProcessing) continue;
                try {
                    l.IsProcessing = true;
                    l.WriteToLogFile("", level, 0, text);
                } finally {
                    l.IsProcessing = false;
                }
            }
        }
    }
}

namespace YetaWF.Core.Models {
    using System.Reflection;
    using System.Threading.Tasks;
    using YetaWF.Core.Models.Attributes;

    public static class ObjectSupport {

        public enum ModelDisposition { None = 0, PageReloadRequired = 1, SiteRestartRequired = 2 }

        /// <summary>Copies the properties with the same name and a compatible type from one object to another (ReadOnly: only
        /// the target's read-only properties; skipReadOnly: all but those).</summary>
        public static void CopyData(object input, object output, bool ReadOnly = false, bool skipReadOnly = false) {
            if (input == null || output == null) return;
            foreach (PropertyInfo pin in input.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                if (!pin.CanRead || pin.GetIndexParameters().Length > 0) continue;
                PropertyInfo pout = output.GetType().GetProperty(pin.Name, BindingFlags.Public | BindingFlags.Instance);
                if (pout == null || !pout.CanWrite || pout.GetSetMethod() == null || pout.GetIndexParameters().Length > 0) continue;
                bool readOnly = pout.GetCustomAttribute<ReadOnlyAttribute>() != null;
                if ((ReadOnly && !readOnly) || (skipReadOnly && readOnly)) continue;
                if (!pout.PropertyType.IsAssignableFrom(pin.PropertyType)) continue;
                pout.SetValue(output, pin.GetValue(input));
            }
        }

        /// <summary>Fills a property from an async method of the same object.</summary>
        public static async Task HandlePropertyAsync<T>(string propName, string methodName, object obj) {
            MethodInfo mi = obj.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Task<T> task = (Task<T>)mi.Invoke(obj, null);
            T value = await task;
            obj.GetType().GetProperty(propName).SetValue(obj, value);
        }

        /// <summary>Compares two objects; a changed property marked RequiresPageReload asks for a page reload.</summary>
        public static ModelDisposition EvaluateModelChanges(object oldObj, object newObj) {
            if (oldObj == null || newObj == null) return ModelDisposition.None;
            foreach (PropertyInfo pi in newObj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                if (pi.GetCustomAttribute<RequiresPageReloadAttribute>() == null || pi.GetIndexParameters().Length > 0) continue;
                if (!Equals(pi.GetValue(oldObj), pi.GetValue(newObj))) return ModelDisposition.PageReloadRequired;
            }
            return ModelDisposition.None;
        }
    }

}
