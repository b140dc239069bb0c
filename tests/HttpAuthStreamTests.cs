using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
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
        return $"{fixture.Http.BaseAddress}api/clipboard/file?path={Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(path)))}";
    }

    private static byte[] ReadToEnd(HttpAuthStream stream)
    {
        var result = new MemoryStream();
        var buffer = new byte[65536];
        var count = Marshal.AllocHGlobal(4);
        try
        {
            while (true)
            {
                stream.Read(buffer, buffer.Length, count);
                var n = Marshal.ReadInt32(count);
                if (n == 0) return result.ToArray();
                result.Write(buffer, 0, n);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(count);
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
}
