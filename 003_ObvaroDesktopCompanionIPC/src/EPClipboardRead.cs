/*
 * Reads the clipboard on the WPF dispatcher through DispatchAsync and returns the ClipboardReader
 * result as JSON. Any exception becomes a JSON 500.
 */
using System;
using System.Threading.Tasks;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;
namespace Obvaro.Desktop.Companion.IPC
{
	public class EPClipboardRead : IEndPoint
	{
		public EndPointType Type => EndPointType.Get;

		public string EndPoint => "/api/clipboard/read";

		public Delegate Handler => async (HttpContext _) =>
		{
			ClipboardReadResponse? result = null;
			Exception? error = null;

			await DispatchAsync(() =>
			{
				try
				{
					result = ClipboardReader.Read();
					// Must follow the read, because it replaces the set of files that
					// EPClipboardFile will serve, so only files from this read stay downloadable.
					EPClipboardFile.List(result.ExternalFiles);
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});

			if (error != null)
			{
				Log.Error("EPClipboardRead: " + error.Message, error);
				return Results.Json(new { error = error.Message }, statusCode: 500);
			}

			// Reached only when no error was set, so result holds the completed read.
			return Results.Json(result);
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
