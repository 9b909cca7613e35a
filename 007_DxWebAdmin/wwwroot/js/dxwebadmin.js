// The JS functions the web admin calls through IJSRuntime.

// Dialog.razor: show, hide or dispose a Bootstrap modal; Bootstrap's shown.bs.modal/hidden.bs.modal events
// reach the dialog's onshown.bs.modal/onhidden.bs.modal handlers.
window.executeModal = function (id, action) {
    var el = document.getElementById(id);
    if (!el) return;
    var modal = bootstrap.Modal.getOrCreateInstance(el);
    if (action !== "dispose") {
        modal[action]();
        return;
    }
    modal.dispose();
    // a modal disposed while shown (its dialog closed by Blazor) leaves the page's scroll lock behind
    if (![].some.call(document.querySelectorAll(".modal.show"), function (m) { return m !== el; })) {
        document.body.classList.remove("modal-open");
        document.body.style.removeProperty("overflow");
        document.body.style.removeProperty("padding-right");
    }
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

// App.Encrypt/App.Decrypt in the browser, where .NET has no AES: the scheme of ObtaLio's Common.Encrypt/Decrypt
// (which dxcli's "cli encrypt" uses and the node decrypts): AES-256-CBC, PKCS7, key SHA-256("ObtaLio.Common.Secrets"),
// "$dxe1$" + base64(IV + ciphertext).
window.dxSecrets = {
    key: async function (usage) {
        var raw = await crypto.subtle.digest("SHA-256", new TextEncoder().encode("ObtaLio.Common.Secrets"));
        return crypto.subtle.importKey("raw", raw, "AES-CBC", false, [usage]);
    },
    encrypt: async function (plain) {
        var iv = crypto.getRandomValues(new Uint8Array(16));
        var ct = new Uint8Array(await crypto.subtle.encrypt({ name: "AES-CBC", iv: iv }, await this.key("encrypt"), new TextEncoder().encode(plain)));
        var all = new Uint8Array(16 + ct.length);
        all.set(iv);
        all.set(ct, 16);
        return "$dxe1$" + btoa(String.fromCharCode.apply(null, all));
    },
    decrypt: async function (text) {
        if (!text || !text.startsWith("$dxe1$")) throw new Error("Not an encrypted value");
        var raw = Uint8Array.from(atob(text.substring(6)), function (c) { return c.charCodeAt(0); });
        var pt = await crypto.subtle.decrypt({ name: "AES-CBC", iv: raw.slice(0, 16) }, await this.key("decrypt"), raw.slice(16));
        return new TextDecoder().decode(pt);
    }
};
