/*
 * Registers a WPF window as a Windows shell appbar docked to the left or right edge of its
 * monitor, with optional auto-hide. Attach must run before the window handle exists: it restores
 * the saved placement and hooks SourceInitialized, where the handle, message hook and callback id
 * are obtained and a saved dock edge is reapplied. Dock, Undock and the auto-hide toggles all
 * mutate one shared APPBARDATA record and pass it by ref to SHAppBarMessage, so its edge, rect and
 * lParam carry over from call to call. Auto-hide hands visibility to a timer-driven MouseTracker,
 * and Dispose writes the state back to user settings before unregistering.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

internal sealed class AppBarManager {
    private readonly Window _window;
    private HwndSource? _source;
    /// <summary>
    /// Stays zero until SourceInitialized; Dock, Undock and both auto-hide toggles return early
    /// while it is zero.
    /// </summary>
    private nint _hwnd = IntPtr.Zero;
    /// <summary>
    /// Shell notifications for this appbar arrive as this registered message id, which WndProc
    /// matches against.
    /// </summary>
    private uint _callbackMsgId;

    /// <summary>
    /// Set true in Dock whether or not ABM_NEW is actually sent; IsDocked, Edge and WndProc all
    /// gate on it.
    /// </summary>
    private bool _registered;
    private bool _autoHide;
    private uint _edge;
    private double _dockedWidth;
    /// <summary>
    /// Captured from RestoreBounds only when docking from the undocked state without auto-hide.
    /// </summary>
    private Rect _undockedPos;
    private bool _undockedMaximized;
    private MouseTracker? _tracker;
    /// <summary>
    /// cbSize is set once in the constructor, while hWnd and uCallbackMessage are set at
    /// SourceInitialized; every later shell call reuses this record.
    /// </summary>
    private APPBARDATA _abd;

    public bool IsDocked => _registered;
    public bool IsAutoHide => _autoHide;
    public double DockedWidth { set => _dockedWidth = value; }
    public bool IsMaximized { set => _undockedMaximized = value; }
    /// <summary>
    /// False while Dock or Undock run and reset in their finally blocks, so it also returns to true
    /// when Dock exits early for lack of a handle.
    /// </summary>
    public bool Ready { get; private set; } = false;
    public uint DockEdge => _edge;

    public Window Window => _window;

    /// <summary>
    /// Reads as Undocked when not registered, and for any stored edge other than ABE_LEFT or
    /// ABE_RIGHT.
    /// </summary>
    public Edge Edge {
        get {
            if (!_registered)
                return Desktop.Companion.Edge.Undocked;
            return _edge switch {
                ABE_LEFT => Desktop.Companion.Edge.Left,
                ABE_RIGHT => Desktop.Companion.Edge.Right,
                _ => Desktop.Companion.Edge.Undocked
            };
        }
    }

    public AppBarManager(Window window) {
        _window = window;
        // A saved width of zero makes Dock compute a default width from the monitor.
        _dockedWidth = Settings.UserSettings.DockedWindowWidth;
        _undockedMaximized = Settings.UserSettings.IsMaximized;
        _abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
    }

    public void Attach() {
        bool placementInitialized = false;


        // On success the restored position is checked against the monitors later, in
        // SourceInitialized, because that check needs the handle.
        if (WindowManager.Restore(_window)) {
            // Set window to maximized state
            _window.WindowState = _undockedMaximized ? WindowState.Maximized : WindowState.Normal;

            placementInitialized = true;
        }

        _window.MinHeight = 460;
        _window.MinWidth = 300;

        _window.SourceInitialized += (_, __) => {
            _hwnd = new WindowInteropHelper(_window).Handle;
            _abd.hWnd = _hwnd;
            _source = HwndSource.FromHwnd(_hwnd);
            _source.AddHook(WndProc);
            _callbackMsgId = RegisterWindowMessage("AppBarMessage_WebWindow");
            _abd.uCallbackMessage = _callbackMsgId;

            Ready = true;

            // With no saved placement the window is centred; on a 1920x1080 monitor at the origin
            // the width is min(600, 1152) = 600, the height min(680, 972) = 680, so Left is 660
            // and Top is 200.
            if (!placementInitialized) {
                var (mx, my, mw, mh) = GetMonitorBounds(_window);
                _window.Width = Math.Min(600, mw * 0.6);
                _window.Height = Math.Min(680, mh * 0.9);
                _window.Left = mx + (mw - _window.Width) / 2;
                _window.Top = my + (mh - _window.Height) / 2;
            } else {
                WindowManager.ValidateAndFixPosition(_window, _hwnd);

                // The saved dock edge is applied here, once the handle exists: Dock returns at
                // once without one.
                switch (Settings.UserSettings.Edge) {
                    case Desktop.Companion.Edge.Left:
                        DockLeft(Settings.UserSettings.AutoHide);
                        break;

                    case Desktop.Companion.Edge.Right:
                        DockRight(Settings.UserSettings.AutoHide);
                        break;
                }
            }
        };
    }

    public void DockLeft(bool autoHide = true) => Dock(ABE_LEFT, autoHide);

    public void DockRight(bool autoHide = true) => Dock(ABE_RIGHT, autoHide);

    /// <summary>
    /// The current width becomes the docked width for the next Dock call, so a resize made while
    /// docked survives undocking.
    /// </summary>
    public void Undock() {
        if (!_registered || _hwnd == IntPtr.Zero)
            return;

        try {
            Ready = false;

            _dockedWidth = _window.Width;

            // The auto-hide registration is cleared and the tracker disposed first, which stops
            // its timer.
            if (_autoHide) {
                _abd.lParam = 0;
                SHAppBarMessage(ABM_SETAUTOHIDEBAR, ref _abd);
                _autoHide = false;

                _tracker!.Dispose();
                _tracker = null;
            }

            // Remove the appbar
            SHAppBarMessage(ABM_REMOVE, ref _abd);
            _registered = false;
            _window.Topmost = false;
            _window.ResizeMode = ResizeMode.CanResize;


            // Restore window position
            if (!WindowManager.Restore(_window)) {

                // Default position
                var (mx, my, mw, mh) = GetMonitorBounds(_window);

                // Unlike Attach this fallback uses Math.Max, so on a 1920x1080 monitor the window
                // becomes 1152x648 at (100, 100), and never smaller than 800x600.
                _window.Left = mx + 100;
                _window.Top = my + 100;
                _window.Width = Math.Max(800, mw * 0.6);
                _window.Height = Math.Max(600, mh * 0.6);
            }

            // Set window to maximized state
            _window.WindowState = _undockedMaximized ? WindowState.Maximized : WindowState.Normal;

            // Update user settings
            Settings.UserSettings.Edge = Desktop.Companion.Edge.Undocked;

        } finally {
            Ready = true;
        }
    }

    /// <summary>
    /// Because the bar is already registered, ApplyAutoHide first sends ABM_REMOVE and then sets
    /// the auto-hide bar; Dock then lays the window out again.
    /// </summary>
    public void EnableAutoHide() {
        if (!_registered || _hwnd == IntPtr.Zero)
            return;

        _autoHide = true;
        ApplyAutoHide();
        Dock(_edge, _autoHide);
    }

    /// <summary>
    /// Dock then sees a registered bar without auto-hide, runs ApplyAutoHide again and sends
    /// ABM_NEW to register it as an ordinary appbar.
    /// </summary>
    public void DisableAutoHide() {
        if (!_registered || _hwnd == IntPtr.Zero)
            return;

        _autoHide = false;
        ApplyAutoHide();
        Dock(_edge, _autoHide);
    }

    public void Dock(uint edge, bool autoHide) {

        try {
            Ready = false;

            if (_hwnd == IntPtr.Zero)
                return;

            // Store edge
            _edge = edge;
            _abd.uEdge = edge;

            // Store AutoHide state
            _autoHide = autoHide;

            // Store position if undocked
            if (!_registered && !_autoHide) {
                _undockedPos = _window.RestoreBounds;
                _undockedMaximized = (_window.WindowState == WindowState.Maximized);
            }

            // Runs on the first dock or whenever auto-hide is off; an auto-hiding dock is never
            // sent ABM_NEW here and is registered only through the auto-hide message in
            // ApplyAutoHide.
            if (!_registered || !_autoHide) {

                // Apply autohide state if it changed
                if (_registered) {
                    ApplyAutoHide();
                }

                // Register AppBar if it's not registered
                _registered = true;
                if (!_autoHide) {
                    SHAppBarMessage(ABM_NEW, ref _abd);
                }
            }


            // Apply autohide state

            ApplyAutoHide();

            // Calculate size and position
            var (mx, my, mw, mh) = GetMonitorBounds(_window);

            RECT rc = new RECT {
                left = mx,
                top = my,
                right = mx + mw,
                bottom = my + mh
            };

            // With no saved width the monitor width is scaled by 0.3 and clamped: 1920 gives 576,
            // 2560 gives 768 clamped to 640, and 800 gives 240 raised to 320.
            int width = (int)(_dockedWidth != 0 ? _dockedWidth : Math.Clamp(mw * 0.3, 320, 640));

            // Any edge other than ABE_LEFT is laid out as the right edge.
            if (edge == ABE_LEFT) {
                rc.right = rc.left + width;
            } else // ABE_RIGHT
              {
                rc.left = rc.right - width;
            }

            _abd.rc = rc;

            // QUERYPOS lets the shell shrink the proposed rect around the taskbar and other
            // appbars; SETPOS reserves the result, which is then read back from _abd.rc.
            SHAppBarMessage(ABM_QUERYPOS, ref _abd);
            SHAppBarMessage(ABM_SETPOS, ref _abd);

            _window.Topmost = true;
            _window.ResizeMode = ResizeMode.NoResize;

            _window.Left = _abd.rc.left;
            _window.Top = _abd.rc.top;
            // Math.Max keeps an inverted rect from producing a negative size, which WPF rejects
            // with an exception.
            _window.Width = Math.Max(0, _abd.rc.right - _abd.rc.left);
            _window.Height = Math.Max(0, _abd.rc.bottom - _abd.rc.top);

            SHAppBarMessage(ABM_WINDOWPOSCHANGED, ref _abd);

            // Update user settings

            Settings.UserSettings.Edge = _edge switch {
                ABE_LEFT => Desktop.Companion.Edge.Left,
                ABE_RIGHT => Desktop.Companion.Edge.Right,
                _ => Desktop.Companion.Edge.Undocked
            };


        } finally {
            Ready = true;
        }
    }

    /// <summary>
    /// Uses the whole monitor rect and lParam 1 to request auto-hide or 0 to release it, then
    /// starts or stops the mouse tracker to match.
    /// </summary>
    private void ApplyAutoHide() {
        if (_hwnd == IntPtr.Zero)
            return;

        if (_registered && _autoHide)
            SHAppBarMessage(ABM_REMOVE, ref _abd);

        // The auto-hide bar covers the bounds of the current monitor
        var (mx, my, mw, mh) = GetMonitorBounds(_window);
        RECT rc = new RECT {
            left = mx,
            top = my,
            right = mx + mw,
            bottom = my + mh
        };
        _abd.rc = rc;
        _abd.lParam = _autoHide ? 1 : 0;

        // ABM_SETAUTOHIDEBAREX
        uint state = SHAppBarMessage(12u, ref _abd);

        // If SHAppBarMessage failed (returns 0), revert autoHide state
        if (_autoHide && state == 0)
            _autoHide = false;

        // Cleared so that later messages sharing _abd do not carry the auto-hide flag.
        _abd.lParam = 0;

        // The tracker is created once and reused; stop only stops tracking, and the still-running
        // timer then keeps the window visible on each tick.
        if (_autoHide) {
            // Initialize mouse tracker
            _tracker ??= new MouseTracker(this);

            _tracker.start();
        } else {
            // Stop mouse tracker
            _tracker?.stop();
        }
    }

    public void setAutoHide(bool autoHide) {
        Dock(_edge, autoHide);
    }

    public bool isAutoHide() => _autoHide;

    /// <summary>
    /// Forwards activation and position changes to the shell while registered; on ABN_POSCHANGED it
    /// re-docks at the same edge and auto-hide setting. It always returns zero.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
        if (msg == WM_ACTIVATE && _registered) {
            SHAppBarMessage(ABM_ACTIVATE, ref _abd);
        } else if (msg == WM_WINDOWPOSCHANGED && _registered) {
            SHAppBarMessage(ABM_WINDOWPOSCHANGED, ref _abd);
        } else if (_registered && msg == (int)_callbackMsgId) {
            int notify = wParam.ToInt32();
            if (notify == ABN_POSCHANGED) {
                // Re-dock to handle any desktop or other appbar sizing changes
                Dock(_edge, _autoHide);
                handled = true;
            } else if (notify == ABN_STATECHANGE) {
                // Don't change window order if taskbar visibility changes
                handled = false;
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose() {

        // Settings are written before _registered is cleared, because Edge would read Undocked
        // afterwards.
        Settings.UserSettings.Edge = Edge;
        Settings.UserSettings.DockedWindowWidth = _dockedWidth;
        Settings.UserSettings.IsMaximized = _undockedMaximized;
        Settings.UserSettings.AutoHide = _autoHide;

        if (_registered) {
            SHAppBarMessage(ABM_REMOVE, ref _abd);
            _registered = false;
        }
        // An auto-hiding bar's tracker would go on polling the mouse.
        _tracker?.Dispose();
        _tracker = null;
        _source?.RemoveHook(WndProc);
    }

    /// <summary>
    /// Returns left, top, width and height in physical pixels of the monitor nearest the window.
    /// </summary>
    public static (int, int, int, int) GetMonitorNativeBounds(Window window) {
        var hwnd = new WindowInteropHelper(window).Handle;
        var m = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var mi = new MONITORINFO();
        mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        if (!GetMonitorInfo(m, ref mi))
            throw new InvalidOperationException("Unable to retrieve monitor information.");

        return (mi.rcMonitor.left, mi.rcMonitor.top, mi.rcMonitor.right - mi.rcMonitor.left, mi.rcMonitor.bottom - mi.rcMonitor.top);
    }

    /// <summary>
    /// Same monitor lookup, converted to device-independent units and truncated to int; at 150%
    /// scaling a 2880x1620 monitor yields 1920x1080. The window needs a presentation source, or
    /// FromVisual returns null.
    /// </summary>
    public static (int, int, int, int) GetMonitorBounds(Window window) {

        // Convert monitor native bounds to device independent bounds
        var hwnd = new WindowInteropHelper(window).Handle;
        var m = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var mi = new MONITORINFO();
        mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        if (!GetMonitorInfo(m, ref mi))
            throw new InvalidOperationException("Unable to retrieve monitor information.");

        var source = PresentationSource.FromVisual(window);
        var m1 = source.CompositionTarget.TransformFromDevice;
        var p1 = new Point(mi.rcMonitor.left, mi.rcMonitor.top);
        p1 = m1.Transform(p1);
        var p2 = new Point(mi.rcMonitor.right, mi.rcMonitor.bottom);
        p2 = m1.Transform(p2);

        return ((int)p1.X, (int)p1.Y, (int)(p2.X - p1.X), (int)(p2.Y - p1.Y));
    }
}
