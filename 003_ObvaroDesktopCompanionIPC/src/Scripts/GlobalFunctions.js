// GlobalFunctions.js: the helpers that ScriptUtils injects into every document of the main web
// view and then calls with ExecuteScriptAsync. The hosted web app registers its handlers on
// window.obvaroDesktop; a helper whose handler is missing answers null. ExecuteScriptAsync does not
// wait for a promise, so every helper answers synchronously.
(function () {
    'use strict';

    // The web app's handler, or null when it has not registered one.
    function handler(name) {
        var desktop = window.obvaroDesktop;
        return desktop && typeof desktop[name] === 'function' ? desktop[name].bind(desktop) : null;
    }

    window.__do__navigate = function (url, expansion, settingsDirty) {
        var navigate = handler('navigate');
        return navigate ? navigate(url, expansion, settingsDirty) : null;
    };

    // scopeJson is the scope object as JSON text, or null for every node. A null answer tells
    // the companion that the bridge is missing.
    window.__do__runScan = function (trigger, scopeJson) {
        var runScan = handler('runScan');
        if (!runScan) {
            return null;
        }
        return runScan(trigger, scopeJson == null ? null : JSON.parse(scopeJson));
    };

    // {isScanning, stage, trigger}, or null without a handler.
    window.__do__scanStatus = function () {
        var scanStatus = handler('scanStatus');
        return scanStatus ? scanStatus() : null;
    };

    // "accepted" when the web app takes the request.
    window.__do__refreshSettings = function () {
        var refreshSettings = handler('refreshSettings');
        return refreshSettings ? refreshSettings() : null;
    };

    // Fetches url with the page's credentials and saves the body through a link whose download
    // name is filename: WebView2 then raises DownloadStarting, where the companion sets the path.
    // Any failure is posted as {command: "downloadFailed", filename}, which ends the companion's
    // wait.
    window.__do__download = function (url, filename) {
        fetch(url, { credentials: 'include' })
            .then(function (response) {
                if (!response.ok) {
                    throw new Error('HTTP ' + response.status);
                }
                return response.blob();
            })
            .then(function (blob) {
                var href = URL.createObjectURL(blob);
                var link = document.createElement('a');
                link.href = href;
                link.download = filename;
                link.style.display = 'none';
                document.body.appendChild(link);
                link.click();
                link.remove();
                // The download reads the blob after the click returns, so its address stays valid
                // for a while.
                setTimeout(function () { URL.revokeObjectURL(href); }, 60000);
            })
            .catch(function () {
                window.chrome.webview.postMessage({ command: 'downloadFailed', filename: filename });
            });
    };
})();
