/*
 * Handles a POST that asks the app to navigate. It reads an optional JSON body for a url, an
 * optional "expansion" settings object and a settingsDirty flag, then passes them to
 * IEndPoint.Utils.navigate. An empty or whitespace body skips parsing and navigates home with the
 * defaults. Malformed JSON returns 400 without navigating.
 */
using System;
using System.IO;
using System.Text.Json;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;
namespace Obvaro.Desktop.Companion.IPC
{
	public class EPNavigate : IEndPoint
	{
		public EndPointType Type => EndPointType.Post;

		public string EndPoint => "/api/navigate";

		public Delegate Handler => async (HttpContext context) =>
		{
			using StreamReader reader = new StreamReader(context.Request.Body);

			string rawBody = await reader.ReadToEndAsync();
			// An empty url is logged as "<home>" and passed on as-is.
			string url = string.Empty;
			// Optional settings snapshot; callers that only want the URL
			// navigation omit it.
			string? settingsPayload = null;
			// Defaults to true so callers that omit it trigger a navigate.
			bool settingsDirty = true;
			if (!string.IsNullOrWhiteSpace(rawBody))
			{
				try
				{
					// Parse throws JsonException on malformed text, which the catch below turns
					// into a 400.
					using var doc = JsonDocument.Parse(rawBody);
					if (doc.RootElement.TryGetProperty("url", out var urlProp) &&
						urlProp.ValueKind == JsonValueKind.String)
					{
						url = urlProp.GetString() ?? string.Empty;
					}
					// Any non-null value is kept as raw JSON text, for example
					// {"expansion":{"a":1}} gives the payload {"a":1}.
					if (doc.RootElement.TryGetProperty("expansion", out var expProp) &&
						expProp.ValueKind != JsonValueKind.Null &&
						expProp.ValueKind != JsonValueKind.Undefined)
					{
						settingsPayload = expProp.GetRawText();
					}
					if (doc.RootElement.TryGetProperty("settingsDirty", out var dirtyProp))
					{
						// A non-boolean value such as the string "false" or 0 leaves the default
						// true in place.
						if (dirtyProp.ValueKind == JsonValueKind.True ||
							dirtyProp.ValueKind == JsonValueKind.False)
						{
							settingsDirty = dirtyProp.GetBoolean();
						}
					}
				}
				catch (JsonException jex)
				{
					Log.Error("EPNavigate: invalid JSON body: " + jex.Message);
					return Results.BadRequest(new { error = "Invalid JSON body" });
				}
			}

			Log.Info($"Received request to navigate to: {(string.IsNullOrEmpty(url) ? "<home>" : url)} (settingsDirty={settingsDirty})");
			await IEndPoint.Utils.navigate(url, settingsPayload, settingsDirty);
			return Results.Json(new
			{
				ok = true,
				navigated = url
			});
		};
	}
}
