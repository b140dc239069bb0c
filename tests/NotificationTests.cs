using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Obvaro.Desktop.Companion.IPC;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

[Collection("server")]
public class NotificationTests(ServerFixture fixture)
{
    private static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return JsonSerializer.Deserialize<JsonElement>(Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    private static Uri NotificationsUri(LocalServer server, string? token)
        => new($"ws://127.0.0.1:{server.Port}/api/notifications" + (token == null ? "" : "?token=" + Uri.EscapeDataString(token)));

    [Fact]
    public async Task SocketReceivesPublishedEventsAndEndsOnStop()
    {
        // A server of its own, since this test stops it.
        var server = new LocalServer(20101) { EMail = ServerFixture.Email, TenantId = MiniApp.TenantId, ClientId = MiniApp.ClientId };
        server.RegisterEndPoint(new EPNotifications(server));
        using var http = await ServerFixture.StartAsync(server);
        var miniApp = new MiniApp();
        await miniApp.RegisterAsync(http, fixture.Entra, ServerFixture.Email);

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(NotificationsUri(server, miniApp.Token()), CancellationToken.None);
        // The client is told of the upgrade before the server registers the socket.
        for (var i = 0; NotificationBridge.OpenCount == 0 && i < 100; i++)
        {
            await Task.Delay(20);
        }

        await NotificationBridge.Publish("scan:started", new { stage = "radio" });
        var scan = await ReceiveAsync(socket);
        Assert.Equal("scan:started", scan.GetProperty("type").GetString());
        Assert.Equal("radio", scan.GetProperty("payload").GetProperty("stage").GetString());

        // The farewell is best-effort and the abort after it may overtake it, so either may end the
        // socket; a socket still open when the receive times out fails the test.
        await server.StopAsync();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            while ((await socket.ReceiveAsync(buffer, timeout.Token)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (WebSocketException)
        {
        }
        Assert.NotEqual(WebSocketState.Open, socket.State);
    }

    [Fact]
    public async Task SocketWithoutAValidTokenIsRefused()
    {
        foreach (var token in new[] { null, new MiniApp().Token("unknown-session") })
        {
            using var socket = new ClientWebSocket();
            socket.Options.CollectHttpResponseDetails = true;
            await Assert.ThrowsAsync<WebSocketException>(() => socket.ConnectAsync(NotificationsUri(fixture.Server, token), CancellationToken.None));
            Assert.Equal(HttpStatusCode.Unauthorized, socket.HttpStatusCode);
        }
    }
}
