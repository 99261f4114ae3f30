/*
 * Edits a stored skin settings record, whose form shows a logo image. The GET action loads the
 * record, copies it into the form model and shows it, raising an error if no record exists. The
 * POST action validates the posted model, reloads the stored record and copies the form values
 * onto it. It then copies the merged record back into the model and saves it through the provider.
 * GetData and SetData move values between model and record with ObjectSupport.CopyData, in
 * opposite directions.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using Alnonix.Modules.DBBackupRestore.Modules;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class SkinConfigModuleController : ControllerImpl<SkinConfigModule> {

        public SkinConfigModuleController() { }

        [AllowGet]
        public async Task<ActionResult> SkinConfig() {
            using (SkinConfigDataProvider skinDP = new SkinConfigDataProvider()) {
                Model model = new Model();
                SkinConfig? baseData = await skinDP.GetItemAsync();
                if (baseData == null) throw new Error(this.__ResStr("notFound", "The {0} skin settings could not be found", "ubackup"));
                model.SetData(baseData);
                await model.UpdateDataAsync();
                return View(model);
            }
        }

        [AllowPost]
        [ExcludeDemoMode]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> SkinConfig_Partial(Model model) {
            using (SkinConfigDataProvider skinDP = new SkinConfigDataProvider()) {

                await model.UpdateDataAsync();
                if (!ModelState.IsValid)
                    return PartialView(model);

                // The post starts from the stored record and copies the form onto it instead of
                // building a new record; the ! assumes a record exists, as the GET step requires.
                SkinConfig data = (await skinDP.GetItemAsync())!;
                data = model.GetData(data);
                // Copying back puts the merged values into the model that FormProcessed receives.
                model.SetData(data);
                await skinDP.UpdateConfigAsync(data);

                return FormProcessed(model, this.__ResStr("okSaved", "{0} skin settings saved", "ubackup"));
            }
        }


        [Trim]
        public class Model {

            [Caption("Logo"), Description("Defines the optional logo displayed on the page (top/left corner)")]
            [UIHint("Image")]
            [AdditionalMetadata("ImageType", "Alnonix_DBBackupRestore_SkinConfig")]
            [AdditionalMetadata("File", true)]
            [AdditionalMetadata("Width", 200)]
            [AdditionalMetadata("Height", 100)]
            [Category("Account")]
            public string? Logo { get; set; }

            /// <summary>
            /// Kept in a hidden input so its value is posted back along with the form.
            /// </summary>
            [UIHint("Hidden")]
            public Guid Logo_Guid { get; set; }

            public SkinConfig GetData(SkinConfig data) {
                ObjectSupport.CopyData(this, data);
                return data;
            }

            public void SetData(SkinConfig data) {
                ObjectSupport.CopyData(data, this);
            }

            /// <summary>
            /// Nothing to prepare yet; both actions still call it, and the post does so before
            /// checking ModelState.
            /// </summary>
            public Task UpdateDataAsync() {
                return Task.CompletedTask;
            }
        }
    }
}
