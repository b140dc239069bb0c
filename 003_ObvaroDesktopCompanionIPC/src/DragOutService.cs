/*
 * Exposes the drag-out and clipboard-write paths to the web front end, along with a small
 * app-control endpoint. StartDragAsync parses a JSON payload, builds a data object through
 * ClipboardBridgeFactory, then runs DoDragDrop on the WPF dispatcher thread and maps the performed
 * effect to "copy", "move" or "none". DropSource reads the static DropValid flag and DragAppHwnd,
 * which are set around each drag, to choose the cursor. EPClipboard builds the same kind of data
 * object and puts it on the clipboard on the dispatcher thread, answering with counts as JSON;
 * EPApp handles the "openwindow" action.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Text.Json;
using Obvaro.Desktop.Companion.Utils;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using static Obvaro.Desktop.Companion.Utils.Logger;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// Performs real OLE drags out of the WebView to other applications.
/// Build payload -> ClipboardBridgeFactory (same data object as the clipboard path) ->
/// DoDragDrop with a custom IDropSource, a drag image from DragImage and a no-drop cursor
/// while the cursor is over the app without a valid drop target (DropSource).
/// </summary>
public static class DragOutService {
    public static bool IsSupported => true;

    // Drop-validity/cursor state shared with DropSource.
    internal static volatile bool DropValid;
    /// <summary>
    /// Nonzero only while a drag is running; RunDragAsync sets it before DoDragDrop and clears it
    /// afterwards.
    /// </summary>
    internal static nint DragAppHwnd;

    /// <summary>
    /// These are the OLE DROPEFFECT bits; both are offered to drop targets.
    /// </summary>
    private const int DROPEFFECT_COPY = 1;
    private const int DROPEFFECT_MOVE = 2;

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")] private static extern bool IsChild(nint hWndParent, nint hWnd);
    [DllImport("ole32.dll")] private static extern int DoDragDrop(IDataObject pDataObj, IDropSource pDropSource, int dwOKEffects, out int pdwEffect);

    public static void SetDropValid(bool valid)
    {
        DropValid = valid;
    }

    /// <summary>True while the mouse cursor currently sits over the app's own window or one of its children.</summary>
    internal static bool IsCursorOverApp()
    {
        var appHwnd = DragAppHwnd;
        // With no app handle, as outside a drag, or an unreadable cursor position, the cursor
        // counts as not over the app.
        if (appHwnd is 0 || !GetCursorPos(out var pt)) return false;
        var under = WindowFromPoint(pt);
        // The IsChild check makes any child window of the app window count as well as the
        // top-level window itself.
        return under == appHwnd || IsChild(appHwnd, under);
    }

    public static async Task<string> StartDragAsync(string payloadJson)
    {
        ClipboardWritePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<ClipboardWritePayload>(payloadJson, ClipboardBridgeFactory.JsonOpts);
        }
        catch (Exception ex)
        {
            Log.Error("DragOutService: invalid payload JSON: " + ex.Message);
            // Bad JSON is reported as "none" instead of an exception, so the caller always gets a
            // result string.
            return "none";
        }

        if (payload is null || payload.Items.Count == 0)
        {
            Log.Info("DragOutService: empty payload — nothing to drag");
            return "none";
        }

        Log.Info($"DragOutService: StartDrag requested ({payload.Items.Count} item(s), op={payload.Operation})");

        ClipboardBridge bridge;
        try
        {
            (bridge, _) = await ClipboardBridgeFactory.BuildAsync(payload, false, true, IsCursorOverApp);
        }
        catch (Exception ex)
        {
            Log.Error("DragOutService: failed to build drag data object: " + ex.Message, ex);
            return "none";
        }

        int allowedEffects = DROPEFFECT_COPY | DROPEFFECT_MOVE;
        // The item names are used only to draw the drag image.
        var fileNames = payload.Items.Select(i => i.Name).ToList();
        var performed = await RunDragAsync(bridge, allowedEffects, fileNames);

        // Any other effect value, including None or combined bits, is reported as "none".
        var result = performed switch
        {
            ClipboardFormats.DropEffect.Copy => "copy",
            ClipboardFormats.DropEffect.Move => "move",
            _ => "none"
        };
        Log.Info($"DragOutService: drag finished, performed={result}");
        return result;
    }

    private static Task<ClipboardFormats.DropEffect> RunDragAsync(ClipboardBridge bridge, int allowedEffects, IReadOnlyList<string> fileNames)
    {
        // The task is completed from the dispatcher action, in the try and in the catch, so
        // awaiting callers resume whether DoDragDrop returns or throws.
        var tcs = new TaskCompletionSource<ClipboardFormats.DropEffect>();

        // DoDragDrop needs an STA thread with a message loop, so it runs on the WPF dispatcher,
        // where it blocks in a modal loop until drop or cancel.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The flag is reset for each drag so that a value from an earlier drag does not carry
            // over to the cursor feedback.
            DropValid = false;
            DragAppHwnd = TryGetAppHwnd();
            var wrapper = new DragDataObject(bridge);
            try
            {
                var dropSource = new DropSource();
                // The image is attached before DoDragDrop because the helper reads it when the
                // drag begins; any failure there is swallowed.
                DragImage.TrySet(wrapper, fileNames);

                Log.Info("DragOutService: entering DoDragDrop");
                var hr = DoDragDrop(wrapper, dropSource, allowedEffects, out var effect);
                // OLE reports the effect as an int; it is reinterpreted through uint into the
                // DropEffect enum.
                var performed = (ClipboardFormats.DropEffect)(uint)effect;
                Log.Info($"DragOutService: DoDragDrop hr=0x{hr:X8} effect={performed}");
                tcs.SetResult(performed);
            }
            catch (Exception ex)
            {
                Log.Error("DragOutService: DoDragDrop threw: " + ex.Message, ex);
                tcs.SetResult(ClipboardFormats.DropEffect.None);
            }
            finally
            {
                // Cleared before the page is notified, so IsCursorOverApp returns false once the
                // drag is over.
                DragAppHwnd = 0;
                PostDragEnd();
                wrapper.Dispose();
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Tells the page the drag has ended; every exit from DoDragDrop — drop, cancel, even a
    /// throw — lands here.
    /// </summary>
    private static void PostDragEnd()
    {
        try
        {
            // If the WebView core is not yet initialized, the null-conditional call sends nothing.
            IEndPoint.Utils.WebView.CoreWebView2?.PostWebMessageAsJson("{\"command\":\"dndDragEnd\"}");
        }
        catch (Exception ex)
        {
            Log.Verbose("DragOutService.PostDragEnd failed: " + ex.Message);
        }
    }

    /// <summary>The real app top-level window handle (the WebView's host). 0 if it can't be determined.</summary>
    private static nint TryGetAppHwnd()
    {
        try
        {
            var win = Window.GetWindow(IEndPoint.Utils.WebView);
            // Returns 0 when the WebView is not hosted in a window or when any step throws.
            return win is null ? 0 : new WindowInteropHelper(win).Handle;
        }
        catch
        {
            return 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }
}

/// <summary>
/// OLE calls these IDropSource callbacks repeatedly from inside the DoDragDrop loop.
/// </summary>
internal sealed class DropSource : IDropSource
{
    private const int S_OK = 0;
    private const int DRAGDROP_S_DROP = 0x00040100;
    private const int DRAGDROP_S_CANCEL = 0x00040101;
    private const int DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
    private static readonly nint IDC_NO = 32648; // MAKEINTRESOURCE(32648) = IDC_NO
    private const uint MK_LBUTTON = 1;

    [DllImport("user32.dll")] private static extern nint SetCursor(nint hCursor);
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint hInstance, nint lpCursorName);

    public int QueryContinueDrag(int fEscapePressed, uint grfKeyState)
    {
        // Escape is checked first, so it cancels even while the button is still held; releasing
        // the left button ends the drag with a drop.
        if (fEscapePressed != 0) return DRAGDROP_S_CANCEL;
        if ((grfKeyState & MK_LBUTTON) == 0) return DRAGDROP_S_DROP;
        return S_OK;
    }

    public int GiveFeedback(uint dwEffect)
    {
        // Show the no-drop cursor while over the app without a valid drop target;
        // otherwise let OLE use its default cursors.
        if (!DragOutService.DropValid && DragOutService.IsCursorOverApp())
        {
            // Returning S_OK after setting the cursor tells OLE not to replace it with its own.
            SetCursor(LoadCursor(0, IDC_NO));
            return S_OK;
        }
        return DRAGDROP_S_USEDEFAULTCURSORS;
    }
}

/// <summary>
/// Handles the POST that writes a payload to the system clipboard.
/// </summary>
public class EPClipboard : IEndPoint
{
    public EndPointType Type => EndPointType.Post;
    public string EndPoint => "/api/clipboard/write";

    public Delegate Handler => async Task<IResult> (HttpContext context) =>
    {
        using var reader = new StreamReader(context.Request.Body);
        var body = await reader.ReadToEndAsync();

        ClipboardWritePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<ClipboardWritePayload>(body, ClipboardBridgeFactory.JsonOpts);
        }
        catch (JsonException ex)
        {
            Log.Error("EPClipboard: invalid JSON body: " + ex.Message);
            return Results.BadRequest(new { error = "Invalid JSON body" });
        }

        if (payload is null || payload.Items.Count == 0)
            return Results.BadRequest(new { error = "Empty clipboard payload" });

        ClipboardBridge bridge;
        BridgeBuildResult result;
        try
        {
            (bridge, result) = await ClipboardBridgeFactory.BuildAsync(payload, true, true, null);
        }
        catch (Exception ex)
        {
            Log.Error("EPClipboard: failed to build clipboard data object: " + ex.Message, ex);
            return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
        }

        // The action catches its own exceptions and stores them here, so the handler can turn them
        // into a 500 response.
        Exception? error = null;
        await DispatchAsync(() =>
        {
            try
            {
                Log.Info($"EPClipboard: thread={Environment.CurrentManagedThreadId} apt={System.Threading.Thread.CurrentThread.GetApartmentState()} calling OleSetClipboard (mode={result.Mode}, {result.Count} top-level / {result.Files} files)");
                var hr = ClipboardFormats.OleSetClipboard(bridge);
                Log.Info($"EPClipboard: OleSetClipboard returned HR=0x{hr:X8}");
                if (hr != 0)
                    throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"OleSetClipboard failed (HR=0x{hr:X8})");
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });

        if (error is not null)
        {
            Log.Error("EPClipboard: OleSetClipboard failed: " + error.Message, error);
            return Results.Json(new { ok = false, error = error.Message }, statusCode: 500);
        }

        // On success the counts and mode from the build result are echoed to the caller.
        return Results.Json(new { ok = true, items = result.Count, files = result.Files, failures = result.Failures, mode = result.Mode });
    };

    /// <summary>
    /// OleSetClipboard must run on an STA thread, so the action runs on the WPF dispatcher
    /// thread; the returned task completes once it has run.
    /// </summary>
    private static Task DispatchAsync(Action action)
    {
        // The task completes once the action has run on the dispatcher, faulting if the action
        // throws.
        var tcs = new TaskCompletionSource();
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }
}

public class EPApp : IEndPoint
{
    public EndPointType Type => EndPointType.Get;
    /// <summary>
    /// A catch-all route parameter, so the whole remaining path becomes the action.
    /// </summary>
    public string EndPoint => "/api/app/{*action}";
    public bool AllowAnonymous => true;

    public Delegate Handler => (string action) =>
    {
        Log.Info("Received request for app: " + action);
        if (string.IsNullOrEmpty(action))
            return Results.BadRequest(new { error = "action is required" });

        if (IEndPoint.App == null)
            return Results.BadRequest(new { error = "app is not available" });

        // Only "openwindow" is recognized; any other action gets a 400 response.
        if (action == "openwindow")
        {
            // Invoke is synchronous, so the request waits until ShowWindow has run on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IEndPoint.App.ShowWindow();
            });
            return Results.Ok(new { result = "window opened" });
        }
        return Results.BadRequest(new { error = "unknown action" });
    };
}
