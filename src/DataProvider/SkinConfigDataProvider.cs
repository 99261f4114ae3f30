/*
 * Stores the single skin settings record for a site and copies its logo into the ToolsSkin
 * package's own settings. Every read and write uses key 1, and GetItemAsync creates and stores a
 * default record the first time none exists. Add and update both force that key, run
 * SaveImagesAsync, persist the record, then call UpdateLogo and write an audit entry, in that
 * order.
 */
using System;
using System.Threading.Tasks;
using YetaWF.Core.Audit;
using YetaWF.Core.Support;
using YetaWF.Core.Modules;
using YetaWF.Core.DataProvider;
using YetaWF.Core.IO;
using YetaWF.Core.Packages;
using YetaWF.Core.Serializers;
using YetaWF.Core;
using Alnonix.Modules.DBBackupRestore.Controllers;
using System.Collections.Generic;
using YetaWF.Core.Components;
using YetaWF.Core.Pages;
using Alnonix.Modules.DBBackupRestore.Modules;
using Alnonix.Skins.ToolsSkin.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {

    public class SkinConfigDataProvider : DataProviderImpl, IInstallableModel {

        private const int KEY = 1; // the key used to read the skin configuration settings

        /// <summary>
        /// This constructor needs a current manager and site, because it reads the site identity
        /// from them.
        /// </summary>
        public SkinConfigDataProvider() : base(YetaWFManager.Manager.CurrentSite.Identity) {
            SetDataProvider(CreateDataProvider());
        }
        public SkinConfigDataProvider(int siteIdentity) : base(siteIdentity) {
            SetDataProvider(CreateDataProvider());
        }

        private IDataProvider<int, SkinConfig> DataProvider { get { return GetDataProvider(); } }

        private IDataProvider<int, SkinConfig> CreateDataProvider() {
            Package package = AreaRegistration.CurrentPackage;
            return MakeDataProvider<int, SkinConfig>(package, package.AreaName + "_SkinConfig", -1, 0, checkPackage: true);
        }

        public static async Task<SkinConfig> GetConfigAsync() {
            using (SkinConfigDataProvider configDP = new SkinConfigDataProvider()) {
                return await configDP.GetItemAsync();
            }
        }
        public async Task<SkinConfig> GetItemAsync() {
            SkinConfig config = await DataProvider.GetAsync(KEY);
            // A missing record is replaced by a new default record that is stored, so this never
            // returns null.
            if (config == null) {
                // initialize and return a record
                config = new SkinConfig();
                await AddConfigAsync(config);
            }
            return config;
        }
        private async Task AddConfigAsync(SkinConfig data) {
            data.Id = KEY;
            // The guid passed here is SkinConfigModule's permanent guid, the same one the Logo
            // getter puts at the start of image names.
            await SaveImagesAsync(ModuleDefinition.GetPermanentGuid(typeof(SkinConfigModule)), data);
            if (!await DataProvider.AddAsync(data))
                throw new InternalError("Unexpected error adding settings");
            // UpdateLogo runs only after the record is stored, so a failed add leaves the
            // ToolsSkin settings unchanged.
            await UpdateLogo(data);
            await Auditing.AddAuditAsync("SkinConfigDataProvider.AddConfigAsync", "Config", Guid.Empty, "Add Alnonix_DBBackupRestore SkinConfig", 0, false, true, null, data);
        }
        public async Task UpdateConfigAsync(SkinConfig data) {
            // The original record is read only when auditing is on. If no record exists yet, this
            // read itself adds a default record before the update.
            SkinConfig origData = Auditing.Active ? await GetItemAsync() : null;
            data.Id = KEY;
            await SaveImagesAsync(ModuleDefinition.GetPermanentGuid(typeof(SkinConfigModule)), data);
            // The old and new keys are both 1, so the record is replaced in place. Any status
            // other than OK throws.
            UpdateStatusEnum status = await DataProvider.UpdateAsync(data.Id, data.Id, data);
            if (status != UpdateStatusEnum.OK)
                throw new InternalError("Unexpected error saving skin configuration {0}", status);
            await UpdateLogo(data);
            await Auditing.AddAuditAsync("SkinConfigDataProvider.UpdateConfigAsync", "Config", Guid.Empty, "Update Alnonix_DBBackupRestore SkinConfig", 0, false, true, origData, data);
        }
        private async Task UpdateLogo(SkinConfig data) {
            // update ToolsSkin
            using (Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider skinConfigDP = new Alnonix.Skins.ToolsSkin.DataProvider.SkinConfigDataProvider()) {
                Alnonix.Skins.ToolsSkin.DataProvider.SkinConfig skinData = await skinConfigDP.GetItemAsync();
                // ToolsSkin receives the logo as a URL formatted for SkinConfig.ImageType, the
                // image type whose handler SkinConfig registers at startup. A blank logo sets it
                // to null.
                skinData.Logo = !string.IsNullOrWhiteSpace(data.Logo)
                    ? ImageHTML.FormatUrl(SkinConfig.ImageType, null, data.Logo, 0, 0, null, false, PageDefinition.PageSecurityType.Any, false)
                    : null;
                await skinConfigDP.UpdateConfigAsync(skinData);
            }
        }

        /// <summary>
        /// These explicit members forward to the inherited members of the same names.
        /// </summary>
        Task<bool> IInstallableModel.IsInstalledAsync() { return IsInstalledAsync(); }
        Task<bool> IInstallableModel.InstallModelAsync(List<string> errorList) { return InstallModelAsync(errorList); }
        Task<bool> IInstallableModel.UninstallModelAsync(List<string> errorList) { return UninstallModelAsync(errorList); }
        Task IInstallableModel.AddSiteDataAsync() { return AddSiteDataAsync(); }
        Task IInstallableModel.RemoveSiteDataAsync() { return RemoveSiteDataAsync(); }

        Task<DataProviderExportChunk> IInstallableModel.ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return base.ExportChunkAsync(chunk, fileList); }
        Task IInstallableModel.ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { return base.ImportChunkAsync(chunk, fileList, obj); }
        Task IInstallableModel.LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) {
            return base.LocalizeModelAsync(language, isHtml, translateStringsAsync, translateComplexStringAsync);
        }
    }
}
