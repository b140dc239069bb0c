using System.Net;
using System.Security.Cryptography;
using System.Text;
using Obvaro.Desktop.Companion.IPC;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

[Collection("server")]
public class EndpointTests(ServerFixture fixture)
{
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ClipboardFileStreamsTheListedFileAtTheBase64PathAndNoOther()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
        var other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
        var bytes = RandomNumberGenerator.GetBytes(70_000);
        File.WriteAllBytes(path, bytes);
        File.WriteAllBytes(other, bytes);
        // What a clipboard read of the copied file lists; the Windows clipboard isn't here.
        EPClipboardFile.List([new ClipboardExternalFile { LocalPath = path }]);

        var response = await fixture.Authorized.GetAsync("/api/clipboard/file?path=" + Uri.EscapeDataString(Base64(path)));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());

        var notListed = await fixture.Authorized.GetAsync("/api/clipboard/file?path=" + Uri.EscapeDataString(Base64(other)));
        Assert.Equal(HttpStatusCode.Forbidden, notListed.StatusCode);
    }

    [Fact]
    public async Task ClipboardFileRefusesAMissingOrBadPathAndAMissingFile()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Authorized.GetAsync("/api/clipboard/file")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Authorized.GetAsync("/api/clipboard/file?path=not*base64")).StatusCode);
        var missing = Base64(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Authorized.GetAsync("/api/clipboard/file?path=" + Uri.EscapeDataString(missing))).StatusCode);
    }

    [Theory]
    [InlineData("/api/navigate")]
    [InlineData("/api/scan/run")]
    public async Task WebViewRequestsRefuseABodyThatIsNotJson(string route)
    {
        var response = await fixture.Authorized.PostAsync(route, new StringContent("{not json", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
