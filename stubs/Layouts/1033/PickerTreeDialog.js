// Stand-in for SharePoint's picker tree dialog: asks for a list's id (a list is a feed in
// /_layouts/lists/, named by its id) or for a site's URL, and hands the callback the results
// that SharePoint's dialog gives: ["SPList:<id>?SPWeb:<site>", <site>, <id>] for a list,
// ["SPWeb:<site>", <site>, <site>] for a site; null when cancelled.
function LaunchPickerTreeDialog(title, text, filter, anchor, url) {
    var callback = arguments[arguments.length - 1];
    if (filter == 'websOnly') {
        var site = window.prompt('Site URL:', url);
        callback(site ? ['SPWeb:' + site, site, site] : null);
    } else {
        var id = window.prompt('List id:', '');
        callback(id ? ['SPList:' + id + '?SPWeb:' + url, url, id] : null);
    }
}
