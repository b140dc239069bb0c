/*
 * Hosts the application's web UI in a WebView2 control inside a WPF window that can also dock as
 * an app bar through AppBarManager. When the window loads it hooks the window procedure and
 * creates a WebView2 environment with a custom user agent. Once the core is ready it configures
 * settings, exposes host objects and web-message commands, maps a virtual host, and navigates to
 * the configured start URL, showing a local error page only if that navigation fails. Popups,
 * external schemes, downloads and console output are intercepted. A single preview window reuses
 * the same environment, and messages pass between the main page and the preview through
 * PostToMainWeb and SendToPreview.
 */
using static Obvaro.Desktop.Companion.Config;
using Obvaro.Desktop.Companion.IPC;
using Obvaro.Desktop.Companion.Properties;
using static Obvaro.Desktop.Companion.Settings;
using Obvaro.Desktop.Companion.Utils;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obvaro.Desktop.Companion
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parsed once when the class is first used. The preview address and the error-page check
        /// are both derived from it.
        /// </summary>
        private static readonly Uri StartUri = new Uri(Conf.AppUrl);
        /// <summary>
        /// Matched case-insensitively against a URI's scheme by shouldOpenInApp. URIs with these
        /// schemes go straight to the shell handler instead of the WebView2 prompt.
        /// </summary>
        private static readonly string[] openInAppSchemes =
        [
            "ms-word", "ms-powerpoint", "ms-excel", "ms-visio",
            "ms-access", "ms-project", "ms-publisher", "ms-spd", "ms-infopath"
        ];
        private readonly AppBarManager _appBar;
        /// <summary>
        /// Created in MainWindow_Loaded, so it is null before the window has loaded;
        /// notifyControlSize returns early while it is null.
        /// </summary>
        private ControlOverlay? _maximizeOverlay;
        /// <summary>
        /// Set once in MainWindow_Loaded and shared with popups and the preview window, whose web
        /// views must come from this same environment. OpenPreviewWindow does nothing while it is
        /// null.
        /// </summary>
        private CoreWebView2Environment? _cwv2env;
        /// <summary>
        /// Holds at most one preview window. The window's Closed handler clears it only if the
        /// field still refers to that same instance.
        /// </summary>
        private PreviewWindow? _previewWindow;
        /// <summary>
        /// Cached so every activation reuses one icon handle instead of loading a new Icon each
        /// time.
        /// </summary>
        private Icon? _taskbarIcon;
        /// <summary>
        /// Posted to the main page as a plain string when the preview window closes.
        /// </summary>
        private const string PreviewClosedMessage = "__previewClosed__";

        public MainWindow()
        {
           InitializeComponent();

            if (UserSettings.LogToWebView)
            {
                Logger.Log.Web = Web;
            }

            // These settings are read once here, so changing them later has no effect on an open
            // window.
            Topmost = UserSettings.AlwaysOnTop;
            Title = Globals.getProductDisplayName();

            _appBar = new AppBarManager(this);
            // Attached in the constructor. Its Ready flag gates OnWindowResize and OnWindowMove
            // until it reports ready.
            _appBar.Attach();

            Loaded += MainWindow_Loaded;
            Closed += (_, __) => { _appBar.Dispose(); _maximizeOverlay?.Dispose(); };
            // A DPI change can leave the web content laid out at the old scale, so a relayout is
            // forced.
            DpiChanged += (_, __) => ForceWebViewRefresh();
        }

        /// <summary>
        /// Grows the control by one pixel each way and runs a synchronous layout pass, then sets
        /// NaN to return to automatic sizing. For example, 800x600 becomes 801x601 and then fills
        /// its container again. It does nothing until the core exists.
        /// </summary>
        private void ForceWebViewRefresh()
        {
            if (Web?.CoreWebView2 != null)
            {
              
                double currentWidth = Web.ActualWidth;
                double currentHeight = Web.ActualHeight;
                
                Web.Width = currentWidth + 1;
                Web.Height = currentHeight + 1;
                
                Web.UpdateLayout();
                
                Web.Width = Double.NaN;
                Web.Height = Double.NaN;
            }
        }

        internal AppBarManager AppBar => _appBar;

        private void showError(CoreWebView2NavigationCompletedEventArgs e)
        {

            var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Obvaro.Desktop.Companion;component/error.html")).Stream;
            var builder = new StringBuilder();
            using (var reader = new StreamReader(stream, Encoding.UTF8)) 
            {
                builder.Append(reader.ReadToEnd());
            }
            builder.Replace("@title@", Properties.Resources.ErrorPage_Title);
            builder.Replace("@text@", string.Format(Properties.Resources.ErrorPage_NavigationError, StartUri.ToString(), e.WebErrorStatus.ToString()));
            builder.Replace("@url@", StartUri.ToString());
            builder.Replace("@reload@", Properties.Resources.ErrorPage_Reload);

            
            Web.CoreWebView2.NavigateToString(builder.ToString());
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Just hide the window instead of closing the app.
            e.Cancel = true;
            // Hiding keeps the window, web view and app bar alive, so showing the window again
            // returns to the already loaded page.
            Hide();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The icon is sent again on every activation.
            RefreshTaskbarIcon();
        }

        /// <summary>
        /// Returns without doing anything if no Icon is set, the window has no HWND source yet, or
        /// no icon handle could be loaded.
        /// </summary>
        private void RefreshTaskbarIcon()
        {
            if (Icon == null)
            {
                return;
            }

            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source == null)
            {
                return;
            }

            var hwnd = source.Handle;

            var hicon = GetHicon();
            if (hicon == IntPtr.Zero)
            {
                return;
            }

            // Force the taskbar to re-read the window icon: send WM_SETICON for ICON_BIG, then for ICON_SMALL.
            NativeMethods.SendMessage(hwnd, 0x0080, (IntPtr)1, hicon);
            NativeMethods.SendMessage(hwnd, 0x0080, (IntPtr)0, hicon);
        }

        /// <summary>
        /// Loads favicon.ico from the pack resources on the first call and keeps it. Returns
        /// IntPtr.Zero if no stream comes back, so RefreshTaskbarIcon sends nothing.
        /// </summary>
        private IntPtr GetHicon()
        {
            if (_taskbarIcon != null)
            {
                return _taskbarIcon.Handle;
            }

            var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/favicon.ico"))?.Stream;
            if (stream == null)
            {
                return IntPtr.Zero;
            }

            _taskbarIcon = new Icon(stream);
            return _taskbarIcon.Handle;
        }

        /// <summary>
        /// When docked, the new width becomes the docked width and Dock is called again with the
        /// same edge and auto-hide mode so the reserved screen strip matches. When floating, it
        /// records whether the window is maximized and saves its geometry.
        /// </summary>
        public void OnWindowResize(object sender, RoutedEventArgs e)
        {
            if(!_appBar.Ready) {
                return;            
            }

            if (_appBar.IsDocked)
            {
                _appBar.DockedWidth = Width;
                _appBar.Dock(_appBar.DockEdge, _appBar.IsAutoHide);
            } else {
                _appBar.IsMaximized = WindowState == WindowState.Maximized;
                WindowManager.Save(this); 
            }
        }

        /// <summary>
        /// A move only matters for a floating window. A docked window's position is set by the app
        /// bar, so nothing is saved.
        /// </summary>
        private void OnWindowMove(object sender, EventArgs e)
        {
            if (!_appBar.Ready)
            {
                return;
            }

            if (!_appBar.IsDocked)
            {
                _appBar.IsMaximized = WindowState == WindowState.Maximized;
                WindowManager.Save(this);
            }
        }

        /// <summary>
        /// This handler is async void, so both phases catch their own exceptions. The first phase
        /// is cosmetic and its failures are ignored. The second phase builds the web view, and its
        /// failures are logged.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                var hwnd = new WindowInteropHelper(this).Handle;
                var hwndSource = HwndSource.FromHwnd(hwnd);
                // WndProc must be hooked before the window is maximized so that WM_GETMINMAXINFO
                // is answered.
                hwndSource?.AddHook(WndProc);

                _maximizeOverlay = new ControlOverlay(this, "maximizeRestoreButton", 9);
                _maximizeOverlay.MaxButtonWidth = 46;
                _maximizeOverlay.MaxButtonX = 0;
                // Rounded corners are requested only on builds 22000 and later.
                if (Environment.OSVersion.Version.Build >= 22000)
                {
                    NativeMethods.DWM_WINDOW_CORNER_PREFERENCE pref = NativeMethods.DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND;
                    NativeMethods.DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, NativeMethods.DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE,
                        ref pref, 4);
                }

            }
            catch { }

            try
            {
                // Subscribed before EnsureCoreWebView2Async so the completion event, which
                // performs the rest of the setup, cannot be missed.
                Web.CoreWebView2InitializationCompleted += CoreWebView2_InitializationCompleted;

                var options = new CoreWebView2EnvironmentOptions(null, null, null, false);
                options.EnableTrackingPrevention = false;

                // If no runtime is found, the user agent reports version 0.0.0.0.
                var runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "0.0.0.0";

                // Pick the right Win64/Win32 and x64/x86/ARM64 tokens based on this host.
                string arch = "x64";
                string platform = "Win64";
                // Architectures not listed keep the x64/Win64 defaults set just above.
                switch (RuntimeInformation.ProcessArchitecture)
                {
                    case Architecture.X64:
                        arch = "x64"; platform = "Win64"; break;
                    case Architecture.Arm64:
                        arch = "ARM64"; platform = "Win64"; break;
                    case Architecture.Arm:
                        arch = "ARM"; platform = "Win32"; break;
                    case Architecture.X86:
                        arch = "x86"; platform = "Win32"; break;
                }

                // For example, an ARM64 process produces "(Windows NT 10.0; Win64; ARM64)", with
                // the runtime version repeated in the Chrome and Edg tokens.
                var ua = $"New ExampleSuite;Desktop (Windows NT 10.0; {platform}; {arch}) AppleWebKit/537.36 (KHTML, like Gecko) " +
                         $"Chrome/{runtimeVersion} Safari/537.36 Edg/{runtimeVersion}";

                Logger.Log.Verbose($"Using WebView2 runtime version: {runtimeVersion}");
                Logger.Log.Verbose($"Setting user-agent: {ua}");
                // Turn off the "download bubble" overlay so it can't surface over the document.
                options.AdditionalBrowserArguments = $"--user-agent=\"{ua}\" --disable-features=DownloadBubble,DownloadBubbleV2";

                // The user data folder comes from Globals. The environment is kept for popups and
                // the preview window.
                _cwv2env = await CoreWebView2Environment.CreateAsync(null, Globals.getUserDataFolder(), options);

                await Web.EnsureCoreWebView2Async(_cwv2env);

                Web.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
                Web.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                // Only Office schemes are cancelled here and launched through the shell. Any other
                // scheme falls through to WebView2's default handling.
                Web.CoreWebView2.LaunchingExternalUriScheme += (s, ev) =>
                {
                    // Office schemes open directly; any other scheme goes through the WebView2 confirmation prompt.
                    if (!shouldOpenInApp(ev.Uri))
                    {
                        return;
                    }
                    ev.Cancel = true;
                    Process.Start(new ProcessStartInfo { FileName = ev.Uri, UseShellExecute = true });
                };
                // Only MultipleAutomaticDownloads is granted automatically. Every other permission
                // kind is left to the default prompt.
                Web.CoreWebView2.PermissionRequested += (s, ev) =>
                {
                    if (ev.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
                    {
                        ev.State = CoreWebView2PermissionState.Allow;
                        ev.Handled = true;
                    }
                };
            }
            catch (Exception ex)
            {
                // Only logged, so the window stays open with an empty web view.
                Logger.Log.Error($"WebView2 init failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Relative or unparseable strings return false. For example, "ms-word:ofe|u|…" has the
        /// scheme ms-word and returns true.
        /// </summary>
        private bool shouldOpenInApp(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            var scheme = uri.Scheme;
            return openInAppSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// http, https and Office-scheme targets open in the system's default handler and no
        /// WebView2 window is created. Anything else opens in a WebPopup owned by this window. The
        /// deferral keeps WebView2 waiting while the popup's core is created asynchronously.
        /// </summary>
        private async void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || shouldOpenInApp(e.Uri))
            {
                Process.Start(new ProcessStartInfo { FileName = e.Uri, UseShellExecute = true });
                e.Handled = true;
                return;
            }
            var deferral = e.GetDeferral();
            try
            {
                // Manual placement lets the position requested by the page be applied below.
                var win = new WebPopup {  Owner = this, WindowStartupLocation = WindowStartupLocation.Manual };
                if (e.WindowFeatures.HasSize)
                {
                    win.Width = e.WindowFeatures.Width;
                    win.Height = e.WindowFeatures.Height;
                }
                if (e.WindowFeatures.HasPosition)
                {
                    win.Left = e.WindowFeatures.Left;
                    win.Top = e.WindowFeatures.Top;
                }

                // The main window stays disabled until the popup closes, so the popup acts like a
                // modal dialog.
                IsEnabled = false;
                win.Closed += (_, __) =>
                {
                    IsEnabled = true;
                };

                win.Show();
                // NewWindow must be a fully initialised CoreWebView2 from the same environment, so
                // it is assigned only after EnsureAsync finishes. WebView2 then loads the request's
                // URI in it itself; navigating it again would reset what the opener wrote there.
                await win.EnsureAsync(_cwv2env);
                e.NewWindow = win.WebView.CoreWebView2;
                e.Handled = true;
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Forwards page console calls to the logger through the DevTools protocol, and only when
        /// LogWebConsole is on. The event handler is attached before Runtime.enable is sent,
        /// because no console events arrive until that call is made.
        /// </summary>
        private void handleWebConsoleLogs()
        {
                if (!UserSettings.LogWebConsole) { return; } 
                var wv2 = Web.CoreWebView2;
                if (wv2 == null) return;

                var receiver = wv2.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled");
                receiver.DevToolsProtocolEventReceived += (s2, ev) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(ev.ParameterObjectAsJson);
                        var root = doc.RootElement;
                        var type = root.GetProperty("type").GetString() ?? "log";
                        var args = root.GetProperty("args");
                        var parts = new List<string>();
                        // Primitive arguments carry a value and objects carry a description.
                        // Anything else is logged as its raw JSON.
                        foreach (var arg in args.EnumerateArray())
                        {
                            if (arg.TryGetProperty("value", out var valProp)) parts.Add(valProp.ToString());
                            else if (arg.TryGetProperty("description", out var descProp)) parts.Add(descProp.GetString() ?? "");
                            else parts.Add(arg.ToString());
                        }
                        // Extract the stack frames so asserts/debug prints become traceable. Runtime.consoleAPICalled
                        // includes a stackTrace.callFrames array pointing at the original call site.
                        var stackInfo = "";
                        // Each frame becomes "function (url:line)" and frames are joined innermost
                        // first. For example, "save (app.js:10) <- onClick (app.js:42)".
                        if (root.TryGetProperty("stackTrace", out var st) && st.TryGetProperty("callFrames", out var frames))
                        {
                            var frameParts = new List<string>();
                            foreach (var frame in frames.EnumerateArray())
                            {
                                var fn = frame.GetProperty("functionName").GetString() ?? "<anon>";
                                var url = frame.GetProperty("url").GetString() ?? "";
                                var line = frame.GetProperty("lineNumber").GetInt32();
                                frameParts.Add($"{fn} ({url}:{line})");
                            }
                            if (frameParts.Count > 0) stackInfo = string.Join(" <- ", frameParts);
                        }
                        // Unrecognised console types, such as table or trace, are logged at Info.
                        var logLevel = type.ToUpperInvariant() switch
                        {
                            "LOG" => LogLevel.Info,
                            "WARNING" => LogLevel.Warning,
                            "ERROR" => LogLevel.Error,
                            "INFO" => LogLevel.Info,
                            "DEBUG" => LogLevel.Verbose,
                            _ => LogLevel.Info
                        };
                        var msg = string.Join(" ", parts);
                        if (!string.IsNullOrEmpty(stackInfo)) msg += $" | stack: {stackInfo}";
                        // Malformed or unexpected event JSON is caught below, and that entry is
                        // dropped silently.
                        Logger.Log.log(logLevel, false, $"[WebView2] {msg}");
                    }
                    catch (Exception) { }
                };
                _ = wv2.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
        }

        /// <summary>
        /// Runs once after EnsureCoreWebView2Async. If it failed, only a log entry is written and
        /// no navigation happens.
        /// </summary>
        private void CoreWebView2_InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                Logger.Log.Error($"Core init failed: {e.InitializationException?.Message}");
                return;
            }

            // The IPC endpoint is set up on the web view before any page is loaded.
            IPC.IEndPoint.Init(Web);
            var cwv2 = Web.CoreWebView2;

            handleWebConsoleLogs();

            var settings = cwv2.Settings;
            settings.AreDefaultContextMenusEnabled = false;

            // Dev tools and browser shortcut keys are switched on or off together by one setting.
            if (UserSettings.AllowDevTools)
            {
                settings.AreDevToolsEnabled = true;
                settings.AreBrowserAcceleratorKeysEnabled = true;
            } else
            {
                settings.AreDevToolsEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
            }
            settings.IsSwipeNavigationEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreHostObjectsAllowed = true;
            settings.IsStatusBarEnabled = false;
            settings.IsNonClientRegionSupportEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false; // we have our own error page
            settings.AreDefaultContextMenusEnabled = false;

            // When browser shortcuts are disabled, F5 is still handled here so a reload remains
            // possible.
            if (!settings.AreBrowserAcceleratorKeysEnabled)
            {
                Web.KeyDown += (s2, ev) =>
                {
                    if(ev.Key == Key.F5)
                    {
                        Web.CoreWebView2.Reload();
                        ev.Handled = true;
                    }
                }; 
            }

            cwv2.ProcessFailed += (s2, ev) =>

            {
                Logger.Log.Error($"WebView2 process failed: {ev.ProcessFailedKind}");
            };

            // Disable default downloads so the WebView2 download UI doesn't appear over the document.
            cwv2.DownloadStarting += (s2, ev) =>
            {
                ev.Handled = true;
            };
            // And belt & braces: as soon as one appears for some other reason, close it.
            cwv2.IsDefaultDownloadDialogOpenChanged += (s2, ev) =>
            {
                if (cwv2.IsDefaultDownloadDialogOpen)
                {
                    cwv2.CloseDefaultDownloadDialog();
                }
            };

            try
            {
                // Requires AreHostObjectsAllowed, set above. Page scripts reach these objects
                // under the names nativewindow and nativeapp, and registration errors are ignored.
                cwv2.AddHostObjectToScript("nativewindow", new NativeWindowBridge(this));
                cwv2.AddHostObjectToScript("nativeapp", new AppBridge(this));
            }
            catch { }

            // Dispatches on the command field. getOpenFileName returns the caller's callbackId so
            // the page can match the reply. A missing required property throws, which is caught
            // and logged, and unknown commands are ignored.
            cwv2.WebMessageReceived += async (v, args) => {
                try
                {
                    JsonElement obj = JsonSerializer.Deserialize<JsonElement>(args.WebMessageAsJson);
                    string command = obj.GetProperty("command").GetString() ?? "";


                    if (command == "getOpenFileName")
                    {
                        var callbackId = obj.GetProperty("callbackId").GetString();
                        var filename = obj.GetProperty("filename").GetString() ?? "";
                        var file = await ((App)App.Current).getOpenFileName(filename);

                        var response = JsonSerializer.Serialize(new { 
                            callbackId, 
                            file = file ?? ""
                        });
                        cwv2.PostWebMessageAsJson(response);
                    } else
                    if (command == "dropValidity")
                    {
                        bool valid = obj.GetProperty("valid").GetBoolean();
                        DragOutService.SetDropValid(valid);
                    }
                    else if (command == "scanEvent")
                    {

                        string? type = obj.GetProperty("type").GetString();
                        if (!string.IsNullOrEmpty(type))
                        {
                            object? payload = null;
                            if (obj.TryGetProperty("payload", out var p))
                                payload = p.Clone();
                            await NotificationBridge.Publish(type!, payload);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error($"WebMessageReceived error: {ex.Message}"); 
                }                
            };

            // The folder holding this assembly is served to pages under the host name test.local.
            var dir = new FileInfo(this.GetType().Assembly.Location).DirectoryName!;

            cwv2.SetVirtualHostNameToFolderMapping("test.local", dir, CoreWebView2HostResourceAccessKind.Allow);

            // Captured by both navigation handlers. It holds the id of the latest navigation to
            // the start URL.
            ulong navId = 0;
            cwv2.NavigationStarting += (s2, ev) => {
                // Back and forward navigations are always cancelled.
                if(ev.NavigationKind == CoreWebView2NavigationKind.BackOrForward) { 
                    ev.Cancel = true; 
                } else 
                if (String.Compare(ev.Uri , StartUri.ToString(), true) == 0)
                {
                    navId = ev.NavigationId;
                }
            };

            // Failures of any other navigation are ignored. Only a failed load of the start URL is
            // replaced by the error page.
            cwv2.NavigationCompleted += (s, e) => {
                if (e.IsSuccess)
                {
                    return;
                }

                if(navId == e.NavigationId)
                {
                    showError(e);
                }                    
            };

            // Navigation starts last, after every handler above is registered.
            cwv2.Navigate(StartUri.ToString());

        }

        /// <summary>
        /// The page reports a control's rectangle in its own pixels, which are scaled to window
        /// units by the ratio of window size to body size. For example, with Width 1200 and
        /// bodyWidth 1000 the scale is 1.2, so x 900 and width 46 become 1080 and 55.2. The third
        /// argument is the control's scaled bottom edge.
        /// </summary>
        public void notifyControlSize(double bodyWidth, double bodyHeight, string control, double x, double y, double width, double height)
        {


            if (_maximizeOverlay == null) { return; }
            if (control.Equals(_maximizeOverlay.ControlName, StringComparison.OrdinalIgnoreCase))
            {

                var xScale = Width / bodyWidth;
                var yScale = Height / bodyHeight;
                _maximizeOverlay?.UpdateControlButtonBounds(width * xScale, x * xScale, (height + y) * yScale);
            }

        }

        public void OpenPreviewWindow()
        {
            if (_cwv2env == null) { return; }
            if (_previewWindow != null)
            {
                if (_previewWindow.WindowState == WindowState.Minimized)
                {
                    _previewWindow.WindowState = WindowState.Normal;
                }
                _previewWindow.Activate();
                _previewWindow.ReloadPreview();
                return;
            }

            var win = new PreviewWindow { Owner = this };
            win.Closed += (_, __) => {
                // This check stops a closing, older window from clearing a newer preview.
                if (!ReferenceEquals(_previewWindow, win)) {  return;  }
                _previewWindow = null;
                PostToMainWeb(PreviewClosedMessage);
            };
            _previewWindow = win;
            win.Show();
            win.EnsureAsync(_cwv2env, new Uri(StartUri, "/preview"));
        }

        /// <summary>
        /// Closing triggers the Closed handler in OpenPreviewWindow, which clears the field and
        /// notifies the main page.
        /// </summary>
        public void ClosePreviewWindow()
        {
            _previewWindow?.Close();
        }

        public void PostToMainWeb(string payload)
        {
            // Callers may be on another thread, and CoreWebView2 must be used on the UI thread, even
            // to read it, so the check and the post are marshalled through the Dispatcher.
            Dispatcher.Invoke(() =>
            {
                if (Web?.CoreWebView2 == null) return;
                Web.CoreWebView2.PostWebMessageAsString(payload);
            });
        }

        public async Task<string?> EvaluateInMainWebAsync(string script)
        {
            try
            {
                // InvokeAsync returns a task of a task; Unwrap waits for the script result itself
                // rather than only for the dispatch. CoreWebView2 is read on the UI thread too: a
                // caller may be on another thread. Without a web view the answer is null.
                return await Dispatcher.InvokeAsync(() => Web?.CoreWebView2?.ExecuteScriptAsync(script) ?? Task.FromResult<string>(null!)).Task.Unwrap();
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and gives the same null result as a missing web
                // view.
                Logger.Log.Warning($"Evaluating script in the main WebView failed: {ex.Message}");
                return null;
            }
        }

        public void SendToPreview(string payload)
        {
            // Does nothing when no preview is open.
            _previewWindow?.PostMessage(payload);
        }

        public void maximize()
        {
            // Maximizing makes Windows send WM_GETMINMAXINFO, so the final size comes from the
            // work area computed in WndProc.
            WindowState = WindowState.Maximized;
        }

        public void restore()
        {
            WindowState = WindowState.Normal;
        }

        public void minimize()
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Handles only WM_GETMINMAXINFO, so a maximized window fills the monitor's work area
        /// instead of the full screen. For example, a 1920x1080 monitor at (1920,0) with a 40-pixel
        /// bottom taskbar gives ptMaxPosition (0,0) and ptMaxSize 1920x1040. Every message returns
        /// zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case NativeMethods.WM_GETMINMAXINFO:   // Windows asks us where to fit when maximized

                    var mmi = (NativeMethods.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(NativeMethods.MINMAXINFO));

                    // Get the monitor the window lives on
                    var monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);

                    if (monitor != IntPtr.Zero)
                    {
                        var source = HwndSource.FromHwnd(hwnd);
                        // Leaving early without setting handled keeps Windows' default values.
                        if (source == null) return IntPtr.Zero;

                        // M11 and M22 are scale factors, not DPI values. For example, with
                        // MinWidth 400 at 150% scaling the minimum tracking width becomes 600
                        // device pixels.
                        Matrix m = source.CompositionTarget.TransformToDevice;
                        double dpiX = m.M11;
                        double dpiY = m.M22;

                        // Read monitor working/screen areas
                        var monitorInfo = new NativeMethods.MONITORINFO();
                        monitorInfo.cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO));
                        NativeMethods.GetMonitorInfo(monitor, ref monitorInfo);

                        // rcWork is in virtual screen pixels — subtract monitor origin for relative coords
                        NativeMethods.RECT workArea = monitorInfo.rcWork;
                        NativeMethods.RECT monitorRect = monitorInfo.rcMonitor;

                        // ptMaxPosition is relative to the monitor, which is why the monitor
                        // origin is subtracted from the work area.
                        mmi.ptMaxPosition.X = workArea.left - monitorRect.left;
                        mmi.ptMaxPosition.Y = workArea.top - monitorRect.top;
                        mmi.ptMaxSize.X = workArea.Width;
                        mmi.ptMaxSize.Y = workArea.Height;
                        mmi.ptMinTrackSize.X = (int)(MinWidth * dpiX);
                        mmi.ptMinTrackSize.Y = (int)(MinHeight * dpiY);

                        // The edited structure is written back and marked handled so the default
                        // processing does not overwrite it.
                        Marshal.StructureToPtr(mmi, lParam, true);
                        handled = true;
                    }
                    break;
            }
            return IntPtr.Zero;
        }

    }

}
