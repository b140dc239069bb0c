using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Obvaro.Desktop.Companion.IPC
{
    public class ScriptUtils
    {
        private WebView2 _web;

        public WebView2 WebView => _web;

        public ScriptUtils(WebView2 wv2)
        {
            _web = wv2;
            if (_web.CoreWebView2 != null)
            {
                _ = InjectGlobalFunctionsAsync();
            }
            else
            {
                // CoreWebView2 is null until initialization finishes, so injection waits for that
                // event.
                _web.CoreWebView2InitializationCompleted += async (s, e) => await InjectGlobalFunctionsAsync();
            }
        }

        // run WebView ops on its thread
        static Task DispatchAsync(Func<Task> func)
        {
            // The caller's task completes only after the dispatched work finishes, and exceptions
            // thrown on the UI thread surface here instead of being lost.
            TaskCompletionSource tcs = new();
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await func();
                    tcs.SetResult();
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            return tcs.Task;
        }

        // run WebView ops on its thread
        static Task<T> DispatchAsync<T>(Func<Task<T>> func)
        {
            TaskCompletionSource<T> tcs = new();
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    tcs.SetResult(await func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            return tcs.Task;
        }

        async Task InjectGlobalFunctionsAsync()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "Obvaro.Desktop.Companion.IPC.Scripts.GlobalFunctions.js";

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing embedded resource silently skips injection, so later __do__ calls
                // would find no helpers.
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var script = await reader.ReadToEndAsync();
                        // Registering for future documents keeps the helpers present after every
                        // navigation; executing once more covers the page already loaded.
                        await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                        await _web.CoreWebView2.ExecuteScriptAsync(script);
                    }
                }
            }
        }

        public Task execute(string script)
        {
            return DispatchAsync(() => _web.CoreWebView2.ExecuteScriptAsync(script));
        }

        public async Task<bool> download(string url, string filename, string? targetDir = null)
        {
            var op = new DownloadOp(this, url, filename, targetDir);

            return await op.run();
        }

        //! @brief Ask the web app to navigate to the given app URL.
        //!
        //! @param[in] url           App URL to navigate to.
        //! @param[in] expansionJson Optional JSON passed through to the web app as-is.
        //!                          Null/empty sends null.
        //! @param[in] settingsDirty Flag passed through to the web app.
        public Task navigate(string url, string? expansionJson = null, bool settingsDirty = true)
        {
            var q = JsonSerializer.Serialize(url);
            // expansionJson is inserted into the script unescaped, so it must already be a valid
            // JavaScript expression; blank input becomes null.
            var exp = string.IsNullOrWhiteSpace(expansionJson) ? "null" : expansionJson;
            var dirty = settingsDirty ? "true" : "false";
            return this.execute($"__do__navigate({q}, {exp}, {dirty});");
        }

        // Like execute, but returns the evaluated result as a JSON string (e.g. __do__runScan).
        public Task<string> executeWithResult(string script)
        {
            return DispatchAsync(() => _web.CoreWebView2.ExecuteScriptAsync(script));
        }

        //! @brief Ask the web app to run a scan, optionally limited by scopeJson.
        //! @returns The status string reported by the web app, or "bridge_missing"
        //!          when none is returned.
        public async Task<string> runScan(string trigger, string? scopeJson = null)
        {
            var t = JsonSerializer.Serialize(trigger);
            // A null scopeJson serializes to null; otherwise it is passed as a JSON string
            // literal, not as an object.
            var s = JsonSerializer.Serialize(scopeJson);
            var raw = await this.executeWithResult($"__do__runScan({t}, {s});");
            // ExecuteScriptAsync returns the result as JSON, so a string result arrives quoted and
            // a missing one as "null", which maps to "bridge_missing".
            return JsonSerializer.Deserialize<string>(raw) ?? "bridge_missing";
        }

        //! @brief Current scan state as JSON returned by the web app.
        public Task<string> scanStatus()
        {
            return this.executeWithResult("__do__scanStatus();");
        }

        class DownloadOp
        {
            public DownloadOp(ScriptUtils utils)
            {
                this.Utils = utils;
            }

            public DownloadOp(ScriptUtils utils, string url, string filename, string? targetDir = null)
            {
                this.Utils = utils;
                this.Url = url;
                this.Filename = filename;
                this.TargetDir = targetDir;
            }

            public ScriptUtils Utils { get; set; }
            public string Url { get; set; } = string.Empty;
            public string Filename { get; set; } = string.Empty;
            public string? TargetDir { get; set; }

            private string _fullpath = string.Empty;
            private bool _taken;
            private readonly TaskCompletionSource<CoreWebView2DownloadState> _tcs = new();

            void DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
            {
                // Only this op's own download is taken, and only once; any other download in the
                // web view keeps its normal handling. The browser names it after the link's
                // download name, with path separators as '_', and may change the extension or add
                // " (1)", so the name's start is compared.
                var stem = Path.GetFileNameWithoutExtension(this.Filename.Replace('\\', '_').Replace('/', '_'));
                if (_taken || !Path.GetFileName(e.ResultFilePath).StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _taken = true;

                // Marking the event handled and setting ResultFilePath makes WebView2 save
                // straight to the chosen path without showing its own download UI.
                e.Handled = true;
                e.ResultFilePath = _fullpath;

                // Only the two terminal states settle the result; progress states are ignored, and
                // TrySetResult lets whichever of this handler or a failure message comes first
                // win.
                e.DownloadOperation.StateChanged += (s, args) =>
                {
                    var state = e.DownloadOperation.State;
                    if (state == CoreWebView2DownloadState.Completed || state == CoreWebView2DownloadState.Interrupted)
                    {
                        _tcs.TrySetResult(state);
                    }
                };
            }

            void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // The app's download helper reports failures as {command:"downloadFailed", filename}.
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    if (!doc.RootElement.TryGetProperty("command", out var cmd) || cmd.GetString() != "downloadFailed")
                    {
                        return;
                    }
                    // Failures are matched by filename only, so two concurrent downloads with the
                    // same filename would both be settled by one failure report.
                    if (!doc.RootElement.TryGetProperty("filename", out var fn) || fn.GetString() != this.Filename)
                    {
                        return;
                    }

                    this._tcs.TrySetResult(CoreWebView2DownloadState.Interrupted);
                }
                catch
                {
                    // not JSON -- ignore.
                }
            }

            public async Task<bool> run()
            {
                // With no target folder the file goes to the user's temp directory, e.g.
                // "report.pdf" becomes the temp path plus "report.pdf".
                this._fullpath = Path.Combine(this.TargetDir ?? Path.GetTempPath(), this.Filename);

                // Handlers are attached before the script runs so the DownloadStarting event it
                // triggers cannot be missed.
                await DispatchAsync(async () =>
                {
                    this.Utils.WebView.CoreWebView2.DownloadStarting += DownloadStarting;
                    this.Utils.WebView.CoreWebView2.WebMessageReceived += WebMessageReceived;

                    await this.Utils.WebView.CoreWebView2.ExecuteScriptAsync($"__do__download({JsonSerializer.Serialize(this.Url)}, {JsonSerializer.Serialize(this.Filename)});");
                }).ConfigureAwait(false);

                // Only Completed or Interrupted from the StateChanged handler, or a downloadFailed
                // message naming this filename, ends this wait; with neither, run never returns.
                var state = await this._tcs.Task.ConfigureAwait(false);

                // Handlers are detached only after the result is known, so a second download of
                // the same filename started meanwhile could be resolved by this op's message
                // handler too.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.Utils.WebView.CoreWebView2.DownloadStarting -= DownloadStarting;
                    this.Utils.WebView.CoreWebView2.WebMessageReceived -= WebMessageReceived;
                });

                return state == CoreWebView2DownloadState.Completed;
            }
        }
    }
}
