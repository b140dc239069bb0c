/*
 * Clears the clipboard over a POST request, but only when ClipboardReader.ReadOrigin reports
 * "internal". The clipboard work runs on the WPF dispatcher through DispatchAsync. Failures are
 * captured inside the action and returned as a JSON 500.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;
namespace Obvaro.Desktop.Companion.IPC
{
	public class EPClipboardClear : IEndPoint
	{
		public EndPointType Type => EndPointType.Post;

		public string EndPoint => "/api/clipboard/clear";

		public Delegate Handler => async (HttpContext _) =>
		{
			Exception? error = null;
			// Stays false when the origin check returns early, so the reply is then ok with
			// cleared false.
			bool cleared = false;

			await DispatchAsync(() =>
			{
				try
				{
					// Only clear content we ourselves put on the clipboard. If
					// some external app (Explorer, another browser window)
					// currently owns it, "releasing the clipboard" would nuke
					// files/text the user actually wants to paste.
					if (ClipboardReader.ReadOrigin() != "internal")
					{
						return;
					}

					int hr = ClipboardFormats.OleSetClipboard(null);
					if (hr != 0)
					{
						// GetExceptionForHR returns null for non-negative codes, so an hr of 1
						// falls back to the message "HR=0x00000001".
						throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"OleSetClipboard(null) failed (HR=0x{hr:X8})");
					}

					cleared = true;
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});

			if (error != null)
			{
				Log.Error("EPClipboardClear: " + error.Message, error);
				return Results.Json(new { ok = false, error = error.Message }, statusCode: 500);
			}

			Log.Info($"EPClipboardClear: cleared={cleared}");
			return Results.Json(new { ok = true, cleared });
		};

		/// <summary>
		/// Runs the action on the application dispatcher and completes the returned task once it
		/// finishes or throws.
		/// </summary>
		private static Task DispatchAsync(Action action)
		{
			TaskCompletionSource tcs = new TaskCompletionSource();
			System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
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
}
