/*
 * Keeps a process-wide registry of notification WebSockets keyed by Guid and sends JSON messages
 * to all of them. Publish sends to each open socket in turn and drops sockets that are closed or
 * whose send fails. AbortAll, which LocalServer hooks to host shutdown, aborts and removes every
 * socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Obvaro.Desktop.Companion.Utils.Logger;

namespace Obvaro.Desktop.Companion.IPC;

public static class NotificationBridge
{
    private static readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();

    public static int OpenCount => _sockets.Count(kv => kv.Value.State == WebSocketState.Open);

    public static void RegisterSocket(Guid id, WebSocket ws)
    {
        _sockets[id] = ws;
    }

    public static void UnregisterSocket(Guid id)
    {
        _sockets.TryRemove(id, out _);
    }

    public static async Task Publish(string type, object? payload = null)
    {
        // Uses default serializer options, so Publish("server:shutdown") sends
        // {"type":"server:shutdown","payload":null}.
        var env = new { type, payload };
        var json = JsonSerializer.Serialize(env);
        var bytes = Encoding.UTF8.GetBytes(json);

        // Removal waits until after the loop, so every socket still gets one attempt.
        var dead = new List<Guid>();
        foreach (var (id, ws) in _sockets)
        {
            if (ws.State != WebSocketState.Open) { dead.Add(id); continue; }
            try
            {
                // Sends are awaited one at a time, so Publish completes only after the last
                // socket's send.
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Verbose($"NotificationBridge: dropping socket {id}: {ex.Message}");
                dead.Add(id);
            }
        }
        foreach (var id in dead) _sockets.TryRemove(id, out _);
    }

    public static void AbortAll()
    {
        foreach (var (id, ws) in _sockets)
        {
            // Abort errors are ignored so that one socket cannot stop the rest from being aborted
            // and removed.
            try { ws.Abort(); } catch { }
            _sockets.TryRemove(id, out _);
        }
    }
}
