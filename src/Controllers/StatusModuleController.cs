/*
 * Shows a read-only status page with the installed package version and the account key from the
 * stored configuration. It also shows operating system, framework and architecture details
 * reported by the .NET runtime. The single GET action fills the display model and returns its
 * view, writing nothing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using YetaWF.Core.Controllers;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class StatusModuleController : ControllerImpl<StatusModule> {

        public StatusModuleController() { }

        [AllowGet]
        public async Task<ActionResult> Status() {

            CommDataProvider commDP = new CommDataProvider();
            DataProvider.Config config = await ConfigDataProvider.GetConfigAsync();

            // The RuntimeInformation values describe the machine and process serving the request,
            // and the architecture enums are turned into text such as "X64" or "Arm64".
            DisplayModel model = new DisplayModel {
                CurrentVersion = AreaRegistration.CurrentPackage.Version,
                License = config.AuthKey,
                OSArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                FrameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                OSDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            };

            string url = Utility.UrlToPhysical("/_hc.html");

            return View(model);
        }

        public class DisplayModel {

            [Caption("Version"), Description("The application version installed")]
            [UIHint("String"), ReadOnly]
            public string CurrentVersion { get; set; } = null!;

            /// <summary>
            /// Shows config.AuthKey unchanged under the caption Account Key.
            /// </summary>
            [Caption("Account Key"), Description("The Account Key used by this application")]
            [UIHint("String"), ReadOnly]
            public string License { get; set; } = null!;

            [Caption("Operating System"), Description("")]
            [UIHint("String"), ReadOnly]
            public string OSDescription { get; set; } = null!;

            [Caption("Framework"), Description("")]
            [UIHint("String"), ReadOnly]
            public string FrameworkDescription { get; set; } = null!;

            [Caption("Operating System Architecture"), Description("")]
            [UIHint("String"), ReadOnly]
            public string OSArchitecture { get; set; } = null!;

            [Caption("Processor Architecture"), Description("")]
            [UIHint("String"), ReadOnly]
            public string ProcessArchitecture { get; set; } = null!;

        }
    }
}
