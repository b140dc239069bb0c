using System;
using System.Collections.Generic;
using System.Linq;
using Obvaro.Desktop.Companion.Utils;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;

namespace Obvaro.Desktop.Companion.IPC
{
	public class EPFileType : IEndPoint
	{
		// Reserved sentinel extensions that aren't real file extensions.
		// Routed before the registry lookup so it always succeeds.
		private static readonly Dictionary<string, Func<string>> ReservedIcons = new()
		{
			["__folder__"] = () => FileTypeInfo.GetFolderIconBase64Png(false),
			["__folder_open__"] = () => FileTypeInfo.GetFolderIconBase64Png(true),
			["__document__"] = FileTypeInfo.GetGenericDocumentIconBase64Png,
		};

		public EndPointType Type => EndPointType.Get;

		public string EndPoint => "/api/filetype/{ext}";

		/// <summary>
		/// ext is the route segment. An empty or whitespace value gets a 400 before any lookup.
		/// </summary>
		public Delegate Handler => (string ext) =>
		{
			if (string.IsNullOrWhiteSpace(ext))
			{
				return Results.BadRequest(new { error = "ext is required" });
			}

			try
			{
				// The dictionary uses the default ordinal, case-sensitive comparer. "__FOLDER__"
				// is not reserved and goes to the registry query.
				if (ReservedIcons.TryGetValue(ext, out var reservedQuery))
				{
					// Only reserved responses carry isReserved. Normal responses omit the field.
					return Results.Json(new
					{
						extension = ext,
						registered = false,
						iconBase64Png = reservedQuery(),
						openHandlers = Array.Empty<object>(),
						isReserved = true,
					});
				}

				FileTypeInfo info = FileTypeInfo.Query(ext);
				// A type with no open handler can't be opened. A handler entry
				// without an open command string still counts.
				bool hasOpenHandler =
					info.IsRegistered &&
					(!string.IsNullOrEmpty(info.OpenCommand) || info.OpenHandlers.Count > 0);

				// Surface just the recommended / default subset so the client
				// doesn't have to filter.
				var recommendedHandlers = info.OpenHandlers
					.Where(h => h.IsRecommended || h.IsDefault)
					.Select(h => new
					{
						name = h.Name,
						uiName = h.UIName,
						icon = h.IconBase64Png,
						isDefault = h.IsDefault,
					})
					.ToArray();

				// registered reports hasOpenHandler, not IsRegistered, so a registered type with
				// no way to open it shows false.
				return Results.Json(new
				{
					extension = info.Extension,
					registered = hasOpenHandler,
					iconBase64Png = info.IconBase64Png,
					openHandlers = recommendedHandlers,
				});
			}
			catch (Exception ex)
			{
				Log.Error($"EPFileType: query for '{ext}' failed: {ex.Message}", ex);
				// A failed query still answers 200 with the same shape as an unregistered type, so
				// the client sees no error status.
				return Results.Json(new
				{
					extension = ext,
					registered = false,
					iconBase64Png = (string?)null,
					openHandlers = Array.Empty<object>(),
				});
			}
		};
	}
}
