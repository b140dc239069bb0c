using System.Text.Json;
using Obvaro.Desktop.Companion.Utils;
using Microsoft.AspNetCore.Http;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// GET /api/scan/status — whether a device scan is in progress, read from the web
/// app (the same bridge mechanism as /api/settings/refresh).
///
/// If the web app does not expose the scan bridge, or its answer cannot be read,
/// this reports { bridgeAvailable: false } rather than failing, so a polling client
/// simply shows "not scanning" instead of treating it as an error.
/// </summary>
public class EPScanStatus : IEndPoint
{
	public EndPointType Type => EndPointType.Get;
	public string EndPoint => "/api/scan/status";
	public Delegate Handler => async () =>
	{
		string json = await IEndPoint.Utils.scanStatus();

		/* No bridge or no value: report the scanner as idle with an explicit flag
		 * the caller can act on. */
		if (string.IsNullOrWhiteSpace(json) || json == "null")
		{
			return Results.Json(new { success = true, bridgeAvailable = false, isScanning = false });
		}

		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// Only a JSON true counts as scanning; a missing flag, a string "true" or 1 all read
			// as idle.
			bool scanning = root.TryGetProperty("isScanning", out var flag) && flag.ValueKind == JsonValueKind.True;
			// A stage or trigger that is absent or not a string is returned as null rather than
			// failing the request.
			string? stage = root.TryGetProperty("stage", out var stageElement) && stageElement.ValueKind == JsonValueKind.String ? stageElement.GetString() : null;
			string? trigger = root.TryGetProperty("trigger", out var triggerElement) && triggerElement.ValueKind == JsonValueKind.String ? triggerElement.GetString() : null;
			return Results.Json(new { success = true, bridgeAvailable = true, isScanning = scanning, stage, trigger });
		}
		catch (JsonException ex)
		{
			Logger.Log.Error("EPScanStatus: unexpected snapshot from web app: " + ex.Message);
			// Unreadable output gets the same idle answer as a missing bridge, so polling clients
			// never see an error.
			return Results.Json(new { success = true, bridgeAvailable = false, isScanning = false });
		}
	};
}
