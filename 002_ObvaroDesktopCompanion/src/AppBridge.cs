using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Obvaro.Desktop.Companion.IPC;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// The "nativeapp" host object of the main and the preview web views. Method names stay lowercase
/// to match the script-side calls. Host objects can't return a Task, so asynchronous work answers
/// with a web message.
/// </summary>
[ComVisible(true)]
public class AppBridge
{
    /// <summary>
    /// Held weakly so a host object kept alive by the page does not keep a closed window alive.
    /// </summary>
    private readonly WeakReference<Window> _win;

    public AppBridge(Window window) => _win = new(window);

    /// <summary>
    /// The window that asked and the main window: the window itself, or the preview's Owner.
    /// </summary>
    private bool TryGet(out Window w, out MainWindow main)
    {
        main = null!;
        if (!_win.TryGetTarget(out w!) || w == null)
        {
            return false;
        }
        main = (w as MainWindow ?? w.Owner as MainWindow)!;
        return main != null;
    }

    private static LocalServer? Server => (Application.Current as App)?.Server;

    public void openPreview()
    {
        if (!TryGet(out _, out var main))
        {
            return;
        }
        main.Dispatcher.Invoke(main.OpenPreviewWindow);
    }

    public void closePreview()
    {
        if (!TryGet(out _, out var main))
        {
            return;
        }
        main.Dispatcher.Invoke(main.ClosePreviewWindow);
    }

    public void sendToPreview(string payload)
    {
        if (!TryGet(out _, out var main))
        {
            return;
        }
        main.SendToPreview(payload);
    }

    public void postToMain(string payload)
    {
        if (!TryGet(out _, out var main))
        {
            return;
        }
        main.PostToMainWeb(payload);
    }

    /// <summary>
    /// Runs the script in the main web view; the window that asked gets {callbackId, result} as a
    /// string message, result being the script's value as JSON.
    /// </summary>
    public void evaluateInMain(string script, string callbackId)
    {
        if (!TryGet(out var w, out var main))
        {
            return;
        }
        _ = EvaluateAndAnswerAsync(main, w is PreviewWindow, script, callbackId);
    }

    private static async Task EvaluateAndAnswerAsync(MainWindow main, bool fromPreview, string script, string callbackId)
    {
        var result = await main.EvaluateInMainWebAsync(script);
        var message = JsonSerializer.Serialize(new { callbackId, result });
        if (fromPreview)
        {
            main.SendToPreview(message);
        }
        else
        {
            main.PostToMainWeb(message);
        }
    }

    /// <summary>
    /// Not awaited: the page learns the end from the "dndDragEnd" message DragOutService posts.
    /// </summary>
    public void startDrag(string payloadJson)
    {
        if (!TryGet(out _, out _))
        {
            return;
        }
        _ = DragOutService.StartDragAsync(payloadJson);
    }

    public bool isDragOutSupported() => DragOutService.IsSupported;

    /// <summary>
    /// The web app knows who is signed in; until it says, the server answers NeedUserInteraction.
    /// </summary>
    public void setUser(string email, bool signedIn)
    {
        var server = Server;
        if (server == null)
        {
            return;
        }
        server.EMail = email;
        server.SignedIn = signedIn;
    }

    /// <summary>
    /// The port the server took, which may be past the configured one when that was busy.
    /// </summary>
    public int ipcPort() => Server?.Port ?? 0;

    public bool isStartWithWindows() => Settings.UserSettings.StartWithWindows;

    public void setStartWithWindows(bool startWithWindows)
    {
        Settings.UserSettings.StartWithWindows = startWithWindows;
    }
}
