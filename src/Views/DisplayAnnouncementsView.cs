/*
 * Renders a list of announcements as alert boxes, one div per item. Each div carries the URL of
 * the module controller's Dismiss action for this module and that announcement's type. Dismissable
 * items get a close button and the dismissible class. Warnings are styled as danger and all other
 * items as success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using YetaWF.Core.Components;
using YetaWF.Core.Localize;
using YetaWF.Core.Pages;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Views {

    public class DisplayAnnouncementsView : YetaWF.Modules.ComponentsHTML.Components.YetaWFView, IYetaWFView<YetaWF.Core.Modules.ModuleDefinition, List<DisplayAnnouncementsView.Announcement>> {

        internal const string ViewName = "DisplayAnnouncements";

        public override YetaWF.Core.Packages.Package GetPackage() { return Alnonix.Modules.DBBackupRestore.Controllers.AreaRegistration.CurrentPackage; }
        public override string GetViewName() { return ViewName; }

        /// <summary>
        /// These numeric values reach the Dismiss URL as importance. For example, NewVersion is
        /// sent as 10.
        /// </summary>
        public enum AnnouncementTypeEnum {
            Application = 0,
            Account = 1,
            NewVersion = 10,
            Other = 20,
        }
        public class Announcement {
            public bool Dismissable { get; set; }
            public bool Warning { get; set; }
            public string HTML { get; set; }
            public AnnouncementTypeEnum AnnouncementType { get; set; }
        }

        public Task<string> RenderViewAsync(YetaWF.Core.Modules.ModuleDefinition module, List<Announcement> model) {

            HtmlBuilder hb = new HtmlBuilder();

            // Starts at 1 so the first box gets class t_ann1, the second t_ann2, and so on, which
            // lets each box be told apart.
            int count = 1;
            foreach (Announcement announcement in model) {
                // For example, a dismissable warning ends up with both alert-dismissible and
                // alert-danger, while a plain item gets only alert-success.
                string announcementCss = "";
                if (announcement.Dismissable)
                    announcementCss = CssManager.CombineCss(announcementCss, "alert-dismissible");
                if (announcement.Warning)
                    announcementCss = CssManager.CombineCss(announcementCss, "alert-danger");
                else
                    announcementCss = CssManager.CombineCss(announcementCss, "alert-success");
                // The URL is passed through HAE before it is placed in the data-url attribute.
                string url = Utility.UrlFor(typeof(Alnonix.Modules.DBBackupRestore.Controllers.DisplayAnnouncementsModuleController), nameof(Alnonix.Modules.DBBackupRestore.Controllers.DisplayAnnouncementsModuleController.Dismiss), new { id = module.ModuleGuid, importance = (int) announcement.AnnouncementType });
                hb.Append($@"
<div class='t_announcement t_ann{count} alert {announcementCss}' role='alert' data-url='{HAE(url)}'>
    {announcement.HTML}");
                if (announcement.Dismissable) {
                    hb.Append(@"
    <button aria-label='Close' class='close' type='button'><span aria-hidden='true'>&times;</span></button>");
                }
                hb.Append(@"
</div>
");
                ++count;
            }

            // An empty model yields an empty string. No async work is done here, so the result is
            // wrapped in a completed task.
            return Task.FromResult(hb.ToString());
        }
    }
}
