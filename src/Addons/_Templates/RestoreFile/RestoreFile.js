// Client side of the RestoreFile edit component: a click on a row of the file list picks that file to restore,
// the clear icon empties the selection.
var Alnonix_DBBackupRestore = Alnonix_DBBackupRestore || {};

Alnonix_DBBackupRestore.RestoreFileEditComponent = function (id, setup) {
    var div = document.getElementById(id);
    var hidden = document.getElementById(setup.HiddenId);
    var grid = document.getElementById(setup.GridAllId);
    var name = document.getElementById(setup.NameId);

    function select(file) {
        hidden.value = file;
        if (name) name.textContent = file || setup.NoUser;
        grid.querySelectorAll("tbody tr").forEach(function (tr) {
            var value = tr.querySelector("input[name$='.RestoreFile']");
            tr.style.backgroundColor = file && value && value.value === file ? "#cde" : "";
            tr.style.cursor = "pointer";
        });
    }

    grid.addEventListener("click", function (ev) {
        if (ev.target.closest("button")) return; // the row's Remove action
        var tr = ev.target.closest("tbody tr");
        var value = tr ? tr.querySelector("input[name$='.RestoreFile']") : null;
        if (value) select(value.value);
    });
    div.querySelector(".t_clear").addEventListener("click", function () { select(""); });
    select(hidden.value);
};
