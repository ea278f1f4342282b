// Runs in each new document: decodes the desktop shell stylesheet, base64 of its UTF-8 text, and
// adds it to the document as a style element.
(function () {
    var bytes = Uint8Array.from(atob("__QUETZAL_DESKTOP_STYLES__"), function (c) { return c.charCodeAt(0); });
    var style = document.createElement("style");
    style.textContent = new TextDecoder("utf-8").decode(bytes);
    function add() { (document.head || document.documentElement).appendChild(style); }
    if (document.documentElement) add();
    else document.addEventListener("DOMContentLoaded", add);
})();
