// Stand-in for the host's HTML components (YetaWF.Modules.ComponentsHTML.Components): the component and view base
// classes, drop-down lists, and the core UIHints rendered as plain HTML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;

namespace YetaWF.Modules.ComponentsHTML.Components {

    public abstract class YetaWFComponent : YetaWFComponentBase {

        public enum FieldType { Normal = 0, Validated = 1, Anonymous = 2, Display = 3 }

        /// <summary>Adds the field's name, id and css class to a tag.</summary>
        public void FieldSetup(YTagBuilder tag, FieldType fieldType) {
            if (fieldType != FieldType.Anonymous && fieldType != FieldType.Display && FieldName != null)
                tag.MergeAttribute("name", FieldName);
            tag.MergeAttribute("id", DivId);
            tag.AddCssClass("yt_" + GetTemplateName().ToLower());
        }
    }

    public abstract class YetaWFView {
        public abstract Package GetPackage();
        public abstract string GetViewName();
        public static string HE(string s) { return YetaWFComponentBase.HE(s); }
        public static string HAE(string s) { return YetaWFComponentBase.HAE(s); }
        protected YetaWFManager Manager { get { return YetaWFManager.Manager; } }
    }

    public static class DropDownListEditComponentBase<TYPE> {
        public static Task<string> RenderDropDownListAsync(YetaWFComponentBase component, TYPE model, List<SelectionItem<TYPE>> list, string cssClass) {
            StringBuilder sb = new StringBuilder();
            sb.Append($"<select name='{YetaWFComponentBase.HAE(component.FieldName)}' id='{component.DivId}' class='{YetaWFComponentBase.HAE(cssClass)}'>");
            foreach (SelectionItem<TYPE> item in list) {
                bool selected = Equals(item.Value, model) || (item.Value?.ToString() == model?.ToString());
                sb.Append($"<option value='{YetaWFComponentBase.HAE(item.Value?.ToString())}'{(selected ? " selected" : "")}{(item.Tooltip != null ? $" title='{YetaWFComponentBase.HAE(item.Tooltip)}'" : "")}>{YetaWFComponentBase.HE(item.Text)}</option>");
            }
            sb.Append("</select>");
            return Task.FromResult(sb.ToString());
        }
    }

    /// <summary>The core UIHints of the host as plain HTML.</summary>
    public static class CoreComponents {

        private static string HE(string s) { return YetaWFComponentBase.HE(s); }

        private static string Attrs(object htmlAttributes) {
            if (htmlAttributes == null) return "";
            return string.Concat(from p in htmlAttributes.GetType().GetProperties() where !p.Name.StartsWith("__")
                                 select $" {p.Name}='{HE(p.GetValue(htmlAttributes)?.ToString())}'");
        }
        private static T Meta<T>(PropertyInfo pi, string name, T dflt) { return pi == null ? dflt : new PropertyData(pi).GetAdditionalAttributeValue(name, dflt); }
        private static int MaxLength(PropertyInfo pi) { return pi?.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength ?? 0; }

        public static async Task<string> RenderAsync(string uiHint, bool edit, object container, PropertyInfo pi, string fieldName, object value, object htmlAttributes) {
            string name = HE(fieldName);
            string attrs = Attrs(htmlAttributes);
            string idAttr = attrs.Contains(" id=") ? "" : $" id='{name.Replace('.', '_').Replace('[', '_').Replace(']', '_')}'";
            switch (uiHint) {
                case "Text": case "Text10": case "Text20": case "Text40": case "Text80": case "Url": case "Email": case "Password20": {
                    string s = value?.ToString() ?? "";
                    if (!edit) {
                        if (uiHint == "Url" && s != "") return $"<a href='{HE(s)}'>{HE(s)}</a>";
                        if (uiHint == "Password20") return "";
                        return $"<span class='yt_text'{attrs}>{HE(s)}</span>";
                    }
                    string type = uiHint == "Password20" ? "password" : uiHint == "Email" ? "email" : "text";
                    int max = MaxLength(pi);
                    return $"<input type='{type}' name='{name}'{idAttr} value='{HE(s)}'{(max > 0 ? $" maxlength='{max}'" : "")}{attrs} />";
                }
                case "IntValue": case "IntValue2": case "IntValue4": case "IntValue6":
                    if (!edit) return $"<span class='yt_intvalue'>{HE(value?.ToString())}</span>";
                    return $"<input type='number' name='{name}'{idAttr} value='{HE(value?.ToString())}'{attrs} />";
                case "Boolean":
                    if (!edit) return $"<input type='checkbox' disabled{((value as bool?) == true ? " checked" : "")} />";
                    return $"<input type='checkbox' name='{name}'{idAttr} value='true'{((value as bool?) == true ? " checked" : "")}{attrs} /><input type='hidden' name='{name}' value='false' />";
                case "Enum":
                    return RenderEnum(edit, pi?.PropertyType ?? value?.GetType(), name, idAttr, value);
                case "String":
                    return $"<span class='yt_string'{attrs}>{HE(value?.ToString())}</span>";
                case "StringTT": {
                    StringTT tt = value as StringTT;
                    return $"<span class='yt_stringtt' title='{HE(tt?.Tooltip)}'>{HE(tt?.Text)}</span>";
                }
                case "Hidden":
                    return $"<input type='hidden' name='{name}'{idAttr} value='{HE(value?.ToString())}'{attrs} />";
                case "TextArea": case "TextAreaSourceOnly": {
                    string s = value?.ToString() ?? "";
                    if (!edit) {
                        if (uiHint == "TextArea" && !Meta(pi, "Encode", true)) return $"<div class='yt_textarea'>{s}</div>";
                        return $"<pre class='yt_textareasourceonly'{idAttr}>{HE(s)}</pre>";
                    }
                    return $"<textarea name='{name}'{idAttr} rows='{Meta(pi, "EmHeight", 10)}' cols='80'>{HE(s)}</textarea>";
                }
                case "DateTime": {
                    DateTime? dt = value as DateTime?;
                    // The value is shown as stored, in one fixed invariant pattern, while YetaWF
                    // converts it to the user's time zone and formats it by the user's date and
                    // time settings.
                    if (!edit) return $"<span class='yt_datetime'>{(dt == null ? "" : HE(dt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))}</span>";
                    return $"<input type='datetime-local' name='{name}'{idAttr} value='{(dt == null ? "" : dt.Value.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture))}' />";
                }
                case "TimeSpanDHM": {
                    TimeSpan? ts = value as TimeSpan?;
                    string s = ts == null ? "" : ts.Value.ToString("c", CultureInfo.InvariantCulture);
                    if (!edit) return $"<span class='yt_timespan'>{HE(s)}</span>";
                    return $"<input type='text' name='{name}'{idAttr} value='{HE(s)}' placeholder='d.hh:mm:ss' />";
                }
                case "TimeOfDay": {
                    string s = value?.ToString() ?? "";
                    if (!edit) return $"<span class='yt_timeofday'>{HE(s)}</span>";
                    return $"<input type='time' name='{name}'{idAttr} value='{HE(s)}' />";
                }
                case "DayOfWeek": {
                    List<SelectionItem<string>> items = new List<SelectionItem<string>> { new SelectionItem<string> { Text = "(none)", Value = "" } };
                    items.AddRange(Enum.GetValues<DayOfWeek>().Select(d => new SelectionItem<string> { Text = d.ToString(), Value = d.ToString() }));
                    return Select(edit, name, idAttr, items, value?.ToString() ?? "");
                }
                case "DayOfMonth": {
                    List<SelectionItem<string>> items = new List<SelectionItem<string>> { new SelectionItem<string> { Text = "(none)", Value = "" } };
                    items.AddRange(Enumerable.Range(1, 31).Select(d => new SelectionItem<string> { Text = d.ToString(), Value = d.ToString() }));
                    return Select(edit, name, idAttr, items, value?.ToString() ?? "");
                }
                case "FileFolderSize": {
                    long size = Convert.ToInt64(value ?? 0L);
                    string s = size < 1024 ? $"{size} bytes" : size < 1024 * 1024 ? $"{size / 1024.0:0.0} KB" : $"{size / (1024.0 * 1024):0.0} MB";
                    return $"<span class='yt_filefoldersize'>{HE(s)}</span>";
                }
                case "Image": {
                    string s = value?.ToString() ?? "";
                    string imageType = Meta(pi, "ImageType", "");
                    string img = s == "" ? "" : $"<img src='{HE(ImageHTML.FormatUrl(imageType, null, s))}' alt='' style='max-width:{Meta(pi, "Width", 200)}px;max-height:{Meta(pi, "Height", 100)}px' />";
                    if (!edit) return img;
                    return $"<div class='yt_image'>{img}<input type='hidden' name='{name}' value='{HE(s)}' /><input type='file' name='{name}__upload' accept='image/*' />"
                        + $"<label><input type='checkbox' name='{name}__clear' value='true' /> Clear</label></div>";
                }
                case "FormButton": {
                    FormButton b = value as FormButton;
                    if (b == null) return "";
                    return $"<input type='submit' name='__apply' value='{HE(b.Text ?? "Apply")}' title='{HE(b.Title)}' class='{HE(b.CssClass)}' />";
                }
                case "FileUpload1": {
                    FileUpload1 u = value as FileUpload1;
                    if (u == null) return "";
                    // the page's script (yetawf.js) sends the file to SaveURL and runs the script of the answer (without it, the form posts there)
                    return $"<div class='yt_fileupload1' data-saveurl='{HE(u.SaveURL)}' data-removeurl='{HE(u.RemoveURL)}'{(u.SerializeForm ? " data-serializeform='true'" : "")}><input type='file' name='__filename' />"
                        + $"<input type='submit' formaction='{HE(u.SaveURL)}' formenctype='multipart/form-data' value='{HE(u.SelectButtonText ?? "Upload")}' /> <span>{HE(u.DropFilesText)}</span></div>";
                }
                case "ModuleAction":
                    return RenderAction(value as ModuleAction, Meta(pi, "RenderAs", ModuleAction.RenderModeEnum.Normal));
                case "ActionIcons": {
                    MenuList menu = value as MenuList;
                    if (menu == null) return "";
                    return "<span class='yt_actionicons'>" + string.Join(" ", menu.Select(a => RenderAction(a, ModuleAction.RenderModeEnum.LinkAndIcon))) + "</span>";
                }
                case "GridValue":
                    return "";
                case "GridDeleteEntry":
                    return "<button type='button' class='yt_griddeleteentry' title='Remove'>&times;</button>";
                case "Grid":
                    return await RenderGridAsync(value as GridDefinition, fieldName);
                default:
                    throw new InternalError("No component found for UIHint {0}", uiHint);
            }
        }

        private static string Select(bool edit, string name, string idAttr, List<SelectionItem<string>> items, string current) {
            if (!edit) return $"<span>{HE(items.FirstOrDefault(i => i.Value == current)?.Text ?? current)}</span>";
            return $"<select name='{name}'{idAttr}>" + string.Concat(items.Select(i => $"<option value='{HE(i.Value)}'{(i.Value == current ? " selected" : "")}>{HE(i.Text)}</option>")) + "</select>";
        }
        private static string RenderEnum(bool edit, Type type, string name, string idAttr, object value) {
            Type enumType = Nullable.GetUnderlyingType(type) ?? type;
            List<SelectionItem<string>> items = new List<SelectionItem<string>>();
            if (enumType != type) items.Add(new SelectionItem<string> { Text = "(none)", Value = "" });
            foreach (FieldInfo fi in enumType.GetFields(BindingFlags.Public | BindingFlags.Static)) {
                EnumDescriptionAttribute desc = fi.GetCustomAttribute<EnumDescriptionAttribute>();
                items.Add(new SelectionItem<string> { Text = desc?.Caption ?? fi.Name, Value = fi.Name, Tooltip = desc?.Description });
            }
            return Select(edit, name, idAttr, items, value?.ToString() ?? "");
        }

        /// <summary>An action: a link, or a small POST form (Post/Forms styles) asking for confirmation.</summary>
        public static string RenderAction(ModuleAction action, ModuleAction.RenderModeEnum mode) {
            if (action == null) return "";
            string url = action.GetCompleteUrl();
            string text = mode == ModuleAction.RenderModeEnum.IconsOnly ? "" : HE(action.LinkText);
            string icon = string.IsNullOrEmpty(action.Image) || mode == ModuleAction.RenderModeEnum.LinksOnly ? "" :
                action.Image.StartsWith("#") ? $"<span class='yicon {HE(action.Image.Substring(1).ToLower())}' aria-hidden='true'></span>" : $"<img src='{HE(action.Image)}' alt='' />";
            if (mode == ModuleAction.RenderModeEnum.IconsOnly && icon == "") text = HE(action.LinkText);
            string confirm = string.IsNullOrEmpty(action.ConfirmationText) ? "" : $" onclick=\"return confirm('{HE(Utility.JserEncode(action.ConfirmationText))}');\"";
            if ((action.Style & (ModuleAction.ActionStyleEnum.Post | ModuleAction.ActionStyleEnum.Forms | ModuleAction.ActionStyleEnum.Login)) != 0) {
                if (YetaWFManager.HaveManager && YetaWFManager.Manager.InForm)
                    return $"<button type='submit' formmethod='post' formaction='{HE(url)}' formnovalidate title='{HE(action.Tooltip)}'{confirm}>{icon}{text}</button>";
                string path = url, query = "";
                int q = url.IndexOf('?');
                if (q >= 0) { path = url.Substring(0, q); query = url.Substring(q + 1); }
                StringBuilder sb = new StringBuilder($"<form class='yaction-form' method='post' action='{HE(path)}'>");
                foreach (string arg in query.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                    string[] kv = arg.Split('=', 2);
                    sb.Append($"<input type='hidden' name='{HE(Uri.UnescapeDataString(kv[0]))}' value='{HE(Uri.UnescapeDataString(kv.Length > 1 ? kv[1].Replace('+', ' ') : ""))}' />");
                }
                sb.Append($"<button type='submit' title='{HE(action.Tooltip)}'{confirm}>{icon}{text}</button></form>");
                return sb.ToString();
            }
            return $"<a class='yaction-link' href='{HE(url)}' title='{HE(action.Tooltip)}'{confirm}>{icon}{text}</a>";
        }

        /// <summary>A grid: a table of the rows its DirectDataAsync returns (first page).</summary>
        public static async Task<string> RenderGridAsync(GridDefinition gridDef, string fieldName) {
            if (gridDef == null) return "";
            // Sort and filter arguments are always null here, while the YetaWF grid passes the
            // current sort and filter settings to its data source.
            DataSourceResult data = gridDef.DirectDataAsync != null
                ? await gridDef.DirectDataAsync(0, gridDef.ShowPager ? gridDef.InitialPageSize : 0, null, null)
                : new DataSourceResult { Data = new List<object>(), Total = 0 };
            StringBuilder sb = new StringBuilder();
            sb.Append($"<div class='yt_grid' id='{HE(gridDef.Id)}' data-ajaxurl='{HE(gridDef.AjaxUrl)}' data-fieldprefix='{HE(fieldName)}'><table class='yt_grid_table'>");
            List<PropertyInfo> cols = Columns(gridDef.RecordType);
            if (gridDef.ShowHeader) {
                sb.Append("<thead><tr>");
                foreach (PropertyInfo pi in cols) {
                    PropertyData pd = new PropertyData(pi);
                    sb.Append($"<th title='{HE(pd.Description)}'>{HE(pd.Caption)}</th>");
                }
                sb.Append("</tr></thead>");
            }
            sb.Append("<tbody>");
            sb.Append(await RenderRowsAsync(gridDef, data.Data, fieldName));
            sb.Append("</tbody></table>");
            // Only a count of the shown items is printed and no further page can be reached, while
            // the YetaWF grid loads other pages through its AjaxUrl.
            if (gridDef.ShowPager && gridDef.InitialPageSize > 0 && data.Total > data.Data.Count)
                sb.Append($"<div class='yt_grid_pager'>{data.Data.Count} of {data.Total} items</div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        private static List<PropertyInfo> Columns(Type recordType) {
            return recordType.GetProperties().Where(pi => pi.GetCustomAttribute<UIHintAttribute>() != null).ToList();
        }

        /// <summary>Table rows for records; an edit grid posts its rows as {field}[key].Property, a list of values as {field}.</summary>
        public static async Task<string> RenderRowsAsync(GridDefinition gridDef, IEnumerable<object> records, string fieldName, string rowKey = null) {
            List<PropertyInfo> cols = Columns(gridDef.RecordType);
            PropertyInfo valueCol = cols.FirstOrDefault(c => c.GetCustomAttribute<UIHintAttribute>().Value == "GridValue");
            bool postsRows = cols.Any(c => c.GetCustomAttribute<UIHintAttribute>().Value == "Hidden");
            StringBuilder sb = new StringBuilder();
            int index = 0;
            foreach (object rec in records) {
                string key = rowKey ?? (index++).ToString();
                string prefix = $"{fieldName}[{key}]";
                sb.Append("<tr>");
                StringBuilder hidden = new StringBuilder();
                if (postsRows && !string.IsNullOrEmpty(fieldName)) hidden.Append($"<input type='hidden' name='{HE(fieldName)}.index' value='{HE(key)}' />");
                foreach (PropertyInfo pi in cols) {
                    PropertyData pd = new PropertyData(pi);
                    object value = pi.GetValue(rec);
                    string uiHint = pd.UIHint;
                    if (uiHint == "Hidden") {
                        if (!string.IsNullOrEmpty(fieldName)) hidden.Append($"<input type='hidden' name='{HE(prefix + "." + pi.Name)}' value='{HE(value?.ToString())}' />");
                        continue;
                    }
                    string cell;
                    if (uiHint == "Boolean" && !pd.ReadOnly && valueCol != null)
                        cell = $"<input type='checkbox' name='{HE(fieldName)}' value='{HE(valueCol.GetValue(rec)?.ToString())}'{((value as bool?) == true ? " checked" : "")} />";
                    else
                        cell = await ComponentRegistry.RenderAsync(uiHint, false, rec, pi, prefix + "." + pi.Name, value, null);
                    sb.Append($"<td class='t_{pi.Name.ToLower()}'>{cell}</td>");
                }
                if (hidden.Length > 0) sb.Append($"<td class='t_hidden' style='display:none'>{hidden}</td>");
                sb.Append("</tr>");
            }
            return sb.ToString();
        }
    }
}
