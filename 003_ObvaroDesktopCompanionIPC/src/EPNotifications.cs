using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using static Obvaro.Desktop.Companion.Utils.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Obvaro.Desktop.Companion.IPC
{
	public class EPNotifications : IEndPoint
	{
		private readonly LocalServer _server;

		public EPNotifications(LocalServer server)
		{
			_server = server;
		}

		public EndPointType Type => EndPointType.WebSocket;

		public string EndPoint => "/api/notifications";

		/// <summary>
		/// Order matters: the WebSocket check and token check set a status code before
		/// AcceptWebSocketAsync. After accepting, a 400 or 401 can no longer be sent.
		/// </summary>
		public Delegate Handler => async (HttpContext context) =>
		{
			if (!context.WebSockets.IsWebSocketRequest)
			{
				context.Response.StatusCode = 400;
				await context.Response.WriteAsJsonAsync(new { error = "WebSocket required" });
				return;
			}

			// Verify a valid signed session token in ?token=... before the
			// WebSocket is accepted; anything else gets a 401.
			string? queryToken = context.Request.Query["token"].FirstOrDefault();
			if (string.IsNullOrEmpty(queryToken))
			{
				Log.Error("EPNotifications: rejected connection — token query param missing");
				context.Response.StatusCode = 401;
				return;
			}

			if (!_server.VerifySessionTokenDiag(queryToken, out string diag))
			{
				// Log only the session-id segment before the dot, never the
				// rest of the token.
				int idx = queryToken.IndexOf('.');
				// A token that starts with a dot or has no dot logs "<no-dot>", so nothing from it
				// is written to the log.
				string maskedPrefix = idx > 0 ? queryToken.Substring(0, idx) : "<no-dot>";
				string knownIds = string.Join(",", _server.GetSessionIds());
				Log.Error($"EPNotifications: rejected connection — reason={diag} clientSid={maskedPrefix} knownSids=[{knownIds}]");
				context.Response.StatusCode = 401;
				return;
			}

			// Link the request-abort token with host shutdown so the receive
			// loop also ends when the host is stopping.
			WebSocket? ws = null;
			try
			{
				ws = await context.WebSockets.AcceptWebSocketAsync();
				var socketId = Guid.NewGuid();
				// The same id keys both registries. The inner finally removes it from both,
				// whatever ends the loop.
				NotificationBridge.RegisterSocket(socketId, ws);
				_server.WebSocketConnections[socketId.ToString()] = ws;
				Log.Verbose($"EPNotifications: client {socketId} connected");

				var hostLifetime = context.RequestServices.GetService<IHostApplicationLifetime>();
				using var linkedCts = hostLifetime != null
					? CancellationTokenSource.CreateLinkedTokenSource(
						context.RequestAborted,
						hostLifetime.ApplicationStopping)
					: CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
				try
				{
					var cancel = linkedCts.Token;
					// Incoming data is read and dropped, and the loop only watches for close or
					// cancellation. Messages larger than 1024 bytes arrive in several reads and
					// are dropped too.
					var buf = new byte[1024];
					while (ws.State == WebSocketState.Open && !cancel.IsCancellationRequested)
					{
						WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cancel);
						if (result.MessageType == WebSocketMessageType.Close)
						{
							// Complete the close handshake with the client.
							await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closed", CancellationToken.None);
							break;
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Expected when the request aborts or the host is stopping.
					Log.Verbose($"EPNotifications: client {socketId} cancelled (host shutting down)");
				}
				catch (WebSocketException ex)
				{
					// Client gone without a close handshake.
					Log.Verbose($"EPNotifications: client {socketId} disconnected: {ex.Message}");
				}
				catch (Exception ex)
				{
					Log.Error($"EPNotifications: client {socketId} unexpected error: {ex.Message}", ex);
				}
				finally
				{
					NotificationBridge.UnregisterSocket(socketId);
					_server.WebSocketConnections.TryRemove(socketId.ToString(), out _);
					Log.Verbose($"EPNotifications: client {socketId} disconnected");
				}
			}
			finally
			{
				// This runs even if accept or registration throws. ws stays null when accept
				// itself failed.
				ws?.Dispose();
			}
		};
	}
}
