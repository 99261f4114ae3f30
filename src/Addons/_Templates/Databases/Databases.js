// Client script of the Databases edit component, which the module names
// (Alnonix_DBBackupRestore.DatabasesEditComponent): Select All / Deselect All check or clear every Backup box.
var Alnonix_DBBackupRestore = window.Alnonix_DBBackupRestore || {};
Alnonix_DBBackupRestore.DatabasesEditComponent = function (divId) {
    var div = document.getElementById(divId);
    function setAll(checked) {
        return function (ev) {
            ev.preventDefault();
            div.querySelectorAll("input[type=checkbox]").forEach(function (c) { c.checked = checked; });
        };
    }
    div.querySelector("a[name=t_select]").addEventListener("click", setAll(true));
    div.querySelector("a[name=t_deselect]").addEventListener("click", setAll(false));
};
