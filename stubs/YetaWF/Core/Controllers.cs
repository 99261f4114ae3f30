// Stand-in for the host's controllers (YetaWF.Core.Controllers): module controllers, their results, access checks,
// and the plain HTML page each module is shown in.
using System;
using System.Collections.Generic;
using ValidationContext = System.ComponentModel.DataAnnotations.ValidationContext;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using Validator = System.ComponentModel.DataAnnotations.Validator;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using YetaWF.Core.Components;
using YetaWF.Core.Identity;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;
using YetaWF.Core.Support;
using YetaWF.Modules.ComponentsHTML.Components;
using YetaWF.Core.PackageAPI;
using YetaWF.Core.Views.Shared;
using YetaWF.Core.Controllers;

namespace YetaWF.Core.Controllers {

    [AttributeUsage(AttributeTargets.Method)]
    public class AllowGetAttribute : HttpGetAttribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowPostAttribute : HttpPostAttribute { }
    /// <summary>The stand-in's plain forms carry no anti-forgery token; the attribute marks the actions that would check one.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ConditionalAntiForgeryTokenAttribute : Attribute { }
    /// <summary>The stand-in has no demo mode, so marked actions always run.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcludeDemoModeAttribute : Attribute { }
    /// <summary>The action needs the module's named extra permission.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PermissionAttribute : Attribute {
        public string Level { get; }
        public PermissionAttribute(string level) { Level = level; }
    }
    /// <summary>The action needs the named resource (held by the Administrator role).</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class ResourceAuthorizeAttribute : Attribute {
        public string Name { get; }
        public ResourceAuthorizeAttribute(string name) { Name = name; }
    }

    public enum OnCloseEnum { Nothing = 0, Return = 1, ReloadPage = 2, GotoNewPage = 3 }
    public enum OnPopupCloseEnum { Nothing = 0, ReloadNothing = 1, ReloadParentPage = 2, ReloadModule = 3, GotoNewPage = 4 }
    public enum ReloadEnum { Page = 0, Module = 1, ModuleParts = 2 }

    /// <summary>A JSON answer; its Data is serialized as is.</summary>
    public class YJsonResult : ActionResult {
        public object Data { get; set; }
        public override Task ExecuteResultAsync(ActionContext context) {
            context.HttpContext.Response.ContentType = "application/json";
            return context.HttpContext.Response.WriteAsync(Support.Utility.JsonSerialize(Data));
        }
    }

    public class YetaWFController : Controller {

        protected YetaWFManager Manager { get { return YetaWFManager.Manager; } }

        /// <summary>The form's Apply button was used.</summary>
        protected bool IsApply { get { return Request.HasFormContentType && Request.Form.ContainsKey("__apply"); } }

        protected string GetActionUrl(string actionName, object args = null) { return Support.Utility.UrlFor(GetType(), actionName, args); }

        public virtual ModuleDefinition CurrentModule { get { return null; } }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next) {
            MethodInfo method = (context.ActionDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor)?.MethodInfo;
            ModuleDefinition module = CurrentModule;
            bool allowed = module == null || module.IsAuthorizedToView();
            PermissionAttribute perm = method?.GetCustomAttribute<PermissionAttribute>();
            if (perm != null) allowed = allowed && module != null && module.IsAuthorized(perm.Level);
            ResourceAuthorizeAttribute res = method?.GetCustomAttribute<ResourceAuthorizeAttribute>() ?? GetType().GetCustomAttribute<ResourceAuthorizeAttribute>();
            // The resource name in res.Name is ignored here, so every named resource is granted to
            // the Administrator role alone; YetaWF instead looks up the roles and users allowed
            // for that resource.
            if (res != null) allowed = allowed && Resource.HasRole(User, Resource.AdministratorLevel);
            if (!allowed) {
                if (User?.Identity?.IsAuthenticated != true)
                    context.Result = new RedirectResult(Manager.CurrentSite.LoginUrl + "?returnUrl=" + Uri.EscapeDataString(HttpContext.Items[PageRenderer.PageUrlKey] as string ?? Request.Path + Request.QueryString));
                else
                    context.Result = new ContentResult { StatusCode = 403, ContentType = "text/html", Content = PageRenderer.ErrorPage("Access denied - You don't have permission to use this function") };
                return;
            }
            foreach (object arg in context.ActionArguments.Values.ToList())
                if (arg != null && !arg.GetType().IsPrimitive && arg is not string && arg.GetType().Namespace != "Microsoft.AspNetCore.Http")
                    await PrepareModelAsync(arg, context.ModelState);
            ActionExecutedContext executed = await next();
            if (executed.Exception != null && !executed.ExceptionHandled) {
                Exception exc = executed.Exception is TargetInvocationException tie ? tie.InnerException : executed.Exception;
                executed.ExceptionHandled = true;
                bool page = HttpMethods.IsGet(Request.Method) || (Request.HasFormContentType && Request.Form.ContainsKey("__returnUrl"));
                executed.Result = page
                    ? new ContentResult { StatusCode = HttpMethods.IsGet(Request.Method) ? 200 : 400, ContentType = "text/html", Content = await PageRenderer.PageAsync(module, $"<div class='yt_error alert alert-danger'>{WebUtility.HtmlEncode(exc.Message)}</div>") }
                    : new ContentResult { StatusCode = 400, ContentType = "text/plain", Content = exc.Message };
            }
            // a module that answers a page with nothing leaves the page without its part
            if (executed.Result is EmptyResult && HttpMethods.IsGet(Request.Method) && HttpContext.Items[PageRenderer.ModuleKey] != null)
                executed.Result = new ContentResult { ContentType = "text/html; charset=utf-8", Content = await PageRenderer.PageAsync(null, "") };
        }

        /// <summary>Trims [Trim] strings, stores uploaded images and drops the validation of properties that aren't processed.</summary>
        private async Task PrepareModelAsync(object model, ModelStateDictionary modelState) {
            bool trimAll = model.GetType().GetCustomAttribute<TrimAttribute>() != null;
            foreach (PropertyInfo pi in model.GetType().GetProperties()) {
                if (!pi.CanWrite || pi.GetSetMethod() == null || pi.GetIndexParameters().Length > 0) continue;
                PropertyData pd = new PropertyData(pi);
                if (pi.PropertyType == typeof(string) && (trimAll || pi.GetCustomAttribute<TrimAttribute>() != null))
                    pi.SetValue(model, ((string)pi.GetValue(model))?.Trim());
                if (pd.UIHint == "Image" && Request.HasFormContentType) {
                    IFormFile file = Request.Form.Files[pi.Name + "__upload"];
                    if (Request.Form[pi.Name + "__clear"] == "true")
                        pi.SetValue(model, null);
                    else if (file != null && file.Length > 0)
                        pi.SetValue(model, await new Upload.FileUpload().StoreFileAsync(file, null, "Image", true));
                }
            }
            foreach (PropertyInfo pi in model.GetType().GetProperties()) {
                if (new PropertyData(pi).IsProcessed(model)) continue;
                foreach (string key in modelState.Keys.Where(k => k == pi.Name || k.StartsWith(pi.Name + ".") || k.StartsWith(pi.Name + "[")).ToList())
                    modelState.Remove(key);
            }
            // validation again, after trimming
            foreach (string key in modelState.Keys.Where(k => modelState[k].ValidationState == ModelValidationState.Invalid && !k.Contains('.') && !k.Contains('[')).ToList()) {
                PropertyInfo pi = model.GetType().GetProperty(key);
                if (pi == null || pi.PropertyType != typeof(string)) continue;
                ValidationContext vctx = new ValidationContext(model) { MemberName = key };
                List<ValidationResult> results = new List<ValidationResult>();
                if (Validator.TryValidateProperty(pi.GetValue(model), vctx, results)) modelState[key].Errors.Clear();
                if (modelState[key].Errors.Count == 0) modelState.MarkFieldValid(key);
            }
        }

        /// <summary>The rows a grid asks for.</summary>
        protected async Task<ActionResult> GridPartialViewAsync(GridDefinition gridDef, GridPartialViewData gridPVData) {
            DataSourceResult data;
            if (gridDef.DirectDataAsync != null)
                data = await gridDef.DirectDataAsync(gridPVData.Skip, gridPVData.Take, gridPVData.Sorts, gridPVData.Filters);
            else {
                List<object> list = string.IsNullOrWhiteSpace(gridPVData.Data) ? new List<object>()
                    : ((System.Collections.IEnumerable)Support.Utility.JsonDeserialize(gridPVData.Data, typeof(List<>).MakeGenericType(gridDef.RecordType))).Cast<object>().ToList();
                data = gridDef.SortFilterStaticData(list, gridPVData.Skip, gridPVData.Take, gridPVData.Sorts, gridPVData.Filters);
            }
            string rows = await CoreComponents.RenderRowsAsync(gridDef, data.Data, gridPVData.FieldPrefix);
            return new ContentResult { ContentType = "text/html", Content = rows };
        }
        protected Task<ActionResult> GridPartialViewAsync<TYPE>(GridDefinition gridDef, GridPartialViewData gridPVData) {
            return GridPartialViewAsync(gridDef, gridPVData);
        }
        /// <summary>One record as a grid row (a new row of an edit grid).</summary>
        protected async Task<ActionResult> GridRecordViewAsync(GridRecordData gridRecData) {
            string rows = await CoreComponents.RenderRowsAsync(gridRecData.GridDef, new[] { gridRecData.Data }, gridRecData.FieldPrefix, Guid.NewGuid().ToString("N"));
            return new ContentResult { ContentType = "text/html", Content = rows };
        }

        protected ActionResult RedirectToUrl(string url) { return new RedirectResult(url); }

        /// <summary>After a posted action: back to the page it came from, showing the text.</summary>
        protected ActionResult Reload(object model = null, string PopupText = null, string PopupTitle = null, ReloadEnum Reload = ReloadEnum.Page) {
            return MessageAndReturn(PopupText);
        }
        protected ActionResult Reload_Page(string popupText = null, string popupTitle = null) { return MessageAndReturn(popupText); }

        private ActionResult MessageAndReturn(string text) {
            string back = Request.Headers.Referer.ToString();
            if (string.IsNullOrEmpty(back)) back = "/";
            if (string.IsNullOrEmpty(text)) return new RedirectResult(back);
            return new ContentResult { ContentType = "text/html", Content = PageRenderer.MessagePage(text, back) };
        }
    }

    public class ControllerImpl<TMODULE> : YetaWFController where TMODULE : ModuleDefinition, new() {

        private TMODULE _module;
        /// <summary>The module the request runs for (from its page, else a new instance with the site's settings).</summary>
        protected TMODULE Module { get { return _module ??= (HttpContext?.Items[PageRenderer.ModuleKey] as TMODULE) ?? ModuleFactory.Create<TMODULE>(); } }
        public override ModuleDefinition CurrentModule { get { return Module; } }

        protected new ActionResult View(object model) {
            string viewName = string.IsNullOrEmpty(Module.DefaultViewName)
                ? (string)ControllerContext.RouteData.Values["action"] : Module.DefaultViewName;
            return new ModuleViewResult(Module, viewName, model, ModelState, (string)ControllerContext.RouteData.Values["action"]);
        }
        protected new ActionResult PartialView(object model) { return View(model); }

        /// <summary>The form was processed: the message, then back (or on to NextPage).</summary>
        protected ActionResult FormProcessed(object model, string popupText = null, string popupTitle = null, OnCloseEnum OnClose = OnCloseEnum.Return,
                OnPopupCloseEnum OnPopupClose = OnPopupCloseEnum.ReloadParentPage, bool ForceRedirect = false, string NextPage = null, ReloadEnum Reload = ReloadEnum.Page) {
            // The popupTitle is used only as the message page heading, and OnClose, OnPopupClose
            // and Reload are ignored in this stub. In YetaWF they decide what the browser does
            // once the form has been processed.
            string back = NextPage;
            if (string.IsNullOrEmpty(back) && Request.HasFormContentType) back = Request.Form["__returnUrl"];
            if (string.IsNullOrEmpty(back)) back = "/";
            if (ForceRedirect && !string.IsNullOrEmpty(NextPage)) return new RedirectResult(NextPage);
            return new ContentResult { ContentType = "text/html", Content = PageRenderer.MessagePage(popupText, back, popupTitle) };
        }
    }

}

namespace YetaWF.Core.PackageAPI {
    /// <summary>Creates module instances and applies the site's settings for their type.</summary>
    public static class ModuleFactory {
        public static Microsoft.Extensions.Configuration.IConfiguration Settings { get; set; }
        public static TMODULE Create<TMODULE>() where TMODULE : ModuleDefinition, new() { return (TMODULE)Create(typeof(TMODULE)); }
        public static ModuleDefinition Create(Type type) {
            ModuleDefinition module = (ModuleDefinition)Activator.CreateInstance(type);
            Microsoft.Extensions.Configuration.IConfigurationSection section = Settings?.GetSection("ModuleSettings:" + type.Name);
            if (section != null && section.GetChildren().Any())
                Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(section, module);
            return module;
        }
    }

}

namespace YetaWF.Core.Views.Shared {
    /// <summary>Renders a module's view (a view class of that name, else its model's properties) inside the page.</summary>
    public class ModuleViewResult : ActionResult {
        public ModuleDefinition Module { get; }
        public string ViewName { get; }
        public object Model { get; }
        public ModelStateDictionary ModelState { get; }
        public string ActionName { get; }
        public ModuleViewResult(ModuleDefinition module, string viewName, object model, ModelStateDictionary modelState, string actionName) {
            Module = module; ViewName = viewName; Model = model; ModelState = modelState; ActionName = actionName;
        }
        public override async Task ExecuteResultAsync(ActionContext context) {
            string html = await PageRenderer.RenderViewAsync(Module, ViewName, Model, ModelState, context.HttpContext, ActionName);
            context.HttpContext.Response.ContentType = "text/html; charset=utf-8";
            await context.HttpContext.Response.WriteAsync(await PageRenderer.PageAsync(Module, html));
        }
    }

    /// <summary>The plain HTML page around a module, and the property list and form views.</summary>
    public static class PageRenderer {

        public const string ModuleKey = "YetaWF_Module";
        public const string PageUrlKey = "YetaWF_PageUrl";
        private static readonly string[] FormViews = { "Add", "Edit", "EditApply" };

        /// <summary>Links to every module page, shown on each page (set by the site).</summary>
        public static Func<Task<string>> NavigationAsync { get; set; }
        /// <summary>The skin's logo URL, shown on each page when set (set by the site).</summary>
        public static Func<Task<string>> LogoUrlAsync { get; set; }

        private static string HE(string s) { return YetaWFComponentBase.HE(s); }

        public static async Task<string> PageAsync(ModuleDefinition module, string moduleHtml) {
            StringBuilder sb = new StringBuilder();
            string title = module?.Title ?? "Site";
            string logo = LogoUrlAsync != null ? await LogoUrlAsync() : null;
            sb.Append($"<!DOCTYPE html>\n<html><head><meta charset='utf-8' /><title>{HE(title)}</title><link rel='stylesheet' href='/site.css' /></head><body>\n");
            sb.Append("<header class='t_header'>");
            if (!string.IsNullOrEmpty(logo)) sb.Append($"<img class='t_logo' src='{HE(logo)}' alt='Logo' />");
            if (YetaWFManager.HaveManager && YetaWFManager.Manager.HaveUser)
                sb.Append($"<span class='t_user'>{HE(YetaWFManager.Manager.UserName)}</span>");
            sb.Append("</header>\n");
            if (NavigationAsync != null) sb.Append(await NavigationAsync());
            string css = Pages.CssManager.CombineCss("yModule", module?.CssClass);
            sb.Append($"<div class='{HE(css)}'>\n");
            if (module != null && module.ShowTitle) sb.Append($"<h1 class='t_title'>{HE(module.Title)}</h1>\n");
            sb.Append(moduleHtml);
            if (module != null) {
                MenuList menu = await module.GetModuleMenuListAsync(ModuleAction.RenderModeEnum.LinkAndIcon, ModuleAction.ActionLocationEnum.ModuleLinks);
                if (menu.Count > 0)
                    sb.Append("<div class='t_modulelinks'>" + string.Join(" ", menu.Select(a => CoreComponents.RenderAction(a, ModuleAction.RenderModeEnum.LinkAndIcon))) + "</div>");
            }
            sb.Append("</div>\n");
            if (YetaWFManager.HaveManager) {
                YetaWFManager.Manager.ScriptManager.AddFile("/yetawf.js"); // the page functions ($YetaWF) the module's answers call
                sb.Append(YetaWFManager.Manager.ScriptManager.Render());
            }
            sb.Append("\n</body></html>");
            return sb.ToString();
        }

        public static string MessagePage(string text, string back, string title = null) {
            return $"<!DOCTYPE html>\n<html><head><meta charset='utf-8' /><title>{HE(title ?? "Done")}</title></head><body><div class='yModule'>"
                + (string.IsNullOrEmpty(title) ? "" : $"<h1>{HE(title)}</h1>")
                + $"<div class='t_message alert alert-success'>{HE(text)}</div><p><a class='t_continue' href='{HE(back)}'>Continue</a></p></div></body></html>";
        }
        public static string ErrorPage(string text) {
            return $"<!DOCTYPE html>\n<html><head><meta charset='utf-8' /><title>Error</title></head><body><div class='yt_error alert alert-danger'>{HE(text)}</div></body></html>";
        }

        public static async Task<string> RenderViewAsync(ModuleDefinition module, string viewName, object model, ModelStateDictionary modelState, HttpContext context, string actionName) {
            // the package's client script of the module (Addons/_Modules/{module name without "Module"}/*.js), loaded by the page
            string moduleName = module.GetType().Name.EndsWith("Module") ? module.GetType().Name[..^"Module".Length] : module.GetType().Name;
            if (YetaWFManager.HaveManager)
                YetaWFManager.Manager.ScriptManager.AddPackageScripts(Packages.Package.GetPackageFromType(module.GetType()).AreaName, "_Modules/" + moduleName);
            // a view class of this name
            Type viewType = module.GetType().Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(YetaWFView).IsAssignableFrom(t)
                && ((YetaWFView)Activator.CreateInstance(t)).GetViewName() == viewName);
            if (viewType != null) {
                object view = Activator.CreateInstance(viewType);
                return await (Task<string>)viewType.GetMethod("RenderViewAsync").Invoke(view, new[] { module, model });
            }
            bool form = FormViews.Contains(viewName);
            StringBuilder sb = new StringBuilder();
            string controller = (string)context.GetRouteValue("controller");
            string area = (string)context.GetRouteValue("area") ?? Packages.Package.GetPackageFromType(module.GetType()).AreaName;
            string returnUrl = context.Request.HasFormContentType && context.Request.Form.ContainsKey("__returnUrl") ? context.Request.Form["__returnUrl"].ToString() : context.Items[PageUrlKey] as string ?? context.Request.Path + context.Request.QueryString;
            if (form) {
                sb.Append($"<form class='yt_form' method='post' enctype='multipart/form-data' action='/{HE(area)}/{HE(controller)}/{HE(actionName.EndsWith("_Partial") ? actionName : actionName + "_Partial")}'>\n");
                sb.Append($"<input type='hidden' name='__returnUrl' value='{HE(returnUrl)}' />\n");
            }
            List<string> errors = modelState == null ? new List<string>() :
                modelState.Where(kv => kv.Value.Errors.Count > 0 && (kv.Key == "" || model?.GetType().GetProperty(kv.Key.Split('.', '[')[0]) == null)).SelectMany(kv => kv.Value.Errors.Select(e => e.ErrorMessage)).ToList();
            if (errors.Count > 0) sb.Append("<div class='yt_error alert alert-danger'>" + string.Join("<br />", errors.Select(HE)) + "</div>");
            YetaWFManager.Manager.InForm = form;
            try {
                if (model != null) sb.Append(await PropertyListAsync(model, form, modelState));
            } finally { YetaWFManager.Manager.InForm = false; }
            if (form && module.ShowFormButtons) {
                PropertyInfo submitShown = model?.GetType().GetProperty("__submitShown");
                string submit = model?.GetType().GetProperty("__submit")?.GetValue(model) as string ?? (viewName == "Add" ? "Add" : "Save");
                string submitTT = model?.GetType().GetProperty("__submitTT")?.GetValue(model) as string;
                sb.Append("<div class='t_formbuttons'>");
                if (submitShown == null || (bool)submitShown.GetValue(model))
                    sb.Append($"<input type='submit' name='__submit' value='{HE(submit)}' title='{HE(submitTT)}' />");
                if (viewName == "EditApply") sb.Append("<input type='submit' name='__apply' value='Apply' />");
                sb.Append($"<a class='t_cancel' href='/'>Cancel</a></div>");
            }
            if (form) sb.Append("</form>\n");
            return sb.ToString();
        }

        /// <summary>A row's ProcessIf conditions for the page script: [field, value] pairs that must match, [field] for a field that must be supplied.</summary>
        private static string ProcessIfData(PropertyInfo pi) {
            List<string[]> conditions = new List<string[]>();
            foreach (ProcessIfAttribute p in pi.GetCustomAttributes<ProcessIfAttribute>())
                for (int i = 0; i + 1 < p.Pairs.Length; i += 2)
                    conditions.Add(new[] { ComponentRegistry.FieldNameFor((string)p.Pairs[i]), p.Pairs[i + 1]?.ToString() });
            foreach (ProcessIfSuppliedAttribute p in pi.GetCustomAttributes<ProcessIfSuppliedAttribute>())
                conditions.Add(new[] { ComponentRegistry.FieldNameFor(p.Name) });
            return conditions.Count == 0 ? "" : $" data-processif='{HE(JsonSerializer.Serialize(conditions))}'";
        }

        /// <summary>The model's properties by UIHint, with caption, category, texts, help link and validation messages.</summary>
        public static async Task<string> PropertyListAsync(object model, bool edit, ModelStateDictionary modelState) {
            StringBuilder sb = new StringBuilder();
            List<PropertyInfo> props = model.GetType().GetProperties().Where(p => p.GetCustomAttribute<UIHintAttribute>() != null && p.GetIndexParameters().Length == 0).ToList();
            StringBuilder hidden = new StringBuilder();
            foreach (IGrouping<string, PropertyInfo> group in props.GroupBy(p => new PropertyData(p).Category ?? "")) {
                StringBuilder part = new StringBuilder();
                foreach (PropertyInfo pi in group) {
                    PropertyData pd = new PropertyData(pi);
                    // in a form, a field that ProcessIf turns off is written hidden, so its value posts back; the page script shows it when its conditions hold
                    bool processed = pd.IsProcessed(model);
                    if ((!edit && !processed) || pd.IsSuppressed(model)) continue;
                    string html = await ComponentRegistry.RenderPropertyAsync(model, pi.Name, edit);
                    if (pd.UIHint == "Hidden") { hidden.Append(html); continue; }
                    part.Append($"<div class='t_row t_{pi.Name.ToLower()}'{ProcessIfData(pi)}{(processed ? "" : " style='display:none'")}>");
                    if (!string.IsNullOrEmpty(pd.TextAbove)) part.Append($"<div class='t_textabove'>{HE(pd.TextAbove)}</div>");
                    part.Append($"<label class='t_caption' title='{HE(pd.Description)}'>{HE(pd.Caption ?? pi.Name)}</label>");
                    if (!string.IsNullOrEmpty(pd.HelpLink)) part.Append($" <a class='t_helplink' href='{HE(pd.HelpLink)}' target='_blank'>?</a>");
                    part.Append($"<div class='t_value'>{html}</div>");
                    if (modelState != null && modelState.TryGetValue(pi.Name, out ModelStateEntry entry) && entry.Errors.Count > 0)
                        part.Append($"<div class='field-validation-error'>{string.Join("<br />", entry.Errors.Select(e => HE(string.IsNullOrEmpty(e.ErrorMessage) ? e.Exception?.Message : e.ErrorMessage)))}</div>");
                    if (!string.IsNullOrEmpty(pd.TextBelow)) part.Append($"<div class='t_textbelow'>{HE(pd.TextBelow)}</div>");
                    part.Append("</div>\n");
                }
                if (part.Length == 0) continue;
                if (group.Key != "") sb.Append($"<fieldset class='t_category'><legend>{HE(group.Key)}</legend>\n{part}</fieldset>\n");
                else sb.Append(part);
            }
            sb.Append(hidden);
            return sb.ToString();
        }
    }
}
