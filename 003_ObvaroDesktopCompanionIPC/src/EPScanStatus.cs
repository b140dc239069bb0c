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
			using var doc_ = JsonDocument.Parse(json);
			var root_ = doc_.RootElement;
			// Only a JSON true counts as scanning; a missing flag, a string "true" or 1 all read
			// as idle.
			bool scanning_ = root_.TryGetProperty("isScanning", out var flag_) && flag_.ValueKind == JsonValueKind.True;
			// A stage or trigger that is absent or not a string is returned as null rather than
			// failing the request.
			string? stage_ = root_.TryGetProperty("stage", out var stage_el_) && stage_el_.ValueKind == JsonValueKind.String ? stage_el_.GetString() : null;
			string? trigger_ = root_.TryGetProperty("trigger", out var trigger_el_) && trigger_el_.ValueKind == JsonValueKind.String ? trigger_el_.GetString() : null;
			return Results.Json(new { success = true, bridgeAvailable = true, isScanning = scanning_, stage = stage_, trigger = trigger_ });
		}
		catch (JsonException ex_)
		{
			Logger.Log.Error("EPScanStatus: unexpected snapshot from web app: " + ex_.Message);
			// Unreadable output gets the same idle answer as a missing bridge, so polling clients
			// never see an error.
			return Results.Json(new { success = true, bridgeAvailable = false, isScanning = false });
		}
	};
}
