// Client script of the email address list edit component (Alnonix_DBBackupRestore.ListOfEmailAddressesEditComponent), through the package's listEdit
// (Addons/ListEdit.js).
var Alnonix_DBBackupRestore = window.Alnonix_DBBackupRestore || {};
Alnonix_DBBackupRestore.ListOfEmailAddressesEditComponent = function (divId, setup) {
    Alnonix_DBBackupRestore.listEdit(divId, setup, "NewEmail", "newEmailAddress", ["Email"]);
};
