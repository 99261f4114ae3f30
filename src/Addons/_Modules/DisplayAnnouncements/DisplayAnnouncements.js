// Client script of the announcements (DisplayAnnouncementsView): a notice's close button posts to the notice's data-url,
// which records the dismissal, and hides the notice.
document.addEventListener("click", function (ev) {
    var button = ev.target.closest(".t_announcement[data-url] button.close");
    if (!button) return;
    var notice = button.closest(".t_announcement");
    fetch(notice.getAttribute("data-url"), { method: "POST" });
    notice.style.display = "none";
});
