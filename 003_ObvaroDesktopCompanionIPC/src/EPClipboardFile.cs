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
	/// Streams a file that the clipboard holds, as the last clipboard read listed it. The path
	/// arrives base64-encoded (UTF-8) to avoid URL-encoding pitfalls. Bytes flow directly from the
	/// file into the HTTP response instead of being copied into memory first.
	/// </summary>
	public class EPClipboardFile : IEndPoint
	{
		/// <summary>
		/// The files of the last clipboard read; any other file on disk is refused. Each read
		/// replaces the whole set, so files no longer on the clipboard drop out.
		/// </summary>
		private static volatile HashSet<string> _listedFiles = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A null list gives an empty set, and directories are left out. The field gets a whole new
		/// set, so readers see either the old set or the new one, never a half-built one.
		/// </summary>
		internal static void List(List<ClipboardExternalFile>? files)
		{
			_listedFiles = (files ?? []).Where(f => !f.IsDirectory).Select(f => f.LocalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
		}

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
				// Only malformed base64 reaches the catch. UTF8.GetString replaces invalid byte
				// sequences and does not throw.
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

			// This is an exact, case-insensitive string match with no path normalization. A
			// different spelling of the same file, such as a relative path, is refused.
			if (!_listedFiles.Contains(localPath))
			{
				return Results.Json(new { error = "File is not on the clipboard" }, statusCode: 403);
			}

			try
			{
				// The result takes the stream and disposes it after writing. With range processing
				// off, the whole file is always sent.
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
