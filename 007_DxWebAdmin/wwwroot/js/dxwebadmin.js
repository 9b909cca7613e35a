// The JS functions the web admin calls through IJSRuntime.

// Dialog.razor: show, hide or dispose a Bootstrap modal; Bootstrap's shown.bs.modal/hidden.bs.modal events
// reach the dialog's onshown.bs.modal/onhidden.bs.modal handlers.
window.executeModal = function (id, action) {
    var el = document.getElementById(id);
    if (!el) return;
    var modal = bootstrap.Modal.getOrCreateInstance(el);
    if (action === "dispose") modal.dispose(); else modal[action]();
};

// CurtainBar: show or hide a collapsible pane.
window.executeCollapse = function (id, action) {
    var el = document.getElementById(id);
    if (el) bootstrap.Collapse.getOrCreateInstance(el, { toggle: false })[action]();
};

// DlgExportFile: download text as a file.
window.saveAsFile = function (name, text) {
    var a = document.createElement("a");
    a.href = URL.createObjectURL(new Blob([text], { type: "text/plain" }));
    a.download = name;
    a.click();
    URL.revokeObjectURL(a.href);
    return name;
};

// DlgManualActivation: copy the licence request.
window.clipboardCopy = {
    copyText: function (text) { return navigator.clipboard.writeText(text); }
};
