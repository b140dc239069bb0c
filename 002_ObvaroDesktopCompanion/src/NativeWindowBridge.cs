/*
 * Exposes the main window to page script as a COM-visible host object, so script can read window
 * state, minimize, maximize, restore, size and place it, start system-driven move and resize
 * drags, and dock it as an app bar. The window is held only weakly: each call first resolves it
 * and does nothing, or returns null or false, once it is gone. Property changes are marshalled
 * through the window's dispatcher. The drag methods post to the caller's synchronization context
 * and use lock-guarded flags, so only one move and one resize can be pending at a time.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

[ComVisible(true)]
public class NativeWindowBridge
{
    /// <summary>
    /// Set while a resize drag is pending or running; guarded by _lockObj and cleared only after
    /// the system resize loop returns.
    /// </summary>
    private bool _resizing = false;
    private bool _moving = false;
    private readonly object _lockObj = new();
    /// <summary>
    /// Weak, so the bridge held by the web view doesn't keep a closed window alive.
    /// </summary>
    private readonly WeakReference<MainWindow> _win;

    public NativeWindowBridge(MainWindow wpfWindow) => _win = new(wpfWindow);

    private bool TryGet(out MainWindow w)
      => _win.TryGetTarget(out w!) && w != null;

    private static nint GetHwnd(MainWindow w)
      => new WindowInteropHelper(w).Handle;

    public bool isMaximized()
    {
        return TryGet(out var w) && w.WindowState == WindowState.Maximized;
    }
    public string? dockingEdge()
    {
        if (TryGet(out var w))
        {
            // Returns the lowercased name of the docked edge, else "undocked".
            return w.AppBar.IsDocked ? w.AppBar.Edge.ToString().ToLower() : "undocked";
        }
        else
        {
            return null;
        }
    }

    public void close()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        // Hides rather than closes, so the window and its web view survive and can be shown again.
        w.Dispatcher.Invoke(w.Hide);
    }

    public void minimize()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.minimize();
        });
    }

    public void maximize()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.maximize();
        });
    }

    public void restore()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.restore();
        });
    }

    public void resizeTo(double width, double height)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            // Non-positive values leave that dimension unchanged, so resizeTo(0, 600) changes only
            // the height.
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
            w.Left = x; w.Top = y;
        });
    }

    //dragging the window
    public void beginMove()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        lock (_lockObj)
        {
            // A second call while a drag is pending returns at once.
            if (_moving)
            {
                return;
            }
            _moving = true;
        }

        // A docked app bar stays put; the flag is released so that a call made after undocking can
        // still start a drag.
        if (w.AppBar.IsDocked)
        {
            lock (_lockObj)
            {
                _moving = false;
            }
            return;
        }

        // Posting lets the script call return before the modal move loop starts; it needs a
        // synchronization context on the calling thread.
        SynchronizationContext.Current!.Post(_ =>
        {
            var hwnd = GetHwnd(w);
            // Releasing mouse capture and sending SC_MOVE with the caption hit-test makes Windows
            // run its own drag, as if the title bar were grabbed. SendMessage returns only when
            // that drag ends, so the flag stays set throughout.
            ReleaseCapture();
            SendMessage(hwnd, WM_SYSCOMMAND, (IntPtr)(SC_MOVE | HT_CAPTION), IntPtr.Zero);
            lock (_lockObj)
            {
                _moving = false;
            }
        }, null);
    }


    public void dock(string edge)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        // Anything other than "left" or "right", including null, docks to the right.
        var dir = edge?.ToLowerInvariant() switch
        {
            "left" => ABE_LEFT,
            "right" => ABE_RIGHT,
            _ => ABE_RIGHT
        };

        w.Dispatcher.Invoke(() =>
        {
            // Passes the current auto-hide setting, so changing edge keeps it.
            w.AppBar.Dock(dir, w.AppBar.IsAutoHide);
        });
    }

    public void undock()
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.AppBar.Undock();
        });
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

        // Edge names map to values combined with SC_SIZE to choose which border the system resize
        // loop moves; unknown or null names fall back to 8, the same as bottom-right.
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


    public void setAutoHide(bool autoHide)
    {
        if (!TryGet(out var w))
        {
            return;
        }
        w.AppBar.setAutoHide(autoHide);
    }

    public bool isAutoHide()
    {
        if (!TryGet(out var w))
        {
            return false;
        }
        return w.AppBar.isAutoHide();
    }

    public void setAlwaysOnTop(bool alwaysOnTop)
    {
        if (!TryGet(out var w))
        {
            return;
        }
        w.Topmost = alwaysOnTop;
        // Also saved to user settings so the choice persists, while isAlwaysOnTop reads the live
        // window.
        Settings.UserSettings.AlwaysOnTop = alwaysOnTop;
    }

    public bool isAlwaysOnTop()
    {
        if (!TryGet(out var w))
        {
            return false;
        }
        return w.Topmost;
    }

    public void notifyControlSize(double bodyWidth, double bodyHeight, string control, double x, double y, double width, double height)
    {
        if (!TryGet(out var w))
        {
            return;
        }

        w.Dispatcher.Invoke(() =>
        {
            w.notifyControlSize(bodyWidth, bodyHeight, control, x, y, width, height);
        });
    }
}
