// Client script shared by the package's list edit components (email addresses, phone numbers).
// Add posts the new value with the listed rows (data), the grid's field prefix and the value to AddUrl, then appends
// the row it answers (an error answer is shown as an alert); a row's Delete button removes the row.
var Alnonix_DBBackupRestore = window.Alnonix_DBBackupRestore || {};
Alnonix_DBBackupRestore.listEdit = function (divId, setup, newField, postName, props) {
    var div = document.getElementById(divId), grid = document.getElementById(setup.GridId);
    var prefix = grid.getAttribute("data-fieldprefix");
    var input = div.querySelector("input[name='" + prefix + "." + newField + "']"), button = div.querySelector("input[name=btnAdd]");
    input.addEventListener("input", function () { button.disabled = !input.value.trim(); });
    div.addEventListener("click", function (ev) {
        if (ev.target.classList.contains("yt_griddeleteentry")) ev.target.closest("tr").remove();
    });
    button.addEventListener("click", function () {
        var rows = [];
        grid.querySelectorAll("input[name='" + prefix + ".index']").forEach(function (ix) {
            var row = {};
            props.forEach(function (p) {
                var f = grid.querySelector("input[name='" + prefix + "[" + ix.value + "]." + p + "']");
                row[p] = f ? f.value : null;
            });
            rows.push(row);
        });
        var form = new FormData();
        form.append("data", JSON.stringify(rows));
        form.append("fieldPrefix", prefix);
        form.append(postName, input.value.trim());
        fetch(setup.AddUrl, { method: "POST", body: form }).then(function (resp) {
            return resp.text().then(function (text) {
                if (!resp.ok) { $YetaWF.alert(text, "Error"); return; }
                if (text.indexOf("\"JS:") === 0) { // a script answer, e.g. $YetaWF.alert(message, title)
                    new Function(JSON.parse(text).substring(3))();
                    return;
                }
                grid.querySelector("tbody").insertAdjacentHTML("beforeend", text);
                input.value = "";
                button.disabled = true;
            });
        });
    });
};
