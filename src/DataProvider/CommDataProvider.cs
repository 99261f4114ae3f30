/*
 * Wraps a remote web API that the module reaches over HTTP POST for account details, email and SMS
 * opt-in status, and sending email or text messages. Each call builds a list of form fields that
 * starts with the configured key and token. It posts the list through GetGesponseAsync to the base
 * address in URL plus an endpoint name, then deserializes the JSON reply. Every parsed reply
 * passes through CheckCommError, which throws on a nonzero error code and otherwise refreshes the
 * account cache held in the instance and in session state. The class also implements the
 * framework's email-sending interface: PrepareEmailMessageAsync, AddBcc, SendAsync and
 * GetSendingEmailAddressAsync work on one shared data object, in that order.
 */
using Alnonix.Modules.DBBackupRestore.Controllers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using YetaWF.Core.DataProvider;
using YetaWF.Core.Extensions;
using YetaWF.Core.Identity;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Log;
using YetaWF.Core.Packages;
using YetaWF.Core.SendEmail;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.DataProvider {

    /// <summary>
    /// Instances keep only the per-instance CachedAccountInfo; the HTTP client and the resolved
    /// base address are static and shared by all instances.
    /// </summary>
    public class CommDataProvider : ISendEmail {

        /// <summary>
        /// Not read anywhere in this class; WEBSITE is the constant used in every user-facing error
        /// text here.
        /// </summary>
        public const string PRODUCTNAME = "ubackup";
        public const string WEBSITE = "https://ubackup.example";

        /// <summary>
        /// One static client serves every request from every instance, so no per-call connection
        /// setup or disposal happens here.
        /// </summary>
        private static HttpClient Client = new HttpClient();

        /// <summary>
        /// Evaluated on each access, so it always returns the framework's current manager rather
        /// than one captured when the instance was created.
        /// </summary>
        private YetaWFManager Manager { get { return YetaWFManager.Manager; } }

        /// <summary>
        /// Static, so the address resolved by the first URL read is reused for the rest of the
        /// process, and later changes to the environment or settings are not picked up.
        /// </summary>
        private static string _url = null;

        /// <summary>
        /// Base address for all endpoints, resolved lazily on first use; callers append names such
        /// as "SendSMS" directly to it.
        /// </summary>
        internal string URL {
            get {
                if (_url == null) {
                    string areaName = AreaRegistration.CurrentPackage.AreaName;
                    // The environment variable takes precedence; an unset, empty or
                    // whitespace-only value falls back to the area's CommAPIUrl setting.
                    string url = Environment.GetEnvironmentVariable("Alnonix_DBBackupRestore_CommAPIUrl");
                    if (string.IsNullOrWhiteSpace(url))
                        url = WebConfigHelper.GetValue<string>(areaName, "CommAPIUrl");
                    // Only a missing setting throws here; the message names the area so the right
                    // settings section can be found.
                    if (url == null) throw new InternalError("CommAPIUrl not defined in AppSettings.json for area " + areaName);
                    // A trailing slash is added because endpoint names such as "GetAccountInfo"
                    // are appended directly to this address. The shared field is set only once
                    // the address is complete.
                    _url = url.AddSlashIfNone();
                }
                return _url;
            }
        }

// BASIC
// ACCOUNT INFORMATION
// KEYS & TOKENS
// GET/ADD OPT-INS/OPT-OUTS
// SEND EMAIL/TEXT MESSAGE

// BASIC ==============================

        public class APIResponse {
            /// <summary>
            /// Filled on replies that carry account details; SaveCache reads
            /// AccountInfo.AccountData from it after every successful call.
            /// </summary>
            public AccountInfo AccountInfo { get; set; }
            public string Status { get; set; }
            public int ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Account details returned by the API; this class only reads AccountData from it, and the
        /// rest reaches callers through the cached AccountInfoDated.
        /// </summary>
        public class AccountInfo {
            public string EmailAddress { get; set; }
            public string Description { get; set; }
            public string AccountData { get; set; } // always json encoded

            /// <summary>
            /// Nullable, so the reply may leave it unset, unlike Created.
            /// </summary>
            public DateTime? Expires { get; set; }

            public DateTime Created { get; set; }
            public DateTime? Updated { get; set; }

            /// <summary>
            /// Limits and usage for each channel are reported separately through the same Transport
            /// shape.
            /// </summary>
            public Transport SMS { get; set; }
            public Transport Email { get; set; }

            public int AuthKeyId { get; set; }
            public int ApplicationId { get; set; }
            public string CurrentVersion { get; set; }
            public string NewVersionHTML { get; set; }

            public string ApplicationAnnouncementHTML {get;set;}
            public DateTime? ApplicationAnnouncementDate { get; set; }
            public bool ApplicationAnnouncementDismiss { get; set; }
            public bool ApplicationAnnouncementWarning { get; set; }

            public string AccountAnnouncementHTML { get; set; }
            public DateTime? AccountAnnouncementDate { get; set; }
            public bool AccountAnnouncementDismiss { get; set; }
            public bool AccountAnnouncementWarning { get; set; }

            /// <summary>
            /// Per-channel quota figures exactly as the API reports them; nothing in this class
            /// reads or enforces them.
            /// </summary>
            public class Transport {
                public bool Enabled { get; set; }
                public int MaxTargets { get; set; }
                public int MaxDaily { get; set; }
                public int Today { get; set; }
                public bool UsingUnits { get; set; }
                public int UnitsRemaining { get; set; }
            }
        }

// ACCOUNT INFORMATION ===========================

        private AccountInfoDated CachedAccountInfo { get; set; }

        /// <summary>
        /// Returns account info from the session cache unless ForceCurrent is true or the cache is
        /// missing or stale, in which case it calls the API. The fresh value does not come from
        /// GetAccountInfo's return value. It comes from the CachedAccountInfo that CheckCommError
        /// sets through SaveCache during that call.
        /// </summary>
        public async Task<AccountInfoDated> GetCachedAccountInfo(bool ForceCurrent = false) {

            // GetCache overwrites the instance field, so on a miss the field becomes null and
            // SaveCache cannot skip the refresh.
            if (!ForceCurrent) {
                CachedAccountInfo = GetCache();
                if (CachedAccountInfo != null)
                    return CachedAccountInfo;
            }
            else {
                // Clearing the field makes SaveCache rebuild the entry even when the account data
                // has not changed.
                CachedAccountInfo = null;
            }

            // A null response means the request or deserialization failed and was logged by
            // GetAccountInfo; an API error code throws from CheckCommError before this returns.
            APIResponse apiResponse = await GetAccountInfo();
            if (apiResponse == null)
                throw new Error(this.__ResStr("noConn", "Unable to connect to {0}", WEBSITE));
            return CachedAccountInfo;
        }

        /// <summary>
        /// Returns null when there is no session, nothing has been stored, or the stored entry is
        /// older than ten minutes.
        /// </summary>
        private AccountInfoDated GetCache() {
            // Without a session nothing is cached across requests, so every non-forced lookup
            // calls the API.
            if (Manager.HaveCurrentSession) {
                SessionStateIO<AccountInfoDated> accountInfo = new SessionStateIO<AccountInfoDated> {
                    Key = "AccountInfo",
                };
                AccountInfoDated cached = accountInfo.Load();
                if (cached == null) return null;
                // Staleness is measured from Created in UTC. An entry made 11 minutes ago has
                // Created + 10 minutes earlier than now, so it is discarded; one made 9 minutes
                // ago is returned.
                if (cached.Created.AddMinutes(10) < DateTime.UtcNow) return null;
                return cached;
            }
            return null;
        }

        /// <summary>
        /// Called for every reply that passed CheckCommError, whatever the endpoint, so any API
        /// call can refresh the cached account info.
        /// </summary>
        private void SaveCache(APIResponse resp) {
            // Skips the rebuild when the account data string is identical, which keeps the
            // existing Created time and so does not extend the ten-minute lifetime.
            if (CachedAccountInfo != null && CachedAccountInfo.AccountInfo.AccountData == resp.AccountInfo.AccountData)
                return;
            FeaturesInfo featuresInfo;
            try {
                // AccountData is JSON text that is parsed into the feature counts.
                featuresInfo = Utility.JsonDeserialize<FeaturesInfo>(resp.AccountInfo.AccountData);
            } catch(Exception) {
                // Any parse failure yields a fixed fallback of DB = 1 and FTP = 1 rather than an
                // exception.
                featuresInfo = new FeaturesInfo { DB = 1, FTP = 1 };
            }
            // Created is stamped now, and GetCache measures the ten-minute lifetime from this
            // value.
            CachedAccountInfo = new AccountInfoDated { AccountInfo = resp.AccountInfo, Created = DateTime.UtcNow, Features = featuresInfo };
            // The instance field is always updated, but the session copy is written only when a
            // session exists.
            if (Manager.HaveCurrentSession) {
                SessionStateIO<AccountInfoDated> accountInfo = new SessionStateIO<AccountInfoDated> {
                    Key = "AccountInfo",
                    Data = CachedAccountInfo
                };
                accountInfo.Save();
            }
        }

        /// <summary>
        /// Cache entry pairing the raw account info with its parsed features and the UTC time it
        /// was stored.
        /// </summary>
        public class AccountInfoDated {
            public AccountInfo AccountInfo { get; set; }
            public FeaturesInfo Features { get; set; }
            public DateTime Created { get; set; }
        }
        /// <summary>
        /// Shape that AccountData is parsed into; SaveCache substitutes 1 for both counts when
        /// parsing fails.
        /// </summary>
        public class FeaturesInfo {
            public int DB { get; set; }
            public int FTP { get; set; }
        }

// KEYS & TOKENS =================

        public async Task<List<KeyValuePair<string,string>>> AddKeyTokenAsync() {
            // Configuration is read again on every request, so the key and token sent follow the
            // current settings.
            Config c = await ConfigDataProvider.GetConfigAsync();
            // Key and Token are always the first two fields; each caller appends its own fields
            // after them.
            List<KeyValuePair<string, string>> vals = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Key", c.AuthKey),
                new KeyValuePair<string, string>("Token", c.Token),
            };
            return vals;
        }

// BASIC ================

        /// <summary>
        /// Retrieve a response from the API.
        /// </summary>
        public async Task<string> GetGesponseAsync(string url, FormUrlEncodedContent content) {

            // Posts the form to the given address and returns the body text. A non-success HTTP
            // status throws InternalError, which each caller's catch block then handles.
            HttpResponseMessage httpResponse;

            // In synchronous mode the call blocks on Result instead of awaiting; both branches
            // apply the same status check and read the body the same way.
            if (YetaWFManager.IsSync()) {
                httpResponse = Client.PostAsync(url, content).Result;
                if (!httpResponse.IsSuccessStatusCode)
                    throw new InternalError($"Can't reach {WEBSITE} - Error {httpResponse.StatusCode}");
                return httpResponse.Content.ReadAsStringAsync().Result;
            } else {
                httpResponse = await Client.PostAsync(url, content);
                if (!httpResponse.IsSuccessStatusCode)
                    throw new InternalError($"Can't reach {WEBSITE} - Error {httpResponse.StatusCode}");
                return await httpResponse.Content.ReadAsStringAsync();
            }
        }

// ACCOUNT INFORMATION ==============

        /// <summary>
        /// Retrieve account information.
        /// </summary>
        public async Task<APIResponse> GetAccountInfo() {

            // Account info is the one request that also reports the server lists configured
            // locally.
            string url = URL + "GetAccountInfo";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();

            // Collects the names of configured database servers and FTP hosts so they can be sent
            // as one JSON field.
            Data data1 = new Data();

            using (ServerEntryDataProvider dataProvider = new ServerEntryDataProvider()) {
                DataProviderGetRecords<ServerEntry> data = await dataProvider.GetItemsAsync(0, 0, null, null);
                // Names are sorted, so the same set of servers always produces the same list
                // order.
                data1.DBs = (from s in data.Data orderby s.Name select s.Name).ToList();
            }
            using (FTPServerEntryDataProvider FTPDataProvider = new FTPServerEntryDataProvider()) {
                DataProviderGetRecords<FTPServerEntry> data = await FTPDataProvider.GetItemsAsync(0, 0, null, null);
                // FTP entries are identified by host, sorted the same way.
                data1.FTPs = (from s in data.Data orderby s.Host select s.Host).ToList();
            }

            // The whole Data object is sent as a single JSON-encoded form field named "Data".
            vals.Add(new KeyValuePair<string, string>("Data", YetaWF.Core.Support.Utility.JsonSerialize(data1)));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            APIResponse apiResponse;
            // A transport, HTTP status or parse failure is logged and turns into a null return
            // instead of an exception; GetCachedAccountInfo turns that null into an error.
            try {
                apiResponse = Utility.JsonDeserialize<APIResponse>(await GetGesponseAsync(url, content));
            } catch (Exception exc) {
                Logging.AddErrorLog("Error accessing " + url + " - " + ErrorHandling.FormatExceptionMessage(exc));
                return null;
            }
            // Runs only after a successful parse, so an API error code still throws to the caller.
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Payload serialized into the "Data" form field by GetAccountInfo.
        /// </summary>
        public class Data {
            public List<string> DBs { get; set; }
            public List<string> FTPs { get; set; }
        }

// GET/ADD OPT-INS/OPT-OUTS ==========

        public class OptInEmailsResponse : APIResponse {
            public OptInEmailsResponse() { }
            /// <summary>
            /// Per-address results; GetOptInStatusEmailsAsync and AddOptInStatusEmailsAsync both
            /// parse into this type.
            /// </summary>
            public Info Data { get; set; }
            public class Info {
                public List<Entry> EmailAddresses { get; set; }
            }
            public class Entry {
                public string EmailAddress { get; set; }
                public string Status { get; set; }
                public string OptInText { get; set; }
                public string OptInDescription { get; set; }
            }
        }

        /// <summary>
        /// Queries opt-in status for several addresses in one request. A failed request returns
        /// null unless FailOnError is true, in which case the exception propagates; an API error
        /// code always throws.
        /// </summary>
        public async Task<OptInEmailsResponse> GetOptInStatusEmailsAsync(List<string> emails, bool FailOnError = false) {

            string url = URL + "GetOptInStatusEmails";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();

            // Each address becomes its own "Email" field, so three addresses produce three fields
            // with the same name.
            foreach (string email in emails) {
                vals.Add(new KeyValuePair<string, string>("Email", email));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInEmailsResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInEmailsResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
                // Rethrowing keeps the original exception, including the InternalError raised for
                // a bad HTTP status.
                if (FailOnError) throw;
                return null; // if we couldn't verify opt in we car't enable it
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Reply shape for SendOptInEmailAsync; the entries are listed under Emails rather than
        /// EmailAddresses.
        /// </summary>
        public class OptInSendEmailResponse : APIResponse {
            public OptInSendEmailResponse() { }
            public Info Data { get; set; }
            public class Info {
                public List<Entry> Emails { get; set; }
            }
            public class Entry {
                public string EmailAddress { get; set; }
                public string Status { get; set; }
                public string OptInText { get; set; }
                public string OptInDescription { get; set; }
            }
        }

        /// <summary>
        /// Same request shape and failure handling as GetOptInStatusEmailsAsync, but posts to the
        /// endpoint that adds opt-in entries, and parses into the same reply type.
        /// </summary>
        public async Task<OptInEmailsResponse> AddOptInStatusEmailsAsync(List<string> emails, bool FailOnError = false) {

            string url = URL + "AddOptInStatusEmails";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();

            foreach (string email in emails) {
                vals.Add(new KeyValuePair<string, string>("Email", email));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInEmailsResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInEmailsResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
                if (FailOnError) throw;
                return null; // if we couldn't verify opt in we car't enable it
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Unlike the status calls, this has no FailOnError switch; every failure reaches the
        /// caller as an exception.
        /// </summary>
        public async Task<OptInSendEmailResponse> SendOptInEmailAsync(string email) {

            string url = URL + "SendOptInEmail";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("Email", email));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInSendEmailResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInSendEmailResponse>(await GetGesponseAsync(url, content));
            } catch (Exception)  {
              // Rethrows the original exception unchanged, so the behavior matches having no try
              // block.
              throw;
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

// SEND EMAIL ==============

        public class SendEmailResponse : APIResponse {
            public SendEmailResponse() { }
            public Info Data { get; set; }
            public class Info {
                public List<Entry> Emails { get; set; }
            }
            public class Entry {
                public string EmailAddress { get; set; }
                public string Status { get; set; }
                public string OptInText { get; set; }
                public string OptInDescription { get; set; }
            }
        }

        /// <summary>
        /// Sends one message to one address. HTML defaults to null and is still posted as a field;
        /// failures always propagate.
        /// </summary>
        public async Task<SendEmailResponse> SendEmailAsync(string email, string subject, string messageText, string messageHTML = null) {

            string url = URL + "SendEmail";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("Email", email));
            vals.Add(new KeyValuePair<string, string>("Subject", subject));
            vals.Add(new KeyValuePair<string, string>("Text", messageText));
            // The HTML field is added even when messageHTML is null, so the field list always has
            // the same six names.
            vals.Add(new KeyValuePair<string, string>("HTML", messageHTML));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            SendEmailResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<SendEmailResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
              throw;
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

// SEND EMAIL/SMS ==============

        public class SendEmailFileResponse : APIResponse {
            /// <summary>
            /// Besides the base fields, this reply returns the address the message was sent from;
            /// SendAsync copies it back onto SendEmailData.
            /// </summary>
            public SendEmailFileResponse() { }
            public string SendingEmailAddress { get; set; }
        }

        /// <summary>
        /// Sends a message built from a named email file plus serialized parameters. SendAsync
        /// calls it with FailOnError false, so failures come back as null.
        /// </summary>
        public async Task<SendEmailFileResponse> SendEmailFileAsync(SendEmailData sendEmailData, bool FailOnError = false) {

            string url = URL + "SendEmailFile";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("ToEmail", sendEmailData.ToEmail));
            vals.Add(new KeyValuePair<string, string>("Subject", sendEmailData.Subject));
            vals.Add(new KeyValuePair<string, string>("File", sendEmailData.EmailFile));
            vals.Add(new KeyValuePair<string, string>("FromEmail", sendEmailData.FromEmail));
            // Parameters can be any object and travel as one JSON string in the "Parms" field.
            vals.Add(new KeyValuePair<string, string>("Parms", YetaWF.Core.Support.Utility.JsonSerialize(sendEmailData.Parameters)));
            // Each BCC becomes its own repeated "BCC" field; an empty list adds none.
            foreach (var bcc in sendEmailData.BCCs) {
                vals.Add(new KeyValuePair<string, string>("BCC", bcc));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            SendEmailFileResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<SendEmailFileResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
                // With FailOnError false the exception is swallowed without logging, unlike
                // GetAccountInfo.
                if (FailOnError) throw;
                return null; // if we couldn't send the email we won't enable it
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

// SMS ======

        public class OptInSMSResponse : APIResponse {
            /// <summary>
            /// Reply for the SMS opt-in status calls; each entry carries both the stored number and
            /// its display form.
            /// </summary>
            public OptInSMSResponse() { }
            public Info Data { get; set; }
            public class Info {
                public List<Entry> PhoneNumbers { get; set; }
            }
            public class Entry {
                public string PhoneNumber { get; set; }
                public string DisplayNumber { get; set; }
                public string Status { get; set; }
                public string OptInText { get; set; }
                public string OptInDescription { get; set; }
            }
        }

        /// <summary>
        /// SMS counterpart of GetOptInStatusEmailsAsync: each number goes in a repeated
        /// "PhoneNumber" field, and failures are handled through FailOnError the same way.
        /// </summary>
        public async Task<OptInSMSResponse> GetOptInStatusSMSAsync(List<string> smses, bool FailOnError = false) {

            string url = URL + "GetOptInStatusSMS";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();

            // One field per number, in list order.
            foreach (string sms in smses) {
                vals.Add(new KeyValuePair<string, string>("PhoneNumber", sms));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInSMSResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInSMSResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
                if (FailOnError) throw;
                return null; // if we couldn't verify opt in we car't enable it
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Adds opt-in entries for the given numbers; it mirrors GetOptInStatusSMSAsync apart from
        /// the endpoint name.
        /// </summary>
        public async Task<OptInSMSResponse> AddOptInStatusSMSAsync(List<string> smses, bool FailOnError = false) {

            string url = URL + "AddOptInStatusSMS";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();

            foreach (string sms in smses) {
                vals.Add(new KeyValuePair<string, string>("PhoneNumber", sms));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInSMSResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInSMSResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
                if (FailOnError) throw;
                return null; // if we couldn't verify opt in we car't enable it
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Reply shape shared by SendOptInSMSAsync and SendSMSAsync.
        /// </summary>
        public class OptInSendSMSResponse : APIResponse {
            public OptInSendSMSResponse() { }
            public Info Data { get; set; }
            public class Info {
                public List<Entry> PhoneNumbers { get; set; }
            }
            public class Entry {
                public string PhoneNumber { get; set; }
                public string DisplayNumber { get; set; }
                public string Status { get; set; }
                public string OptInText { get; set; }
                public string OptInDescription { get; set; }
            }
        }

        /// <summary>
        /// Sends one opt-in request to a single number; there is no FailOnError switch, so errors
        /// always propagate.
        /// </summary>
        public async Task<OptInSendSMSResponse> SendOptInSMSAsync(string phoneNumber) {

            string url = URL + "SendOptInSMS";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("PhoneNumber", phoneNumber));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInSendSMSResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInSendSMSResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
              throw;
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Posts a text message to a single number; request, HTTP and API errors all reach the
        /// caller as exceptions.
        /// </summary>
        public async Task<OptInSendSMSResponse> SendSMSAsync(string phoneNumber, string text) {

            string url = URL + "SendSMS";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("PhoneNumber", phoneNumber));
            vals.Add(new KeyValuePair<string, string>("Text", text));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInSendSMSResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInSendSMSResponse>(await GetGesponseAsync(url, content));
            }
            catch (Exception) {
              throw;
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

        /// <summary>
        /// Result of checking one number: whether it is valid, its E.164 and display forms, and a
        /// unit count reported by the API.
        /// </summary>
        public class OptInValidateSMSResponse : APIResponse {
            public OptInValidateSMSResponse() { }
            public bool ValidNumber { get; set; }
            public string E164Number { get; set; }
            public string DisplayNumber { get; set; }
            public int SMSUnits { get; set; }
        }


        /// <summary>
        /// Checks a single number; like the other send calls, any failure propagates as an
        /// exception.
        /// </summary>
        public async Task<OptInValidateSMSResponse> ValidateSMSAsync(string sms) {

            string url = URL + "ValidateSMS";
            List<KeyValuePair<string, string>> vals = await AddKeyTokenAsync();
            vals.Add(new KeyValuePair<string, string>("PhoneNumber", sms));

            FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
            OptInValidateSMSResponse apiResponse;
            try {
                apiResponse = Utility.JsonDeserialize<OptInValidateSMSResponse>(await GetGesponseAsync(url, content));
            } catch (Exception) {
              throw;
            }
            CheckCommError(apiResponse);
            return apiResponse;
        }

// CHECK ERROR

        private void CheckCommError(APIResponse apiResponse) {
            // Any nonzero code throws. The format uses only arguments 2 and 1, so code 5 with
            // message "Bad key" reads "Bad key (5)".
            if (apiResponse.ErrorCode != 0) throw new Error(this.__ResStr("commErr", "{2} ({1})", WEBSITE, apiResponse.ErrorCode, apiResponse.ErrorMessage));
            // Reached only for successful replies, which makes every endpoint a possible refresh
            // point for the account cache.
            SaveCache(apiResponse);
        }

// ISendEmail ======================================

        public class SendEmailData {
            /// <summary>
            /// BCCs starts as an empty list so AddBcc can append without a null check.
            /// </summary>
            public SendEmailData() {
                BCCs = new List<string>();
            }
            public string ToEmail { get; set; }
            public string Subject { get; set; }
            public string EmailFile { get; set; }
            public string FromEmail { get; set; }
            public object Parameters { get; set; }
            public List<string> BCCs { get; set; }
            /// <summary>
            /// Empty until SendAsync succeeds; it is filled from the reply's SendingEmailAddress.
            /// </summary>
            public string SendingEmailAddress { get; set; }
        }

        /// <summary>
        /// Only packages the arguments into a SendEmailData object; nothing is sent until SendAsync
        /// receives that object.
        /// </summary>
        public Task<object> PrepareEmailMessageAsync(string toEmail, string subject, string emailFile, string fromEmail = null, object Parameters = null, NameValueCollection Headers = null) {
// Headers not supported at this time

            SendEmailData sendEmailData = new SendEmailData {
                ToEmail = toEmail,
                Subject = subject,
                EmailFile = emailFile,
                FromEmail = fromEmail,
                Parameters = Parameters,
            };
            // Returned as a plain object; AddBcc, SendAsync and GetSendingEmailAddressAsync cast
            // it back to SendEmailData.
            return Task.FromResult((object)sendEmailData);
        }

        /// <summary>
        /// Builds the file name sent in the "File" field, e.g. area "Backup" and file "Done.txt"
        /// give "Backup_Done.txt".
        /// </summary>
        public Task<string> GetEmailFileAsync(Package package, string filename) {
            return Task.FromResult(package.AreaName + "_" + filename);
        }

        /// <summary>
        /// Expects the object from PrepareEmailMessageAsync; any other type makes the cast throw.
        /// </summary>
        public void AddBcc(object data, string ccEmail) {
            SendEmailData sendEmailData = (SendEmailData)data;
            sendEmailData.BCCs.Add(ccEmail);
        }

        /// <summary>
        /// Sends through SendEmailFileAsync with FailOnError left false, so a failed request
        /// arrives here as null rather than as an exception.
        /// </summary>
        public async Task SendAsync(object data, bool fThrowError = true) {
            SendEmailData sendEmailData = (SendEmailData)data;
            SendEmailFileResponse resp = await SendEmailFileAsync(sendEmailData);
            // With fThrowError true, a null reply becomes an error; with it false, the failure is
            // silent and the sending address stays unset.
            if (fThrowError && resp == null)
                throw new Error(this.__ResStr("noConn", "Unable to connect to {0}", WEBSITE));
            // Records the sending address so that GetSendingEmailAddressAsync can return it after
            // this call.
            if (resp != null)
                sendEmailData.SendingEmailAddress = resp.SendingEmailAddress;
        }

        /// <summary>
        /// Returns null if called before a successful SendAsync on the same data object.
        /// </summary>
        public Task<string> GetSendingEmailAddressAsync(object data) {
            SendEmailData sendEmailData = (SendEmailData)data;
            return Task.FromResult(sendEmailData.SendingEmailAddress);
        }
    }
}
