/*
 * Hosts a secondary WebView2 window that shows a page with bridge objects like the main window's,
 * rounds its corners on newer Windows, and lets callers push string messages to the page or reload
 * it. EnsureAsync must complete before messages or reloads have any effect; until then both return
 * without doing anything.
 */
using Obvaro.Desktop.Companion.Utils;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// Interaction logic for PreviewWindow.xaml
/// </summary>
public partial class PreviewWindow : Window
{
    public PreviewWindow()
    {
        InitializeComponent();
        Loaded += PreviewWindow_Loaded;
    }

    private void PreviewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        //set window corner to round
        if (Environment.OSVersion.Version.Build >= 22000)
        {
            // On Windows 11 (build 22000) and later, asks DWM for rounded corners; the window
            // handle exists by the time Loaded fires.
            var wcp = DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND;
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE, ref wcp, sizeof(int));
        }
    }

    public async Task EnsureAsync(CoreWebView2Environment env, Uri source)
    {
        // Only the first call sets up and navigates; later calls return at once, even if they pass
        // another source.
        if (WebView.CoreWebView2 != null)
        {
            return;
        }

        await WebView.EnsureCoreWebView2Async(env);

        var cwv2 = WebView.CoreWebView2!;
        var s = cwv2.Settings;

        s.AreDefaultContextMenusEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreHostObjectsAllowed = true;
        s.IsStatusBarEnabled = false;
        s.IsBuiltInErrorPageEnabled = false;
        s.AreDevToolsEnabled = Settings.UserSettings.AllowDevTools;
        s.IsSwipeNavigationEnabled = false;

        // A failure to register the host objects is swallowed, leaving the page without them.
        try
        {
            cwv2.AddHostObjectToScript("nativewindow", new PreviewWindowBridge(this));
            cwv2.AddHostObjectToScript("nativeapp", new AppBridge(this));
        }
        catch
        {
        }

        // Every download is cancelled, and the download dialog is closed whenever it opens.
        cwv2.DownloadStarting += (_, ev) => ev.Cancel = true;

        cwv2.IsDefaultDownloadDialogOpenChanged += (_, __) =>
        {
            if (cwv2.IsDefaultDownloadDialogOpen)
            {
                cwv2.CloseDefaultDownloadDialog();
            }
        };

        cwv2.NewWindowRequested += (_, ev) =>
        {
            // http and https links open in the default browser instead of a new WebView window;
            // other schemes fall through to WebView2's own handling.
            if (ev.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || ev.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = ev.Uri, UseShellExecute = true });
                ev.Handled = true;
            }
        };

        cwv2.Navigate(source.ToString());
    }

    public void PostMessage(string payload)
    {
        // Posting, and reading CoreWebView2 at all, must happen on the window's thread, so callers
        // from other threads go through the dispatcher.
        Dispatcher.Invoke(() =>
        {
            if (WebView?.CoreWebView2 == null)
            {
                return;
            }
            WebView.CoreWebView2.PostWebMessageAsString(payload);
        });
    }

    public void ReloadPreview()
    {
        if (WebView?.CoreWebView2 == null)
        {
            return;
        }

        Dispatcher.Invoke(() => WebView.CoreWebView2.Reload());
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // An exception while disposing the web view is swallowed so it can't escape OnClosing.
        try { WebView?.Dispose(); } catch { }
    }
}
