using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// A window that the main web view's script opened, such as a sign-in pop-up.
/// </summary>
public partial class WebPopup : Window
{
    public WebPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Creates the browser in the main window's environment, as the new-window request needs.
    /// </summary>
    public async Task EnsureAsync(CoreWebView2Environment? env)
    {
        await WebView.EnsureCoreWebView2Async(env);
        // The main window stays disabled until this window closes, so the page's window.close()
        // must close it.
        WebView.CoreWebView2.WindowCloseRequested += (_, __) => Close();
    }
}
