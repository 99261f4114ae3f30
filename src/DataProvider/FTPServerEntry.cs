/*
 * Stores per-site FTP server entries and provides access to them: listing, add, update and remove,
 * the account's FTP server limit, and a test connection. Add and update look up an existing entry
 * with the same Host and refuse a clash with a different entry. The limit check compares the
 * current row count with the cached account features. The connection test returns null on success
 * or a localized message when the connection fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YetaWF.Core;
using YetaWF.Core.DataProvider;
using YetaWF.Core.DataProvider.Attributes;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Packages;
using YetaWF.Core.Support;
using YetaWF.Core.Models;
using Alnonix.Modules.DBBackupRestore.Controllers;
using YetaWF.Core.Serializers;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {

    /// <summary>
    /// Default entry: a placeholder host, user-name sign-on and port 21.
    /// </summary>
    public class FTPServerEntry  {
        public const int MaxHost = 100;
        public const int MaxUserName = 80;
        public const int MaxPassword = 40;

        /// <summary>
        /// The id is assigned by the store when the entry is added.
        /// </summary>
        [Data_PrimaryKey, Data_Identity]
        public int Id { get; set; }

        [StringLength(MaxHost)]
        public string Host { get; set; }

        public enum AuthEnum {
            [EnumDescription("Anonymous", "Anonymous login to FTP server (not recommended)")]
            Anonymous,
            [EnumDescription("Signon", "Log into FTP server with user name and password")]
            Signon,
        }
        /// <summary>
        /// With Anonymous, ValidateFTPServerAsync ignores UserName and Password and signs on with a
        /// fixed anonymous credential.
        /// </summary>
        public AuthEnum Authentication { get; set; }
        [StringLength(MaxUserName)]
        public string UserName { get; set; }
        [StringLength(MaxPassword)]
        public string Password { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Created is stamped on add and Updated on each update, both in UTC.
        /// </summary>
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }

        public FTPServerEntry() {
            Host = "ftp://your.ftp.server";
            Authentication = AuthEnum.Signon;
            Port = 21;
        }
    }

    public class FTPServerEntryDataProvider : DataProviderImpl, IInstallableModel {

        public FTPServerEntryDataProvider() : base(YetaWFManager.Manager.CurrentSite.Identity) {
            SetDataProvider(CreateDataProvider());
        }
        public FTPServerEntryDataProvider(int siteIdentity) : base(siteIdentity) {
            SetDataProvider(CreateDataProvider());
        }

        private IDataProvider<int, FTPServerEntry> DataProvider {
            get { return (IDataProvider<int, FTPServerEntry>)GetDataProvider(); }
        }
        private IDataProvider<int, FTPServerEntry> CreateDataProvider() {
            Package package = AreaRegistration.CurrentPackage;
            return (IDataProvider<int, FTPServerEntry>)MakeDataProvider(package, package.AreaName + "_FTPServers", -1, 0, Observable: true);
        }

        public Task<FTPServerEntry> GetItemAsync(int id) {
            return DataProvider.GetAsync(id);
        }

        /// <summary>
        /// Returns false without adding when another entry already has the same Host. Created is
        /// stamped before the check, so the passed object is changed even when the add is refused.
        /// </summary>
        public async Task<bool> AddItemAsync(FTPServerEntry data) {
            data.Created = DateTime.UtcNow;
            FTPServerEntry duplicateData = await GetItemByName(data.Host);
            if (duplicateData != null) return false;
            return await DataProvider.AddAsync(data);
        }


        /// <summary>
        /// Filters on Host with equality and returns the single matching record, or null when none
        /// matches.
        /// </summary>
        private Task<FTPServerEntry> GetItemByName(string host) {
            List<DataProviderFilterInfo> filters = null;
            filters = DataProviderFilterInfo.Join(filters, new DataProviderFilterInfo {
                Field = "Host",
                Operator = "==",
                Value = host,
            });
            return DataProvider.GetOneRecordAsync(filters);
        }

        public async Task<UpdateStatusEnum> UpdateItemAsync(FTPServerEntry data) {
            data.Updated = DateTime.UtcNow;
            FTPServerEntry duplicateData = await GetItemByName(data.Host);
            if (duplicateData != null && data.Id != duplicateData.Id) return UpdateStatusEnum.DuplicateKey;
            return await DataProvider.UpdateAsync(data.Id, data.Id, data);
        }

        public Task<bool> RemoveItemAsync(int id) {
            return DataProvider.RemoveAsync(id);
        }

        public Task<DataProviderGetRecords<FTPServerEntry>> GetItemsAsync(int skip, int take, List<DataProviderSortInfo> sort, List<DataProviderFilterInfo> filters) {
            return DataProvider.GetRecordsAsync(skip, take, sort, filters);
        }
        public Task<int> RemoveItemsAsync(List<DataProviderFilterInfo> filters) {
            return DataProvider.RemoveRecordsAsync(filters);
        }

        /// <summary>
        /// A limit of 0 means unlimited. With a limit of 2 and 2 entries stored, 2 + 1 &gt; 2, so
        /// adding a third entry throws a localized Error.
        /// </summary>
        public async Task VerifyAddFTPServerAsync() {
            CommDataProvider commData = new CommDataProvider();
            // The limits come from the cached account information of the currently signed-on
            // account.
            CommDataProvider.AccountInfoDated accountInfo = await commData.GetCachedAccountInfo();// currently signed on account
            int maxFTPs = accountInfo.Features.FTP;
            int currentFTPs = await GetCurrentFTPServersAsync();
            if (maxFTPs != 0 && currentFTPs + 1 > maxFTPs)
                throw new Error(this.__ResStr("maxFTPs", "The maximum number of FTP servers has been reached - This account supports up to {0} FTP servers", maxFTPs));
        }
        /// <summary>
        /// Requests a one-record page only to read Total, so the entries themselves are not loaded.
        /// </summary>
        public async Task<int> GetCurrentFTPServersAsync() {
            return (await GetItemsAsync(0, 1, null, null)).Total;
        }

        /// <summary>
        /// Any exception from building or connecting is turned into a message naming the host; the
        /// client is disposed when it leaves scope.
        /// </summary>
        public async Task<string> ValidateFTPServerAsync(string host, int port, FTPServerEntry.AuthEnum authentication, string userName, string password) {
            try {
                System.Net.NetworkCredential ftpApiCred;
                if (authentication == FTPServerEntry.AuthEnum.Signon)
                    ftpApiCred = new System.Net.NetworkCredential(userName, password);
                else
                    ftpApiCred = new System.Net.NetworkCredential("anonymous", "anonymous");
                using FluentFTP.FtpClient ftpApiClient = new FluentFTP.FtpClient(host, port, ftpApiCred);
                // Timeouts are in milliseconds, so an unreachable server fails after about 3
                // seconds rather than hanging the request.
                ftpApiClient.ConnectTimeout = 3000;// 3 seconds
                ftpApiClient.DataConnectionConnectTimeout = 3000;// 3 seconds
                ftpApiClient.ReadTimeout = 3000;// 3 seconds
                ftpApiClient.DataConnectionReadTimeout = 3000;// 3 seconds
                // Connects synchronously when the manager runs in sync mode, otherwise awaits the
                // async connect.
                if (YetaWFManager.IsSync())
                    ftpApiClient.Connect();
                else
                    await ftpApiClient.ConnectAsync();
            } catch (Exception e) {
                return this.__ResStr("connErrFTPErr", "Can't connect to FTP server {0} - {1}", host, ErrorHandling.FormatExceptionMessage(e));
            }
            return null;
        }

        // INSTALL/UNINSTALL
        // INSTALL/UNINSTALL
        // INSTALL/UNINSTALL

        Task<bool> IInstallableModel.IsInstalledAsync() { return IsInstalledAsync(); }
        /// <summary>
        /// These explicit interface members only forward to the base-class implementations.
        /// </summary>
        Task<bool> IInstallableModel.InstallModelAsync(List<string> errorList) { return InstallModelAsync(errorList); }
        Task<bool> IInstallableModel.UninstallModelAsync(List<string> errorList) { return UninstallModelAsync(errorList); }

        // EXPORT/IMPORT
        // EXPORT/IMPORT
        // EXPORT/IMPORT

        Task IInstallableModel.AddSiteDataAsync() { return AddSiteDataAsync(); }
        Task IInstallableModel.RemoveSiteDataAsync() { return RemoveSiteDataAsync(); }

        Task<DataProviderExportChunk> IInstallableModel.ExportChunkAsync(int chunk, SerializableList<SerializableFile> fileList) { return ExportChunkAsync(chunk, fileList); }
        Task IInstallableModel.ImportChunkAsync(int chunk, SerializableList<SerializableFile> fileList, object obj) { return ImportChunkAsync(chunk, fileList, obj); }

        // LOCALIZATION
        // LOCALIZATION
        // LOCALIZATION

        Task IInstallableModel.LocalizeModelAsync(string language, Func<string, bool> isHtml, Func<List<string>, Task<List<string>>> translateStringsAsync, Func<string, Task<string>> translateComplexStringAsync) { return LocalizeModelAsync(language, isHtml, translateStringsAsync, translateComplexStringAsync); }
    }
}
