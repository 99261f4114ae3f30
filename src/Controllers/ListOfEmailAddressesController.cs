/*
 * Handles the server side of an email-address list editor: grid sort and filter postbacks, adding
 * one address row, and resending an opt-in message. Adding checks the new address, rejects a
 * case-insensitive duplicate found in the list JSON sent by the client, then builds an entry. The
 * component updates that entry, and it is returned as a single grid record rendered with the
 * caller's field prefix. Resending asks the comm data provider to send the opt-in email. It then
 * answers with a script that shows an alert, choosing the text from the account's email settings
 * returned with the response.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.Controllers;
using Alnonix.Modules.DBBackupRestore.Components;
using YetaWF.Core;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class ListOfEmailAddressesController : YetaWFController {

        [AllowPost]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> ListOfEmailAddressesDisplay_SortFilter(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync(ListOfEmailAddressesDisplayComponent.GetGridModel(header: false), gridPVData);
        }

        [ConditionalAntiForgeryToken]
        [AllowPost]
        public async Task<ActionResult> ListOfEmailAddressesEdit_SortFilter(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync(ListOfEmailAddressesEditComponent.GetGridModel(header: false), gridPVData);
        }

        [ConditionalAntiForgeryToken]
        [AllowPost]
        [ExcludeDemoMode]
        public async Task<ActionResult> AddEmailAddressHTML(string data, string fieldPrefix, string newEmailAddress) {
            // The attribute is applied by hand rather than through model binding, so an invalid
            // address raises an Error carrying the attribute's own message.
            EmailValidationAttribute validation = new EmailValidationAttribute();
            if (!validation.IsValid(newEmailAddress))
                throw new Error(validation.ErrorMessage!);

            // prevent duplicates
            if (Utility.JsonDeserialize<List<ListOfEmailAddressesEditComponent.Entry>>(data).Where(l => l.Email.ToLower() == newEmailAddress.ToLower()).FirstOrDefault() != null)
                throw new Error(this.__ResStr("dupEmail", "Email address {0} has already been added", newEmailAddress));

            ListOfEmailAddressesEditComponent.Entry entry = new ListOfEmailAddressesEditComponent.Entry(newEmailAddress);
            // The entry goes through the component's update step before rendering, so whatever
            // that step fills in appears in the returned row.
            await ListOfEmailAddressesEditComponent.UpdateEntryAsync(entry);

            // fieldPrefix ties the new row's input names to the editor on the page that posted the
            // request.
            GridRecordData gridRecData = await ListOfEmailAddressesEditComponent.GridRecordAsync(fieldPrefix, entry);
            return await GridRecordViewAsync(gridRecData);
        }

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> ResendOptinMessage(string emailAddress) {

            // Called before the provider is contacted, so its check on the current user happens
            // ahead of any send.
            Manager.NeedUser();

            DataProvider.CommDataProvider commDP = new DataProvider.CommDataProvider();
            // The account information read by the checks below arrives with this response, so the
            // checks run after the send request and only decide which alert the browser shows.
            DataProvider.CommDataProvider.OptInSendEmailResponse response = await commDP.SendOptInEmailAsync(emailAddress);

            // Every outcome returns a YJsonResult whose Data starts with "JS:" and holds a
            // $YetaWF.alert call. The texts go through JserEncode because they sit inside
            // single-quoted script strings.
            if (!response.AccountInfo.Email.Enabled) {
                YJsonResult jsonResult = new YJsonResult();
                jsonResult.Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("noEmailSent", "This account does not offer email notifications - Visit dbsafe.example to upgrade your account")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');";
                return jsonResult;
            }
            // Remaining units matter only for accounts that use units; zero or a negative count
            // selects this error alert.
            if (response.AccountInfo.Email.UsingUnits) {
                if (response.AccountInfo.Email.UnitsRemaining <= 0) {
                    YJsonResult jsonResult = new YJsonResult();
                    jsonResult.Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("notSent", "This account has no remaining Email Units - While opt-in messages don't use any Email Units, only accounts with active Email Units are eligible to send opt-in messages")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');";
                    return jsonResult;
                }
            }
            // A MaxDaily of 0 skips the daily check; otherwise, with MaxDaily 50 and Today 50, 50
            // >= 50 holds and the limit alert is returned.
            if (response.AccountInfo.Email.MaxDaily != 0 && response.AccountInfo.Email.Today >= response.AccountInfo.Email.MaxDaily) {
                YJsonResult jsonResult = new YJsonResult();
                jsonResult.Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("maxSent", "This account has reached its daily limit of messages")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');";
                return jsonResult;
            }
            // Reached only when no check above matched; the confirmation alert names the address
            // the message went to.
            YJsonResult jsonResult2 = new YJsonResult();
            jsonResult2.Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("okMsgSent", "An email has been sent to {0} - Please confirm your email address by clicking the link in the email", emailAddress)) + "', '" + Utility.JserEncode(this.__ResStr("okMsgSentTitle", "Confirmation Required")) + "');";
            return jsonResult2;
        }
    }
}
