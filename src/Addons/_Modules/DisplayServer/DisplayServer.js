// Client script of the Display Server module: while Refresh Log is checked, the log is read again every 5 seconds
// (GetServerLog with the server's name). The page runs it after the module's markup.
(function () {
    var form = document.querySelector("form[action$='/DisplayServerModule/DisplayServer_Partial']");
    var log = form ? form.querySelector(".t_log pre") : null;
    if (!log) return;
    var refresh = form.querySelector("input[type=checkbox][name=LogRefresh]");
    var url = form.getAttribute("action").replace(/[^\/]*$/, "GetServerLog");
    setInterval(function () {
        if (!refresh.checked) return;
        fetch(url, { method: "POST", body: new URLSearchParams({ name: form.querySelector("input[name=Name]").value }) })
            .then(function (resp) { return resp.ok ? resp.json() : null; })
            .then(function (text) { if (typeof text === "string") log.textContent = text; });
    }, 5000);
})();
