using System.Text.Json;
using Obvaro.Desktop.Companion.Utils;
using Microsoft.AspNetCore.Http;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// POST /api/settings/refresh — asks the web app to reload its automation settings.
///
/// The hosted web UI owns persistence, so the companion tells the web view to re-run
/// its own load (`__do__refreshSettings`).
///
/// Responses: 200 { success: true } on refresh; 200 { success: false,
/// message: "bridge_missing" } when the web app does not accept the request.
/// </summary>
public class EPSettingsRefresh : IEndPoint
{
	public EndPointType Type => EndPointType.Post;
	public string EndPoint => "/api/settings/refresh";
	public Delegate Handler => async () =>
	{
		Logger.Log.Info("Received request to refresh automation settings");

		// The script result arrives JSON-encoded, so it is decoded to a plain string; a JSON null
		// becomes "bridge_missing".
		string outcome = JsonSerializer.Deserialize<string>(await IEndPoint.Utils.executeWithResult("__do__refreshSettings();")) ?? "bridge_missing";
		// Any answer other than exactly "accepted" is reported as a missing bridge, including
		// unexpected strings.
		if (outcome != "accepted")
		{
			Logger.Log.Error("EPSettingsRefresh: hosted web app does not expose the refresh bridge");
			return Results.Json(new { success = false, message = "bridge_missing" });
		}
		return Results.Json(new { success = true });
	};
}
