using System.Runtime.InteropServices;
using System.Windows;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.NativeMethods;

namespace Obvaro.Desktop.Companion;

/// <summary>
/// Keeps the free-floating window's bounds in the user settings.
/// </summary>
internal static class WindowManager
{
    /// <summary>
    /// Applies the saved bounds; false when none were saved.
    /// </summary>
    public static bool Restore(Window window)
    {
        var placement = Settings.UserSettings.Placement;
        if (placement.Width <= 0 || placement.Height <= 0)
        {
            return false;
        }
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = placement.Left;
        window.Top = placement.Top;
        window.Width = placement.Width;
        window.Height = placement.Height;
        return true;
    }

    /// <summary>
    /// Stores the normal bounds, which a maximized window still reports as its restore bounds.
    /// </summary>
    public static void Save(Window window)
    {
        var bounds = window.RestoreBounds;
        // Empty until the window has been shown.
        if (bounds.IsEmpty)
        {
            return;
        }
        Settings.UserSettings.Placement = new WindowPlacementData
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
        };
        Settings.UserSettings.save();
    }

    /// <summary>
    /// Bounds saved on a monitor that is gone would leave the window where nobody sees it: such a
    /// window is centred on the nearest monitor's work area, shrunk to fit.
    /// </summary>
    public static void ValidateAndFixPosition(Window window, nint hwnd)
    {
        if (MonitorFromWindow(hwnd, MONITOR_DEFAULTTONULL) != 0)
        {
            return;
        }

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        var source = PresentationSource.FromVisual(window);
        if (source?.CompositionTarget == null || !GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
        {
            return;
        }

        // The work area is in device pixels, the window in device-independent units.
        var fromDevice = source.CompositionTarget.TransformFromDevice;
        var work = new Rect(
            fromDevice.Transform(new Point(info.rcWork.left, info.rcWork.top)),
            fromDevice.Transform(new Point(info.rcWork.right, info.rcWork.bottom)));

        window.Width = Math.Min(window.Width, work.Width);
        window.Height = Math.Min(window.Height, work.Height);
        window.Left = work.Left + (work.Width - window.Width) / 2;
        window.Top = work.Top + (work.Height - window.Height) / 2;
    }
}
