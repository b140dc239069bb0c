using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// A transparent child window kept over a caption button that the page draws itself. The web
/// view's own window takes every mouse message, so Windows would never learn where the button is:
/// this window answers WM_NCHITTEST with the button's hit-test code (HTMAXBUTTON shows the snap
/// layouts on hover), and a click on it maximizes or restores the window.
/// </summary>
internal sealed class ControlOverlay : IDisposable
{
    private readonly Window _window;
    private readonly int _hitTestCode;
    private HwndSource? _source;
    private double _maxButtonWidth;
    private double _maxButtonX;
    // Zero until the page reports the button's bounds, so the overlay covers nothing before then.
    private double _maxButtonBottom;

    public ControlOverlay(Window window, string controlName, int hitTestCode)
    {
        _window = window;
        _hitTestCode = hitTestCode;
        ControlName = controlName;

        var parameters = new HwndSourceParameters("ObvaroControlOverlay")
        {
            ParentWindow = new WindowInteropHelper(window).Handle,
            WindowStyle = WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
            // A layered child window shows what lies below it, yet takes the mouse wherever its
            // pixels are not fully transparent.
            UsesPerPixelTransparency = true,
            Width = 0,
            Height = 0,
        };
        _source = new HwndSource(parameters)
        {
            RootVisual = new Border { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) }
        };
        _source.AddHook(WndProc);
        _window.SizeChanged += OnWindowSizeChanged;
    }

    public string ControlName { get; }

    public double MaxButtonWidth
    {
        get => _maxButtonWidth;
        set { _maxButtonWidth = value; Reposition(); }
    }

    public double MaxButtonX
    {
        get => _maxButtonX;
        set { _maxButtonX = value; Reposition(); }
    }

    /// <summary>
    /// The button's bounds in window units: its width, its left edge and its bottom edge, the top
    /// being the window's.
    /// </summary>
    public void UpdateControlButtonBounds(double width, double x, double bottom)
    {
        _maxButtonWidth = width;
        _maxButtonX = x;
        _maxButtonBottom = bottom;
        Reposition();
    }

    // Layout may raise the web view's window over this one, so each resize puts it back on top.
    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => Reposition();

    private void Reposition()
    {
        if (_source?.CompositionTarget == null)
        {
            return;
        }
        var toDevice = _source.CompositionTarget.TransformToDevice;
        var topLeft = toDevice.Transform(new Point(_maxButtonX, 0));
        var bottomRight = toDevice.Transform(new Point(_maxButtonX + _maxButtonWidth, _maxButtonBottom));
        SetWindowPos(_source.Handle, HWND_TOP, (int)topLeft.X, (int)topLeft.Y,
            (int)(bottomRight.X - topLeft.X), (int)(bottomRight.Y - topLeft.Y), SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_NCHITTEST:
                handled = true;
                return _hitTestCode;
            case WM_NCLBUTTONDOWN:
                // Swallowed: the default handling would track a caption button this child window
                // doesn't have. The click acts on release, as a caption button does.
                handled = true;
                break;
            case WM_NCLBUTTONUP:
                _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        _window.SizeChanged -= OnWindowSizeChanged;
        if (_source != null)
        {
            _source.RemoveHook(WndProc);
            _source.Dispose();
            _source = null;
        }
    }
}
