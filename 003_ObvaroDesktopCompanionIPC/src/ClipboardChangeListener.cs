/*
 * Creates an invisible message-only window through HwndSource and registers it as a clipboard
 * format listener, so each clipboard change arrives as WM_CLIPBOARDUPDATE in WndProc. WndProc
 * reads the clipboard origin and publishes it as a "clipboard:changed" notification. Start must
 * run before any notification arrives, and Dispose unregisters the listener before removing the
 * hook and releasing the window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Obvaro.Desktop.Companion.Utils;

namespace Obvaro.Desktop.Companion.IPC
{
    public class ClipboardChangeListener : IDisposable
    {
        private HwndSource? _source;
        /// <summary>
        /// Passing this as ParentWindow makes the window message-only: it is never shown and gets
        /// no broadcast messages, only those sent to it.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        public void Start()
        {
            // A second Start call returns here, so an instance holds at most one window and one
            // listener.
            if (_source != null) return;
            var parameters = new HwndSourceParameters("ObvaroClipboardListener")
            {
                ParentWindow = HWND_MESSAGE,
                WindowClassStyle = 0,
                WindowStyle = 0,
                ExtendedWindowStyle = 0,
                PositionX = 0,
                PositionY = 0,
                Width = 0,
                Height = 0,
            };
            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);

            if (!ClipboardFormats.AddClipboardFormatListener(_source.Handle))
            {
                Logger.Log.Error("ClipboardChangeListener: AddClipboardFormatListener failed");
                return;
            }
            Logger.Log.Info("ClipboardChangeListener: registered");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ClipboardFormats.WM_CLIPBOARDUPDATE)
            {
                // Exceptions are logged here so none escapes from the hook into the dispatcher's
                // message loop.
                try
                {
                    var origin = ClipboardReader.ReadOrigin();
                    NotificationBridge.Publish("clipboard:changed", new { origin });
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("ClipboardChangeListener: publish failed: " + ex.Message, ex);
                }
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_source != null)
            {
                ClipboardFormats.RemoveClipboardFormatListener(_source.Handle);
                _source.RemoveHook(WndProc);
                _source.Dispose();
                _source = null;
            }
        }
    }
}
