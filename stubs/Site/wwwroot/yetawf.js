// Stand-in for the host's client script, loaded by every page: the $YetaWF calls found in the module's answers
// (alert, confirm, reloadPage), the upload control (FileUpload1), which sends the chosen file (with the form's
// fields when data-serializeform is set) to its SaveURL and runs the script of the answer, and the form rows that
// ProcessIf turns off, which are shown or hidden as soon as a field they depend on changes.
var $YetaWF = {
    alert: function (message, title) { window.alert(title ? title + "\n\n" + message : message); },
    confirm: function (message, title, onOk) { window.alert(message); if (onOk) onOk(); },
    reloadPage: function () { window.location.reload(); }
};

document.addEventListener("click", function (ev) {
    var button = ev.target.closest(".yt_fileupload1 input[type=submit]");
    if (!button) return;
    ev.preventDefault();
    var div = button.closest(".yt_fileupload1");
    var input = div.querySelector("input[type=file]");
    if (input.files.length === 0) return;
    var data = div.dataset.serializeform ? new FormData(button.form) : new FormData();
    if (!div.dataset.serializeform) data.append(input.name, input.files[0]);
    fetch(div.dataset.saveurl, { method: "POST", body: data })
        .then(function (resp) {
            if (resp.ok) return resp.json();
            return resp.text().then(function (text) {
                var error = new DOMParser().parseFromString(text, "text/html").querySelector(".yt_error");
                throw new Error(error ? error.textContent : text);
            });
        })
        .then(function (answer) { if (answer.Result) new Function(answer.Result)(); })
        .catch(function (e) { window.alert(e.message); });
});

// data-processif: [field, value] pairs that must match, [field] for a field that must be supplied
document.addEventListener("change", function (ev) {
    var form = ev.target.form;
    if (!form) return;
    form.querySelectorAll("[data-processif]").forEach(function (row) {
        var shown = true;
        JSON.parse(row.dataset.processif).forEach(function (condition) {
            var field = form.querySelector("[name='" + condition[0] + "']");
            if (!field) return;
            var value = field.type === "checkbox" ? String(field.checked) : field.value.trim();
            if (condition.length === 1 ? value === "" : value.toLowerCase() !== String(condition[1]).toLowerCase()) shown = false;
        });
        row.style.display = shown ? "" : "none";
    });
});
