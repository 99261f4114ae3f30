// Stand-in for the host web site: loads the module package into the host framework stand-in and serves it
// (module pages at /!Mod/{guid}, a home page linking them, images, package files, and the account/licence
// service stand-in at /CommAPI, which refuses every call).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using YetaWF.Core;
using YetaWF.Core.Components;
using YetaWF.Core.Controllers;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Image;
using YetaWF.Core.Modules;
using YetaWF.Core.PackageAPI;
using YetaWF.Core.Scheduler;
using YetaWF.Core.Support;
using YetaWF.Core.Views.Shared;
using YetaWF.Modules.ComponentsHTML.Components;
using YetaWF.Modules.Identity.DataProvider;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
Assembly package = typeof(Alnonix.Modules.DBBackupRestore.Controllers.AreaRegistration).Assembly;

builder.Services.AddControllers(options => {
    options.ModelMetadataDetailsProviders.Add(new Site.CaptionMetadataProvider());
    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    options.SuppressAsyncSuffixInActionNames = false; // actions are reached by their full method names
}).AddApplicationPart(package).AddApplicationPart(typeof(YetaWFController).Assembly);
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options => {
    options.LoginPath = YetaWFManager.Site.LoginUrl;
});
builder.Services.AddIdentityCore<UserDefinition>().AddUserStore<UserStore>();

WebApplication app = builder.Build();

// Context: folders, settings
string root = app.Environment.ContentRootPath;
YetaWFManager.RootFolderWebProject = root;
YetaWFManager.DataFolder = Path.GetFullPath(Path.Combine(root, app.Configuration["DataFolder"] ?? "Data"));
Directory.CreateDirectory(YetaWFManager.DataFolder);
YetaWFManager.Site.LoginUrl = new YetaWF.Modules.Identity.Modules.LoginModule().ModulePermanentUrl;
WebConfigHelper.Configuration = app.Configuration;
ModuleFactory.Settings = app.Configuration;

// Start: the package's area registration, data providers, start-up code, scheduler items and components
Activator.CreateInstance(typeof(Alnonix.Modules.DBBackupRestore.Controllers.AreaRegistration));
Type[] types = package.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();
foreach (Type t in types.Where(t => typeof(IExternalDataProvider).IsAssignableFrom(t)))
    ((IExternalDataProvider)Activator.CreateInstance(t)).Register();
YetaWFManager.MakeInstance();
foreach (Type t in types.Where(t => typeof(IInitializeApplicationStartup).IsAssignableFrom(t)))
    await ((IInitializeApplicationStartup)Activator.CreateInstance(t)).InitializeApplicationStartupAsync();
foreach (Type t in types.Where(t => typeof(IScheduling).IsAssignableFrom(t)))
    SchedulerSupport.Register((IScheduling)Activator.CreateInstance(t));
ComponentRegistry.RegisterAssembly(package);
ComponentRegistry.CoreRenderer = CoreComponents.RenderAsync;
CancellationTokenSource schedulerStop = new CancellationTokenSource();
app.Lifetime.ApplicationStopping.Register(schedulerStop.Cancel);
_ = Task.Run(() => SchedulerSupport.RunLoopAsync(schedulerStop.Token));

// Pages: every module of the package (and the login form) at its permanent URL
Type[] moduleTypes = types.Where(t => typeof(ModuleDefinition).IsAssignableFrom(t) && t.GetCustomAttribute<ModuleGuidAttribute>() != null)
    .Append(typeof(YetaWF.Modules.Identity.Modules.LoginModule)).ToArray();
PageRenderer.NavigationAsync = () => {
    StringBuilder sb = new StringBuilder("<nav class='t_nav'><a href='/'>Home</a>");
    foreach (Type t in moduleTypes) {
        ModuleDefinition m = (ModuleDefinition)Activator.CreateInstance(t);
        if (m.IsAuthorizedToView())
            sb.Append($"<a href='{m.ModulePermanentUrl}'>{System.Net.WebUtility.HtmlEncode(m.Name)}</a>");
    }
    return Task.FromResult(sb.Append("</nav>").ToString());
};
PageRenderer.LogoUrlAsync = async () => {
    using (Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider skinDP = new Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider())
        return (await skinDP.GetItemAsync()).Logo;
};

app.UseStaticFiles();
string addons = Path.Combine(AppContext.BaseDirectory, "Addons");
if (Directory.Exists(addons))
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(addons), RequestPath = $"/Addons/{Alnonix.Modules.DBBackupRestore.Controllers.AreaRegistration.CurrentPackage.AreaName}" });
app.UseSession();
app.UseAuthentication();
app.Use(async (context, next) => {
    YetaWFManager.MakeInstance(context);
    string path = context.Request.Path.Value ?? "";
    if (path.StartsWith("/!Mod/", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(path.Substring(6), out Guid guid)) {
        Type type = moduleTypes.FirstOrDefault(t => ModuleDefinition.GetPermanentGuid(t) == guid);
        if (type == null) { context.Response.StatusCode = 404; return; }
        context.Items[PageRenderer.ModuleKey] = ModuleFactory.Create(type);
        context.Items[PageRenderer.PageUrlKey] = path + context.Request.QueryString;
        string name = type.Name.Substring(0, type.Name.Length - "Module".Length);
        context.Request.Path = $"/{YetaWF.Core.Packages.Package.GetPackageFromType(type).AreaName}/{type.Name}/{name}";
    }
    await next();
});
app.UseRouting();

app.MapGet("/", async context => {
    context.Response.ContentType = "text/html; charset=utf-8";
    await context.Response.WriteAsync(await PageRenderer.PageAsync(null, "<p>Select a page above.</p>"));
});
app.MapGet(ImageHTML.ImageUrl, async (HttpContext context, string type, string name, string location) => {
    string file = await ImageSupport.GetImageFileAsync(type, location, name);
    if (file == null) return Results.NotFound();
    byte[] bytes = await File.ReadAllBytesAsync(file);
    string contentType = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 'P' ? "image/png" : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg"
        : bytes.Length > 3 && bytes[0] == 'G' && bytes[1] == 'I' ? "image/gif" : "application/octet-stream";
    return Results.Bytes(bytes, contentType);
});
// The account/licence service stand-in refuses every call.
app.Map("/CommAPI/{**rest}", () => Results.StatusCode(StatusCodes.Status403Forbidden));
app.MapControllerRoute("package", "{package}/{controller}/{action}");

app.Run();

namespace Site {
    /// <summary>Gives model properties their Caption as display name, so validation messages name the field as the page does.</summary>
    public class CaptionMetadataProvider : IDisplayMetadataProvider {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context) {
            YetaWF.Core.Models.Attributes.CaptionAttribute caption = context.Attributes.OfType<YetaWF.Core.Models.Attributes.CaptionAttribute>().FirstOrDefault();
            if (caption != null && !string.IsNullOrWhiteSpace(caption.Value))
                context.DisplayMetadata.DisplayName = () => caption.Value;
        }
    }
}

public partial class Program { }
