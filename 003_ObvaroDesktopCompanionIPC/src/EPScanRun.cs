using System.IO;
using System.Text.Json;
using Obvaro.Desktop.Companion.Utils;
using Microsoft.AspNetCore.Http;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// POST /api/scan/run — tells the web app's device-scan automation to run, then
/// relays the outcome. The body is JSON: { "trigger": String, "scope": Object? }
/// (both optional — "Remote" and all-nodes are the defaults).
///
/// The companion never talks to the radio itself: the run is executed through the
/// WebView → web-app bridge, which reports the result back.
///
/// Responses: 200 { success: true, status } when the bridge answered;
/// 200 { success: false, message: "bridge_missing" } when the web app does not
/// expose the scan bridge; 400 on a body that is not JSON.
/// </summary>
public class EPScanRun : IEndPoint
{
	public EndPointType Type => EndPointType.Post;
	public string EndPoint => "/api/scan/run";
	public Delegate Handler => async (HttpContext context) =>
	{
		using var reader = new StreamReader(context.Request.Body);
		string body = await reader.ReadToEndAsync();

		/* The body is optional: empty means the default request (remote-triggered,
		 * every node). A body that is not JSON at all is an error. */
		string trigger = "Remote";
		// Stays null when "scope" is absent or not an object, which the log shows as "all" and the
		// bridge receives as no scope.
		string? scopeJson = null;
		if (!string.IsNullOrWhiteSpace(body))
		{
			try
			{
				using var doc = JsonDocument.Parse(body);
				if (doc.RootElement.TryGetProperty("trigger", out var triggerElement) && triggerElement.ValueKind == JsonValueKind.String)
				{
					// A "trigger" that is present but not a string is ignored, so the default
					// "Remote" stands.
					trigger = triggerElement.GetString() ?? trigger;
				}
				if (doc.RootElement.TryGetProperty("scope", out var scopeElement) && scopeElement.ValueKind == JsonValueKind.Object)
				{
					// The scope object is passed on as raw JSON text, unparsed, so fields this
					// endpoint never reads still reach the web app.
					scopeJson = scopeElement.GetRawText();
				}
			}
			catch (JsonException ex)
			{
				Logger.Log.Error("EPScanRun: invalid JSON body: " + ex.Message);
				// Only a body that fails to parse is rejected; valid JSON of any shape, such as an
				// array or a number, falls through with the defaults.
				return Results.BadRequest(new { message = "Invalid JSON body" });
			}
		}

		Logger.Log.Info($"Received request to run a scan (trigger={trigger}, scope={scopeJson ?? "all"})");
		string outcome = await IEndPoint.Utils.runScan(trigger, scopeJson);

		// The bridge reports a missing bridge through this sentinel string; any other outcome
		// counts as success and is echoed back as the status.
		if (outcome == "bridge_missing")
		{
			Logger.Log.Error("EPScanRun: hosted web app does not expose the scan bridge");
			return Results.Json(new { success = false, message = "bridge_missing" });
		}
		return Results.Json(new { success = true, status = outcome });
	};
}
