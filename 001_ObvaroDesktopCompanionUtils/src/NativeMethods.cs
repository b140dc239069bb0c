/*
 * Declares the Win32 structures, constants and imports that the window code passes to shell32,
 * user32 and dwmapi. The structures use sequential layout so their fields line up with the native
 * ones in order. Structures with a cbSize field need it set to their marshalled size before the
 * call, as WindowManager does for MONITORINFO.
 */
using System.Runtime.InteropServices;

namespace Obvaro.Desktop.Companion.Utils
{
    /// <summary>
    /// Win32 declarations shared by the window classes: the shell app bar, monitors, the cursor,
    /// window messages and DWM attributes.
    /// </summary>
    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            /// <summary>
            /// Right minus left: a RECT with left 100 and right 300 is 200 wide, and nothing stops
            /// a negative result when the edges are reversed.
            /// </summary>
            public int Width => right - left;
            public int Height => bottom - top;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            /// <summary>
            /// Must hold the marshalled size of APPBARDATA before each SHAppBarMessage call.
            /// </summary>
            public int cbSize;
            public nint hWnd;
            /// <summary>
            /// The message the shell sends the app bar's window for notifications such as
            /// ABN_POSCHANGED; a value from RegisterWindowMessage keeps it apart from other
            /// messages.
            /// </summary>
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public nint lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            /// <summary>
            /// The monitor less the taskbar and app bars, in device pixels; WindowManager converts
            /// it to device-independent units before use.
            /// </summary>
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            /// <summary>
            /// The layout that WM_GETMINMAXINFO's lParam points to; ptMaxSize and ptMaxPosition set
            /// a maximized window's bounds.
            /// </summary>
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        public enum DWM_WINDOW_CORNER_PREFERENCE
        {
            DWMWCP_DEFAULT = 0,
            DWMWCP_DONOTROUND = 1,
            DWMWCP_ROUND = 2,
            DWMWCP_ROUNDSMALL = 3
        }

        /// <summary>
        /// DwmSetWindowAttribute takes a DWM_WINDOW_CORNER_PREFERENCE by reference, so the corner
        /// preference is the only attribute its import can set.
        /// </summary>
        public enum DWMWINDOWATTRIBUTE
        {
            DWMWA_WINDOW_CORNER_PREFERENCE = 33
        }

        public const uint ABM_NEW = 0;
        public const uint ABM_REMOVE = 1;
        public const uint ABM_QUERYPOS = 2;
        public const uint ABM_SETPOS = 3;
        public const uint ABM_ACTIVATE = 6;
        public const uint ABM_SETAUTOHIDEBAR = 8;
        public const uint ABM_WINDOWPOSCHANGED = 9;
        /// <summary>
        /// Only the left and right edges are declared, as Edge docks to no other.
        /// </summary>
        public const uint ABE_LEFT = 0;
        public const uint ABE_RIGHT = 2;
        /// <summary>
        /// With DEFAULTTONULL, MonitorFromWindow gives zero for a window on no monitor, which
        /// WindowManager uses to spot a lost window; DEFAULTTONEAREST always gives one.
        /// </summary>
        public const uint MONITOR_DEFAULTTONULL = 0;
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_SHOWWINDOW = 0x0040;
        public const int WS_CHILD = 0x40000000;
        public const int WS_VISIBLE = 0x10000000;
        public const int WS_CLIPSIBLINGS = 0x04000000;
        /// <summary>
        /// Zero puts the window at the top of the Z order, which keeps ControlOverlay above the web
        /// view.
        /// </summary>
        public static readonly nint HWND_TOP = 0;

        /// <summary>
        /// These arrive in wParam of the app bar's callback message.
        /// </summary>
        public const int ABN_STATECHANGE = 0;
        public const int ABN_POSCHANGED = 1;
        public const int WM_ACTIVATE = 0x0006;
        public const int WM_WINDOWPOSCHANGED = 0x0047;
        public const int WM_GETMINMAXINFO = 0x0024;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MOVE = 0xF010;
        public const int SC_SIZE = 0xF000;
        /// <summary>
        /// Sent as wParam of WM_NCLBUTTONDOWN, it makes the system treat the press as one on the
        /// caption.
        /// </summary>
        public const int HT_CAPTION = 2;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCLBUTTONUP = 0x00A2;

        [DllImport("shell32.dll")]
        public static extern uint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(ref POINT lpPoint);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Position and size are in device pixels, not WPF units.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(nint hwnd, DWMWINDOWATTRIBUTE attribute, ref DWM_WINDOW_CORNER_PREFERENCE pvAttribute, int cbAttribute);
    }
}
