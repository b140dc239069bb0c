using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Obvaro.Desktop.Companion.IPC;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

/// <summary>
/// HttpAuthStream against the clipboard file endpoint, which answers only a valid bearer token.
/// </summary>
[Collection("server")]
public class HttpAuthStreamTests(ServerFixture fixture)
{
    private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
    private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);

    private string FileUrl(byte[] bytes)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(path, bytes);
        // The endpoint streams only what a clipboard read listed.
        EPClipboardFile.List([new ClipboardExternalFile { LocalPath = path }]);
        return $"{fixture.Http.BaseAddress}api/clipboard/file?path={Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(path)))}";
    }

    private static int Read(HttpAuthStream stream, byte[] buffer, int count)
    {
        var read = Marshal.AllocHGlobal(4);
        try
        {
            stream.Read(buffer, count, read);
            return Marshal.ReadInt32(read);
        }
        finally
        {
            Marshal.FreeHGlobal(read);
        }
    }

    private static byte[] ReadToEnd(HttpAuthStream stream)
    {
        var result = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            var n = Read(stream, buffer, buffer.Length);
            if (n == 0) return result.ToArray();
            result.Write(buffer, 0, n);
        }
    }

    [Fact]
    public void ReadsTheWholeBodyWithTheBearerTokenAndReopensOnSeekToStart()
    {
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        using var stream = new HttpAuthStream(FileUrl(bytes), fixture.App.Token(), bytes.Length, "file.bin");
        Assert.Equal(bytes, ReadToEnd(stream));

        stream.Seek(0, 0, 0);
        Assert.Equal(bytes, ReadToEnd(stream));
    }

    [Fact]
    public void RefusedTokenIsAccessDeniedAndAnArbitrarySeekFails()
    {
        var url = FileUrl(RandomNumberGenerator.GetBytes(100));
        using var refused = new HttpAuthStream(url, new MiniApp().Token("unknown-session"), 100, "file.bin");
        var denied = Assert.ThrowsAny<Exception>(() => ReadToEnd(refused));
        Assert.Equal(STG_E_ACCESSDENIED, denied.HResult);

        using var stream = new HttpAuthStream(url, fixture.App.Token(), 100, "file.bin");
        var seek = Assert.ThrowsAny<Exception>(() => stream.Seek(10, 0, 0));
        Assert.Equal(STG_E_INVALIDFUNCTION, seek.HResult);
    }

    [Fact]
    public void ASizeQueryMidBodyLeavesTheReadWhereItStood()
    {
        var bytes = RandomNumberGenerator.GetBytes(5_000);
        using var stream = new HttpAuthStream(FileUrl(bytes), fixture.App.Token(), bytes.Length, "file.bin");
        var buffer = new byte[1_000];
        Assert.Equal(1_000, Read(stream, buffer, 1_000));

        stream.Seek(0, 2, 0);
        // At the end, the stream has no more to give.
        Assert.Equal(0, Read(stream, buffer, 1_000));
        stream.Seek(1_000, 0, 0);
        Assert.Equal(bytes[1_000..], ReadToEnd(stream));
    }

    [Fact]
    public async Task DisposeEndsAReadOnABodyThatStalls()
    {
        // A server that sends the first bytes of a body and then nothing more.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGet("/", async (HttpContext context) =>
        {
            context.Response.ContentLength = 100;
            await context.Response.Body.WriteAsync(new byte[10]);
            await context.Response.Body.FlushAsync();
            await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { });
        });
        await server.StartAsync();

        var stream = new HttpAuthStream(server.Urls.First(), "token", 100, "stalled.bin");
        var buffer = new byte[100];
        Assert.Equal(10, Read(stream, buffer, 10));
        var blocked = Task.Run(() => Read(stream, buffer, 100));
        // Most often the read is blocked by then; either way both must end.
        await Task.Delay(200);
        await Task.Run(stream.Dispose).WaitAsync(TimeSpan.FromSeconds(10));
        var ended = await Record.ExceptionAsync(() => blocked.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.NotNull(ended);
        Assert.IsNotType<TimeoutException>(ended);
    }
}
