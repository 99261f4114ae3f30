/*
 * Handles the server side of the phone number list components. It answers grid sort and filter
 * requests for the display and edit grids, adds a phone number to the edit grid, and resends an
 * opt-in text message. Adding a number sends it to CommDataProvider for validation, rejects
 * numbers already present in the posted grid data, and returns a rendered grid row built with the
 * caller's field prefix. Account limits reported by the provider come back as client alert
 * scripts, while invalid or duplicate numbers raise Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Alnonix.Modules.DBBackupRestore.Components;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using YetaWF.Core.Controllers;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;

namespace Alnonix.Modules.DBBackupRestore.Controllers {

    public class ListOfPhoneNumbersController : YetaWFController {

        // DISPLAY

        #region Display grid
        [AllowPost]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> ListOfPhoneNumbersDisplay_SortFilter(GridPartialViewData gridPVData) {
            // Uses the display component's own grid definition, so the returned rows have its
            // columns; header, pager and skin are turned off for this partial response.
            return await GridPartialViewAsync<ListOfPhoneNumbersDisplayComponent.Entry>(ListOfPhoneNumbersDisplayComponent.GetGridModel(header: false, pager: false, useSkin: false), gridPVData);
        }
        #endregion

        // EDIT

        #region Edit grid
        [AllowPost]
        [ConditionalAntiForgeryToken]
        public async Task<ActionResult> ListOfPhoneNumbersEdit_SortFilter(GridPartialViewData gridPVData) {
            return await GridPartialViewAsync<ListOfPhoneNumbersEditComponent.Entry>(ListOfPhoneNumbersEditComponent.GetGridModel(header: false), gridPVData);
        }
        #endregion

        // ADD phone number

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> AddPhoneNumber(string data, string fieldPrefix, string newPhoneNumber) {
            // data is the JSON of the rows currently in the client's edit grid; here it serves
            // only the duplicate check.
            List<ListOfPhoneNumbersEditComponent.Entry> list = Utility.JsonDeserialize<List<ListOfPhoneNumbersEditComponent.Entry>>(data);

            // validate the phone number (also returns the displayable phone number)
            CommDataProvider commData = new CommDataProvider();
            CommDataProvider.OptInValidateSMSResponse resp = await commData.ValidateSMSAsync(newPhoneNumber);
            // SMS availability is checked before validity, so an account without SMS gets the
            // alert even for an invalid number. Each text goes through JserEncode so it can sit
            // inside the single-quoted script string.
            if (!resp.AccountInfo.SMS.Enabled) {
                return new YJsonResult {
                    Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("noSMS", "This account does not offer SMS for notifications - Visit backup-portal.example to upgrade your account")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');",
                };
            }
            if (!resp.ValidNumber) throw new Error(this.__ResStr("invPhone", "Phone number {0} is not a valid phone number", newPhoneNumber));
            // The E.164 form is what is stored and compared, and the display form is used only in
            // messages. Two spellings of the same number therefore compare equal in the duplicate
            // check.
            string phoneNumber = resp.E164Number;
            string displayNumber = resp.DisplayNumber;

            // validate phone number
            if (list.Where(l => l.PhoneNumber == phoneNumber).FirstOrDefault() != null) {
                throw new Error(this.__ResStr("dupPhone", "Phone number {0} has already been added", displayNumber));
            }

            // create the entry
            ListOfPhoneNumbersEditComponent.Entry newEntry = new ListOfPhoneNumbersEditComponent.Entry(phoneNumber, resp.SMSUnits, displayNumber);

            await ListOfPhoneNumbersEditComponent.UpdateEntryAsync(newEntry);

            // get a grid row using the base html prefix and record
            GridRecordData recData = await ListOfPhoneNumbersEditComponent.GridRecordAsync(fieldPrefix, newEntry);
            return await GridRecordViewAsync(recData);
        }

        // OPT-IN Confirm

        [AllowPost]
        [ConditionalAntiForgeryToken]
        [ExcludeDemoMode]
        public async Task<ActionResult> ResendOptinMessageAsync(string phoneNumber) {
            // Throws unless a user is logged on; this action has no resource attribute of its own.
            Manager.NeedUser(); // only logged on users can send opt-in messages

            CommDataProvider commData = new CommDataProvider();
            // The account checks below read the account info returned by this call.
            CommDataProvider.OptInSendSMSResponse resp = await commData.SendOptInSMSAsync(phoneNumber);

            if (!resp.AccountInfo.SMS.Enabled) {
                return new YJsonResult {
                    Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("noSMSSent", "This account does not offer SMS for notifications - Visit backup-portal.example to upgrade your account")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');",
                };
            }
            // Units matter only when the account uses them; with UsingUnits false, a zero or
            // negative balance does not block the message.
            if (resp.AccountInfo.SMS.UsingUnits && resp.AccountInfo.SMS.UnitsRemaining <= 0) {
                return new YJsonResult {
                    Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("notSent", "This account has no SMS Units - While opt-in messages don't use any SMS Units, only accounts with active SMS Units are eligible to send opt-in messages")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');",
                };
            }
            // A MaxDaily of 0 means no daily limit. With MaxDaily 20, Today 20 blocks the message,
            // while Today 19 lets it through.
            if (resp.AccountInfo.SMS.MaxDaily != 0) {
                if (resp.AccountInfo.SMS.Today >= resp.AccountInfo.SMS.MaxDaily) {
                    return new YJsonResult {
                        Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("maxSent", "This account has reached its daily limit of messages")) + "', '" + Utility.JserEncode(this.__ResStr("notSentTitle", "Error")) + "');",
                    };
                }
            }

            // The confirmation names the first phone number in the response, in display form.
            string number = resp.Data.PhoneNumbers.First().DisplayNumber; 
            return new YJsonResult {
                Data = "JS:$YetaWF.alert('" + Utility.JserEncode(this.__ResStr("sent",
                    "A text message has been sent to {0} - Please confirm your phone number " +
                    "by replying START to the text message or " +
                    "visit https://backup-portal.example/ConfirmPhone with the code received in the text message",
                    number)) + "', '" + Utility.JserEncode(this.__ResStr("okMsgSentTitle", "Confirmation Required")) + "');",
            };
        }
    }
}
