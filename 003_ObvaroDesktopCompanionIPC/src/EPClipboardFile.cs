using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;

namespace Obvaro.Desktop.Companion.IPC
{
	/// <summary>
	/// Streams a real file off disk. The path arrives base64-encoded (UTF-8)
	/// to avoid URL-encoding pitfalls. Bytes flow directly from the file into
	/// the HTTP response instead of being copied into memory first.
	/// </summary>
	public class EPClipboardFile : IEndPoint
	{
		public EndPointType Type => EndPointType.Get;

		public string EndPoint => "/api/clipboard/file";

		public Delegate Handler => async (HttpContext context) =>
		{
			var encoded = context.Request.Query["path"].FirstOrDefault();
			if (string.IsNullOrEmpty(encoded))
			{
				return Results.BadRequest(new { error = "Missing path parameter" });
			}

			string localPath;
			try
			{
				byte[] bytes = Convert.FromBase64String(encoded);
				localPath = Encoding.UTF8.GetString(bytes);
			}
			catch (FormatException)
			{
				return Results.BadRequest(new { error = "Path must be base64-encoded UTF-8" });
			}

			if (!File.Exists(localPath))
			{
				Log.Verbose("EPClipboardFile: file not found: " + localPath);
				return Results.NotFound(new { error = "File not found" });
			}

			try
			{
				var stream = File.OpenRead(localPath);
				var fileName = Path.GetFileName(localPath);
				await Task.CompletedTask;
				return Results.Stream(stream, "application/octet-stream", fileName, enableRangeProcessing: false);
			}
			catch (Exception e)
			{
				Log.Error($"EPClipboardFile: failed to open '{localPath}': {e.Message}", e);
				return Results.Json(new { error = e.Message }, statusCode: 500);
			}
		};
	}
}
