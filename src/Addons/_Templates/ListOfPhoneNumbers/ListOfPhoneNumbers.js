// Client script of the phone number list edit component (Alnonix_DBBackupRestore.ListOfPhoneNumbersEditComponent), through the package's listEdit
// (Addons/ListEdit.js).
var Alnonix_DBBackupRestore = window.Alnonix_DBBackupRestore || {};
Alnonix_DBBackupRestore.ListOfPhoneNumbersEditComponent = function (divId, setup) {
    Alnonix_DBBackupRestore.listEdit(divId, setup, "NewPhoneNumber", "newPhoneNumber", ["PhoneNumber", "DisplayNumber"]);
};
