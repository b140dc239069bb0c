using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// Tracks mouse position relative to a window or screen edge and shows/hides the window
/// when the mouse enters/leaves a tracking area.
/// </summary>
internal sealed class MouseTracker : IDisposable {
    private AppBarManager _appbar;
    private bool          _tracking;
    private Timer?        _timer;

    // Class methods

    private static bool PtInRect(POINT pt, RECT rc) => pt.X >= rc.left && pt.X <= rc.right && pt.Y >= rc.top && pt.Y <= rc.bottom;
    private static bool PtInRect(Point pt, RECT rc) => pt.X >= rc.left && pt.X <= rc.right && pt.Y >= rc.top && pt.Y <= rc.bottom;

    /// <summary>
    /// The timer first fires after one system hover interval and then repeats at that interval.
    /// Callbacks run on a thread-pool thread, so the window must never be touched directly from
    /// them.
    /// </summary>
    public MouseTracker(AppBarManager appbar) {
        _appbar = appbar;

        // Initialize mouse tracker
        _timer = new Timer(OnTimerTick, null, SystemParameters.MouseHoverTime, SystemParameters.MouseHoverTime);
        _appbar.Window.Closing += OnWindowClosing;
    }

    public void start() {
        _tracking = true;
    }

    public void stop() {
        _tracking = false;
    }

    private void show(bool show) {
        _appbar.Window.Visibility = show ? Visibility.Visible : Visibility.Hidden;
    }

    public void Dispose() {
        _timer?.Dispose();
    }

    /// <summary>
    /// Window access is marshalled to the UI thread with Dispatcher.Invoke. While tracking is
    /// stopped, each tick forces the window visible, so a stopped tracker cannot leave the window
    /// hidden.
    /// </summary>
    private void OnTimerTick(object? s) {
        if (_tracking)
            _appbar.Window.Dispatcher.Invoke(UpdateVisibility);
        else
            _appbar.Window.Dispatcher.Invoke(RestoreWindow);
    }

    /// <summary>
    /// Builds a hover strip along the docked monitor edge. For example, a monitor spanning 0..1920
    /// with a hover width of 4 gives a left strip of 0..4 or a right strip of 1916..1920.
    /// </summary>
    private void UpdateVisibility() {
        var m0 = AppBarManager.GetMonitorBounds(_appbar.Window);
        RECT m = new();
        m.left = m0.Item1;
        m.top = m0.Item2;
        m.right = m0.Item1 + m0.Item3;
        m.bottom = m0.Item2 + m0.Item4;


        // The mouse hover point m depends on our dock edge
        switch (_appbar.Edge) {
            case Edge.Left:
                m.right = m.left + (int)SystemParameters.MouseHoverWidth;
                break;
            case Edge.Right:
                m.left = m.right - (int)SystemParameters.MouseHoverWidth;
                break;
        }

        POINT p = new();
        GetCursorPos(ref p);
        var source = PresentationSource.FromVisual(_appbar.Window);
        var pos = new Point(p.X, p.Y);
        // GetCursorPos returns device pixels. The point is converted to device-independent units
        // so it matches the window and monitor rectangles, which are both in WPF units.
        pos = source.CompositionTarget.TransformFromDevice.Transform(pos);


        if (_appbar.Window.Visibility == Visibility.Visible) {
            // Check if the mouse moved away from the window, and in this case, instantly hide the window
            RECT w = new();
            // The window rectangle comes from WPF Left/Top/Width/Height, truncated to whole units.
            w.left = (int)_appbar.Window.Left;
            w.top = (int)_appbar.Window.Top;
            w.bottom = w.top + (int)_appbar.Window.Height;
            w.right = w.left + (int)_appbar.Window.Width;

            // Hide only when the pointer is outside both the window and the hover strip. A pointer
            // resting in the strip keeps the window shown.
            if (!PtInRect(pos, w) && !PtInRect(pos, m))
                show(false);

        } else {
            // Check if mouse moved to left edge of screen, and show window again
            if (PtInRect(pos, m))
                show(true);
        }
    }

    private void RestoreWindow() {
        show(true);
    }

    /// <summary>
    /// Disposing here stops further ticks from calling Invoke on a closing window. Dispose later
    /// still works because it uses a null-conditional call.
    /// </summary>
    private void OnWindowClosing(object? s, CancelEventArgs e) {
        _timer!.Dispose();
        _timer = null;
    }
}
