// Stand-in for the host framework's component model (YetaWF.Core.Components, grid models in YetaWF.Core.Models):
// components found by UIHint, property metadata, grids and their data.
using System;
using System.Collections.Generic;
using TypeConverter = System.ComponentModel.TypeConverter;
using TypeConverterAttribute = System.ComponentModel.TypeConverterAttribute;
using ITypeDescriptorContext = System.ComponentModel.ITypeDescriptorContext;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;

namespace YetaWF.Core.Components {

    public interface IYetaWFComponent<TYPE> {
        Task<string> RenderAsync(TYPE model);
    }
    public interface IYetaWFView<TMODULE, TMODEL> {
        Task<string> RenderViewAsync(TMODULE module, TMODEL model);
    }

    public class SelectionItem<TYPE> {
        public string Text { get; set; }
        public TYPE Value { get; set; }
        public string Tooltip { get; set; }
    }
    public interface ISelectionListInt {
        Task<List<SelectionItem<int>>> GetSelectionListIntAsync(bool showSelect);
    }

    /// <summary>A time of day (hours and minutes), posted as "HH:mm".</summary>
    [TypeConverter(typeof(TimeOfDayConverter))]
    public class TimeOfDay {
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public TimeOfDay() { }
        public TimeOfDay(int hours, int minutes, int seconds = 0) { Hours = hours; Minutes = minutes; Seconds = seconds; }
        public TimeSpan TimeSpan { get { return new TimeSpan(Hours, Minutes, Seconds); } }
        public override string ToString() { return $"{Hours:00}:{Minutes:00}"; }
        public override bool Equals(object obj) { return obj is TimeOfDay t && t.TimeSpan == TimeSpan; }
        public override int GetHashCode() { return TimeSpan.GetHashCode(); }
    }
    /// <summary>Orders times of day, with null entries last.</summary>
    public class TimeOfDayNullLastComparer : IComparer<TimeOfDay> {
        public int Compare(TimeOfDay x, TimeOfDay y) {
            if (x == null) return y == null ? 0 : 1;
            if (y == null) return -1;
            return x.TimeSpan.CompareTo(y.TimeSpan);
        }
    }

    public class TimeOfDayConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return sourceType == typeof(string); }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            string s = (value as string)?.Trim();
            if (string.IsNullOrEmpty(s)) return null;
            TimeSpan ts = TimeSpan.Parse(s, CultureInfo.InvariantCulture);
            return new TimeOfDay(ts.Hours, ts.Minutes, ts.Seconds);
        }
    }

    public enum ButtonTypeEnum { Submit = 0, Button = 1, ButtonCustomToggle = 2, Apply = 3 }

    /// <summary>A form button (UIHint FormButton): submitting it posts the form as Apply.</summary>
    public class FormButton {
        public ButtonTypeEnum ButtonType { get; set; }
        public string Text { get; set; }
        public string Title { get; set; }
        public string CssClass { get; set; }
        public string Name { get; set; }
    }

    /// <summary>An upload control (UIHint FileUpload1) that sends a file to SaveURL.</summary>
    public class FileUpload1 {
        public string SelectButtonText { get; set; }
        public string DropFilesText { get; set; }
        public string SaveURL { get; set; }
        public string RemoveURL { get; set; }
        public bool SerializeForm { get; set; }
    }

    /// <summary>Metadata of one model property.</summary>
    public class PropertyData {
        public PropertyInfo PropInfo { get; }
        public string Name { get { return PropInfo.Name; } }
        public PropertyData(PropertyInfo pi) { PropInfo = pi; }

        public string UIHint { get { return PropInfo.GetCustomAttribute<UIHintAttribute>()?.Value; } }
        public string Caption { get { return PropInfo.GetCustomAttribute<CaptionAttribute>()?.Value; } }
        public string Description { get { return PropInfo.GetCustomAttribute<DescriptionAttribute>()?.Value; } }
        public string Category { get { return PropInfo.GetCustomAttribute<CategoryAttribute>()?.Value; } }
        public string TextAbove { get { return PropInfo.GetCustomAttribute<TextAboveAttribute>()?.Value; } }
        public string TextBelow { get { return PropInfo.GetCustomAttribute<TextBelowAttribute>()?.Value; } }
        public string HelpLink { get { return PropInfo.GetCustomAttribute<HelpLinkAttribute>()?.Value; } }
        public bool ReadOnly { get { return PropInfo.GetCustomAttribute<ReadOnlyAttribute>() != null || !PropInfo.CanWrite; } }
        public bool SuppressEmpty { get { return PropInfo.GetCustomAttribute<SuppressEmptyAttribute>() != null; } }

        public T GetAdditionalAttributeValue<T>(string name, T dflt = default) {
            AdditionalMetadataAttribute a = PropInfo.GetCustomAttributes<AdditionalMetadataAttribute>().FirstOrDefault(m => m.Name == name);
            if (a == null) return dflt;
            if (a.Value is T t) return t;
            return (T)Convert.ChangeType(a.Value, typeof(T));
        }

        /// <summary>Whether the property is processed (shown and validated) for this container.</summary>
        public bool IsProcessed(object container) {
            foreach (ProcessIfAttribute p in PropInfo.GetCustomAttributes<ProcessIfAttribute>())
                if (!p.Processed(container)) return false;
            foreach (ProcessIfSuppliedAttribute p in PropInfo.GetCustomAttributes<ProcessIfSuppliedAttribute>())
                if (!p.Processed(container)) return false;
            return true;
        }
        /// <summary>Whether the property is left out of the page (SuppressIf, SuppressEmpty), whatever its ProcessIf conditions.</summary>
        public bool IsSuppressed(object container) {
            foreach (SuppressIfAttribute s in PropInfo.GetCustomAttributes<SuppressIfAttribute>())
                if (s.Suppressed(container)) return true;
            return SuppressEmpty && ConditionSupport.IsEmpty(PropInfo.GetValue(container));
        }
    }

    public abstract class YetaWFComponentBase {

        public enum ComponentType { Display = 0, Edit = 1 }

        public abstract Package GetPackage();
        public abstract string GetTemplateName();
        public abstract ComponentType GetComponentType();

        /// <summary>
        /// HAE encodes exactly as HE in this stub, whereas YetaWF uses an attribute encoder for
        /// HAE.
        /// </summary>
        public static string HE(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        public static string HAE(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        protected YetaWFManager Manager { get { return YetaWFManager.Manager; } }

        public PropertyData PropData { get; set; }
        public string PropertyName { get; set; }
        public string FieldName { get; set; }
        public object Container { get; set; }
        public object HtmlAttributes { get; set; }
        public bool Validation { get; set; } = true;

        private string _divId;
        public string DivId { get { return _divId ??= UniqueId(); } }

        private static int _uniqueId;
        public string UniqueId(string prefix = "u") { return prefix + Interlocked.Increment(ref _uniqueId).ToString(); }

        public YHtmlHelper HtmlHelper { get; } = new YHtmlHelper();

        /// <summary>A property of the same container, e.g. "{Property}_Info".</summary>
        public T GetSiblingProperty<T>(string name, T dflt = default) {
            PropertyInfo pi = Container?.GetType().GetProperty(name);
            if (pi == null) return dflt;
            return (T)pi.GetValue(Container);
        }
    }

    /// <summary>Renders properties through their components (the HtmlHelper the components call).</summary>
    public class YHtmlHelper {
        public Task<string> ForLabelAsync(object container, string propertyName) {
            PropertyData pd = new PropertyData(container.GetType().GetProperty(propertyName));
            return Task.FromResult($"<label title='{YetaWFComponentBase.HAE(pd.Description)}'>{YetaWFComponentBase.HE(pd.Caption ?? pd.Name)}</label>");
        }
        public Task<string> ForEditAsync(object container, string propertyName, object htmlAttributes = null) {
            return ComponentRegistry.RenderPropertyAsync(container, propertyName, true, htmlAttributes);
        }
        public Task<string> ForDisplayAsync(object container, string propertyName, object htmlAttributes = null) {
            return ComponentRegistry.RenderPropertyAsync(container, propertyName, false, htmlAttributes);
        }
        public Task<string> ForEditComponentAsync(object container, string propertyName, object propertyValue, string uiHint, object htmlAttributes = null, bool validation = true) {
            PropertyInfo pi = container.GetType().GetProperty(propertyName);
            return ComponentRegistry.RenderAsync(uiHint, true, container, pi, ComponentRegistry.FieldNameFor(propertyName), propertyValue, htmlAttributes);
        }
        /// <summary>Renders a value with the given template, described by a property of another object, under a field name.</summary>
        public Task<string> ForDisplayAsAsync(object container, string propertyName, string fieldName, object model, string modelPropertyName, object propertyValue, string template, object htmlAttributes = null) {
            PropertyInfo pi = model.GetType().GetProperty(modelPropertyName);
            return ComponentRegistry.RenderAsync(template, false, container, pi, fieldName, propertyValue, htmlAttributes);
        }
    }

    /// <summary>Finds components by UIHint: the packages' own (area_TemplateName) and the core ones of the stand-in.</summary>
    public static class ComponentRegistry {

        private static readonly Dictionary<(string, YetaWFComponentBase.ComponentType), Type> Components = new Dictionary<(string, YetaWFComponentBase.ComponentType), Type>();

        public static void RegisterAssembly(Assembly asm) {
            foreach (Type t in asm.GetTypes()) {
                if (t.IsAbstract || !typeof(YetaWFComponentBase).IsAssignableFrom(t)) continue;
                YetaWFComponentBase comp = (YetaWFComponentBase)Activator.CreateInstance(t);
                string name = comp.GetPackage().AreaName + "_" + comp.GetTemplateName();
                lock (Components) { Components[(name, comp.GetComponentType())] = t; }
            }
        }

        /// <summary>Core components provided by the host (registered by the HTML components stand-in).</summary>
        public static Func<string, bool, object, PropertyInfo, string, object, object, Task<string>> CoreRenderer { get; set; }

        public static string FieldNameFor(string propertyName) {
            string prefix = YetaWFManager.HaveManager ? YetaWFManager.Manager.NestedComponentPrefix : "";
            return string.IsNullOrEmpty(prefix) ? propertyName : prefix + "." + propertyName;
        }

        public static Task<string> RenderPropertyAsync(object container, string propertyName, bool edit, object htmlAttributes = null) {
            PropertyInfo pi = container.GetType().GetProperty(propertyName);
            PropertyData pd = new PropertyData(pi);
            string uiHint = pd.UIHint ?? "String";
            return RenderAsync(uiHint, edit && !pd.ReadOnly, container, pi, FieldNameFor(propertyName), pi.GetValue(container), htmlAttributes);
        }

        public static async Task<string> RenderAsync(string uiHint, bool edit, object container, PropertyInfo pi, string fieldName, object value, object htmlAttributes) {
            YetaWFComponentBase.ComponentType type = edit ? YetaWFComponentBase.ComponentType.Edit : YetaWFComponentBase.ComponentType.Display;
            Type compType;
            lock (Components) {
                if (!Components.TryGetValue((uiHint, type), out compType))
                    Components.TryGetValue((uiHint, YetaWFComponentBase.ComponentType.Display), out compType);
            }
            if (compType == null) {
                if (CoreRenderer == null) throw new InternalError("No component found for UIHint {0}", uiHint);
                return await CoreRenderer(uiHint, edit, container, pi, fieldName, value, htmlAttributes);
            }
            YetaWFComponentBase comp = (YetaWFComponentBase)Activator.CreateInstance(compType);
            // the package's client scripts (Addons/*.js) and those of the template (Addons/_Templates/{template}/*.js), loaded by the page
            if (YetaWFManager.HaveManager) {
                YetaWFManager.Manager.ScriptManager.AddPackageScripts(comp.GetPackage().AreaName);
                YetaWFManager.Manager.ScriptManager.AddPackageScripts(comp.GetPackage().AreaName, "_Templates/" + comp.GetTemplateName());
            }
            comp.PropData = pi != null ? new PropertyData(pi) : null;
            comp.PropertyName = pi?.Name;
            comp.FieldName = fieldName;
            comp.Container = container;
            comp.HtmlAttributes = htmlAttributes;
            MethodInfo render = compType.GetMethod("RenderAsync");
            Type modelType = render.GetParameters()[0].ParameterType;
            if (value != null && !modelType.IsInstanceOfType(value)) {
                if (modelType.IsAssignableFrom(typeof(List<string>)) || modelType == typeof(List<string>))
                    value = ((System.Collections.IEnumerable)value).Cast<object>().Select(o => o?.ToString()).ToList();
                else if (typeof(System.Collections.IList).IsAssignableFrom(modelType) && value is System.Collections.IEnumerable en) {
                    System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(modelType);
                    foreach (object o in en) list.Add(o);
                    value = list;
                }
            }
            if (value == null && modelType.IsValueType) value = Activator.CreateInstance(modelType);
            return await (Task<string>)render.Invoke(comp, new[] { value });
        }
    }
}

namespace YetaWF.Core.Models {

    /// <summary>A string with a tooltip (UIHint StringTT).</summary>
    public class StringTT {
        public string Text { get; set; }
        public string Tooltip { get; set; }
    }

    public class DataSourceResult {
        public List<object> Data { get; set; }
        public int Total { get; set; }
    }

    public class GridDefinition {
        public enum SizeStyleEnum { SizeGiven = 0, SizeToFit = 1, VerticalFixed = 2 }

        public delegate Task<DataSourceResult> DirectDataAsyncDelegate(int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters);
        public delegate DataSourceResult SortFilterStaticDataDelegate(List<object> data, int skip, int take, List<DataProviderSortInfo> sorts, List<DataProviderFilterInfo> filters);

        private static int _id;
        public string Id { get; set; } = "grid" + Interlocked.Increment(ref _id);
        public SizeStyleEnum SizeStyle { get; set; }
        public Type RecordType { get; set; }
        public bool ShowHeader { get; set; } = true;
        public bool ShowPager { get; set; } = true;
        public int InitialPageSize { get; set; } = 10;
        public List<int> PageSizes { get; set; } = new List<int> { 10, 20, 50 };
        public string AjaxUrl { get; set; }
        public Guid ModuleGuid { get; set; }
        public Guid SettingsModuleGuid { get; set; }
        public DirectDataAsyncDelegate DirectDataAsync { get; set; }
        public SortFilterStaticDataDelegate SortFilterStaticData { get; set; }
        public string DeletedMessage { get; set; }
        public string DeleteConfirmationMessage { get; set; }
        public string DeletedColumnDisplay { get; set; }
        public bool HighlightOnClick { get; set; } = true;
        public bool UseSkinFormatting { get; set; } = true;
    }

    public class GridModel {
        /// <summary>The template (UIHint) that renders grids.</summary>
        public const string Grid = "Grid";
        public GridDefinition GridDef { get; set; }
    }

    /// <summary>One record rendered as a grid row (e.g. a newly added entry).</summary>
    public class GridRecordData {
        public GridDefinition GridDef { get; set; }
        public object Data { get; set; }
        public string FieldPrefix { get; set; }
    }

    /// <summary>What a grid posts to its AjaxUrl to get rows.</summary>
    public class GridPartialViewData {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string Data { get; set; }
        public string FieldPrefix { get; set; }
        public List<DataProviderSortInfo> Sorts { get; set; }
        public List<DataProviderFilterInfo> Filters { get; set; }
    }
}
