using System.Net;
using System.Text.Json;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

[Collection("server")]
public class AuthTests(ServerFixture fixture)
{
    private static async Task<JsonElement> Json(HttpResponseMessage response)
        => JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());

    [Fact]
    public async Task HealthIsOkOnceTheUserIsKnown()
    {
        fixture.Server.EMail = string.Empty;
        var waiting = await fixture.Http.GetAsync("/api/auth/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, waiting.StatusCode);
        Assert.Equal("NeedUserInteraction", (await Json(waiting)).GetProperty("state").GetString());

        fixture.Server.EMail = "user@example.com";
        var ready = await fixture.Http.GetAsync("/api/auth/health");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        var body = await Json(ready);
        Assert.Equal("OK", body.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("companionVersion").GetString()));
    }
}
