/*
 * Reports a completed paste over a POST request by calling ClipboardReader.ReportMovePerformed on
 * the WPF dispatcher. The call's boolean is returned as reported, and any exception becomes a JSON
 * 500.
 */
using System;
using System.Threading.Tasks;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;
namespace Obvaro.Desktop.Companion.IPC
{
	public class EPClipboardReportPaste : IEndPoint
	{
		public EndPointType Type => EndPointType.Post;

		public string EndPoint => "/api/clipboard/report-paste-completed";

		public Delegate Handler => async (HttpContext _) =>
		{
			Exception? error = null;
			bool reported = false;

			await DispatchAsync(() =>
			{
				try
				{
					// Written inside the dispatched action and read only after the await, so the
					// value logged below is the dispatcher's result.
					reported = ClipboardReader.ReportMovePerformed();
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});

			if (error != null)
			{
				Log.Error("EPClipboardReportPaste: " + error.Message, error);
				return Results.Json(new { ok = false, error = error.Message }, statusCode: 500);
			}

			Log.Info($"EPClipboardReportPaste: reported={reported}");
			// ok is true whenever no exception occurred, even if reported is false.
			return Results.Json(new { ok = true, reported });
		};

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
