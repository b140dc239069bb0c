using System.Net.Http;
using System.Net.Http.Headers;
using Obvaro.Desktop.Companion.IPC;
using Obvaro.Desktop.Companion.Stubs;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

/// <summary>
/// One LocalServer on loopback with every endpoint registered, as App starts it, its user set and
/// a mini-app's session registered, with the sign-in stand-in as the authority.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Email = "user@example.com";

    public EntraStandIn Entra { get; } = new();
    public LocalServer Server { get; } = new(20101) { TenantId = MiniApp.TenantId, ClientId = MiniApp.ClientId };
    public HttpClient Http { get; private set; } = null!;
    internal MiniApp App { get; } = new();
    /// <summary>Sends the registered session's bearer token.</summary>
    public HttpClient Authorized { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Entra.StartAsync();
        CryptoHelper.Authority = Entra.Authority;
        Server.EMail = Email;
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
        Http = await StartAsync(Server);
        await App.RegisterAsync(Http, Entra, Email);
        Authorized = new HttpClient { BaseAddress = Http.BaseAddress };
        Authorized.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.Token());
    }

    /// <summary>
    /// Starts the server and answers a client of it once it listens: Start returns before then.
    /// </summary>
    public static async Task<HttpClient> StartAsync(LocalServer server)
    {
        server.Start();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}") };
        for (var i = 0; ; i++)
        {
            try
            {
                await http.GetAsync("/api/auth/health");
                return http;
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
        Authorized.Dispose();
        await Server.StopAsync();
        await Entra.DisposeAsync();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
