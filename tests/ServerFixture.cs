using System.Net.Http;
using Obvaro.Desktop.Companion.IPC;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

/// <summary>
/// One LocalServer on loopback with every endpoint registered, as App starts it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public LocalServer Server { get; } = new(20101);
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server.RegisterEndPoint(new EPNavigate());
        Server.RegisterEndPoint(new EPScanRun());
        Server.RegisterEndPoint(new EPScanStatus());
        Server.RegisterEndPoint(new EPSettingsRefresh());
        Server.RegisterEndPoint(new EPNotifications(Server));
        Server.RegisterEndPoint(new EPClipboard());
        Server.RegisterEndPoint(new EPClipboardRead());
        Server.RegisterEndPoint(new EPClipboardClear());
        Server.RegisterEndPoint(new EPClipboardReportPaste());
        Server.RegisterEndPoint(new EPClipboardFile());
        Server.RegisterEndPoint(new EPFileType());
        Server.RegisterEndPoint(new EPApp());
        Server.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Server.Port}") };
        // Start returns before the host listens.
        for (var i = 0; ; i++)
        {
            try
            {
                await Http.GetAsync("/api/auth/health");
                return;
            }
            catch (HttpRequestException) when (i < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Server.StopAsync();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
