/*
 * Gives the preview window's page the same script-facing methods as the main window's bridge, so
 * one page script can drive either window. State and geometry map directly onto WPF window
 * properties through the dispatcher, while move and resize drags hand control to the system loop
 * as the main bridge does. Every docking, auto-hide, snap and control-size method does nothing;
 * dockingEdge always reports "undocked" and isAutoHide false. The window is held weakly, and calls
 * made after it is gone do nothing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

[ComVisible(true)]
public class PreviewWindowBridge
{

    private bool _resizing = false;
    private bool _moving = false;
    private readonly object _lockObj = new();
    /// <summary>
    /// Weak, so the bridge held by the web view doesn't keep a closed preview window alive.
    /// </summary>
    private readonly WeakReference<PreviewWindow> _win;
    public PreviewWindowBridge(PreviewWindow window) => _win = new(window);

    private bool TryGet(out PreviewWindow w)
       => _win.TryGetTarget(out w!) && w != null;

    private static nint GetHwnd(Window w)
        => new WindowInteropHelper(w).Handle;

    public bool isMaximized()
    {
        return TryGet(out var w) && w.WindowState == WindowState.Maximized;
    }

    public string? dockingEdge()
    {
        return "undocked";
    }

    public void close()
    {
        if (!TryGet(out var w))
        {
            return;
        }
        // Unlike the main bridge this really closes the window, which disposes its web view in
        // OnClosing.
        w.Dispatcher.Invoke(() => w.Close());
    }

    public void minimize()
    {
        if (!TryGet(out var w))
        {
            return;
        }
        w.Dispatcher.Invoke(() => w.WindowState = WindowState.Minimized);
    }

    public void maximize()
    {
        if (!TryGet(out var w))
        {
            return;
        }
        w.Dispatcher.Invoke(() => w.WindowState = WindowState.Maximized);
    }

    public void restore()
    {
        if (!TryGet(out var w))
        {
            return;
        }
        w.Dispatcher.Invoke(() => w.WindowState = WindowState.Normal);
    }

    public void resizeTo(double width, double height)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            // Non-positive values leave that dimension unchanged.
            if (width > 0)
            {
                w.Width = width;
            }

            if (height > 0)
            {
                w.Height = height;
            }
        });
    }

    public void moveTo(double x, double y)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.Left = x;
            w.Top = y;
        });
    }


    public void beginMove()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        lock (_lockObj)
        {
            if (_moving)
            {
                return;
            }
            _moving = true;
        }

        // Resolves the window again after taking the flag; if it has gone, the flag is released so
        // later calls aren't blocked forever.
        if (!TryGet(out w))
        {
            lock (_lockObj)
            {
                _moving = false;
            }
            return;
        }

        // Posting lets the script call return before the modal move loop starts.
        SynchronizationContext.Current!.Post(_ =>
        {
            var hwnd = GetHwnd(w);
            ReleaseCapture();
            // SendMessage returns only when the system drag ends, so the flag stays set for its
            // whole length.
            SendMessage(hwnd, WM_SYSCOMMAND, (IntPtr)(SC_MOVE | HT_CAPTION), IntPtr.Zero);
            lock (_lockObj)
            {
                _moving = false;
            }
        }, null);
    }


    public void beginResize(string edge)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        lock (_lockObj)
        {
            if (_resizing)
            {
                return;
            }
            _resizing = true;
        }

        if (!TryGet(out w))
        {
            lock (_lockObj)
            {
                _resizing = false;
            }
            return;
        }

        // Unknown or null edge names fall back to 8, the same as bottom-right.
        var dir = edge?.ToLowerInvariant() switch
        {
            "left" => 1,
            "right" => 2,
            "top" => 3,
            "top-left" or "topleft" => 4,
            "top-right" or "topright" => 5,
            "bottom" => 6,
            "bottom-left" or "bottomleft" => 7,
            "bottom-right" or "bottomright" => 8,
            _ => 8
        };

        SynchronizationContext.Current!.Post(_ =>
        {
            var hwnd = GetHwnd(w);
            ReleaseCapture();
            SendMessage(hwnd, WM_SYSCOMMAND, (IntPtr)(SC_SIZE | dir), IntPtr.Zero);
            lock (_lockObj)
            {
                _resizing = false;
            }
        }, null);
    }


    /// <summary>
    /// The preview window can't dock, so these keep the method set complete for shared script.
    /// </summary>
    public void dock(string edge) { } // no-op
    public void undock() { } // no-op
    public void setAutoHide(bool autoHide) { } // no-op
    public bool isAutoHide() { return false; }
    public void openSnapAssist() { } // no-op
    public void notifyControlSize(double bodyWidth, double bodyHeight, string control, double x, double y, double width, double height) { } // no-op

    public void setAlwaysOnTop(bool alwaysOnTop)
    {
        if (!TryGet(out var w))
        {
            return;
        }
        // Not saved to user settings, unlike the main bridge, so it lasts only for this window.
        w.Dispatcher.Invoke(() => w.Topmost = alwaysOnTop);
    }

    public bool isAlwaysOnTop()
    {
        return TryGet(out var w) && w.Topmost;
    }
}
