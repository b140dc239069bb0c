using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

[Collection("server")]
public class AuthTests(ServerFixture fixture)
{
    private static async Task<JsonElement> Json(HttpResponseMessage response)
        => JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());

    private async Task<HttpResponseMessage> PingAsync(string? token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/ping");
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return await fixture.Http.SendAsync(request);
    }

    [Fact]
    public async Task HealthIsOkOnceTheUserIsKnown()
    {
        try
        {
            fixture.Server.EMail = string.Empty;
            var waiting = await fixture.Http.GetAsync("/api/auth/health");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, waiting.StatusCode);
            Assert.Equal("NeedUserInteraction", (await Json(waiting)).GetProperty("state").GetString());
        }
        finally
        {
            fixture.Server.EMail = ServerFixture.Email;
        }

        var ready = await fixture.Http.GetAsync("/api/auth/health");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        var body = await Json(ready);
        Assert.Equal("OK", body.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("companionVersion").GetString()));
    }

    [Fact]
    public async Task MiniAppRegistersASessionAndPingsWithItsToken()
    {
        var miniApp = new MiniApp();
        var (nonce, serverPublicKey) = await MiniApp.ChallengeAsync(fixture.Http);
        var idToken = fixture.Entra.IssueIdToken(MiniApp.TenantId, MiniApp.ClientId, ServerFixture.Email);
        var register = await fixture.Http.PostAsJsonAsync("/api/auth/register", miniApp.RegisterBody(nonce, serverPublicKey, idToken, ServerFixture.Email));
        Assert.Equal(HttpStatusCode.OK, register.StatusCode);
        var sessionId = (await Json(register)).GetProperty("sessionId").GetString();

        var ping = await PingAsync(miniApp.Token(sessionId));
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
        Assert.True((await Json(ping)).GetProperty("status").GetBoolean());
    }

    [Fact]
    public async Task HealthSaysWhetherTheMiniAppsEmailHashIsTheUsers()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obvaro-ipc-identity-v1" + ServerFixture.Email))).ToLowerInvariant();
        var matching = await Json(await fixture.Http.GetAsync("/api/auth/health?emailHash=" + hash));
        Assert.True(matching.GetProperty("miniAppIdMatchesClaimedEmail").GetBoolean());
        var wrong = await Json(await fixture.Http.GetAsync("/api/auth/health?emailHash=" + new string('0', 64)));
        Assert.False(wrong.GetProperty("miniAppIdMatchesClaimedEmail").GetBoolean());
    }

    [Fact]
    public async Task ProtectedRoutesNeedTheUserAndAValidSessionToken()
    {
        try
        {
            fixture.Server.EMail = string.Empty;
            var noUser = await PingAsync(fixture.App.Token());
            Assert.Equal(HttpStatusCode.ServiceUnavailable, noUser.StatusCode);
            Assert.Equal("NeedUserInteraction", (await Json(noUser)).GetProperty("state").GetString());
        }
        finally
        {
            fixture.Server.EMail = ServerFixture.Email;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, (await PingAsync(null)).StatusCode);

        var stranger = new MiniApp();
        var goodToken = fixture.App.Token();
        var parts = goodToken.Split('.');
        var badTokens = new[]
        {
            "malformed",
            stranger.Token("unknown-session"),
            // Another key's signature under this session's id.
            stranger.Token(fixture.App.SessionId),
            $"{parts[0]}.{parts[1]}.{Convert.ToBase64String(new byte[256])}",
            $"{parts[0]}.{Convert.ToBase64String(Encoding.UTF8.GetBytes("other payload"))}.{parts[2]}",
        };
        foreach (var token in badTokens)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await PingAsync(token)).StatusCode);
        }
        Assert.Equal(HttpStatusCode.OK, (await PingAsync(goodToken)).StatusCode);
    }

    [Fact]
    public async Task RegisterRefusesMissingFieldsUnknownNoncesBadTokensOtherUsersOtherAppsAndBadSignatures()
    {
        var missing = await fixture.Http.PostAsJsonAsync("/api/auth/register", new Dictionary<string, string> { ["nonce"] = "n" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        var miniApp = new MiniApp();
        var idToken = fixture.Entra.IssueIdToken(MiniApp.TenantId, MiniApp.ClientId, ServerFixture.Email);

        var (_, serverPublicKey) = await MiniApp.ChallengeAsync(fixture.Http);
        var unknownNonce = await fixture.Http.PostAsJsonAsync("/api/auth/register", miniApp.RegisterBody("unknown", serverPublicKey, idToken, ServerFixture.Email));
        Assert.Equal(HttpStatusCode.Unauthorized, unknownNonce.StatusCode);

        var (nonce, key) = await MiniApp.ChallengeAsync(fixture.Http);
        var otherUsersToken = fixture.Entra.IssueIdToken(MiniApp.TenantId, MiniApp.ClientId, "other@example.com");
        var otherUser = await fixture.Http.PostAsJsonAsync("/api/auth/register", miniApp.RegisterBody(nonce, key, otherUsersToken, "other@example.com"));
        Assert.Equal(HttpStatusCode.Unauthorized, otherUser.StatusCode);

        // The user's token from another tenant, or for another app, even where the request names
        // that tenant and app.
        foreach (var (tenant, client) in new[] { ("tenant-2", MiniApp.ClientId), (MiniApp.TenantId, "client-2") })
        {
            (nonce, key) = await MiniApp.ChallengeAsync(fixture.Http);
            var foreign = miniApp.RegisterBody(nonce, key, fixture.Entra.IssueIdToken(tenant, client, ServerFixture.Email), ServerFixture.Email);
            foreign["tenantId"] = tenant;
            foreign["clientId"] = client;
            Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Http.PostAsJsonAsync("/api/auth/register", foreign)).StatusCode);
        }

        (nonce, key) = await MiniApp.ChallengeAsync(fixture.Http);
        var undecryptable = miniApp.RegisterBody(nonce, key, idToken, ServerFixture.Email);
        undecryptable["encryptedIdToken"] = Convert.ToBase64String(new byte[284]);
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Http.PostAsJsonAsync("/api/auth/register", undecryptable)).StatusCode);

        (nonce, key) = await MiniApp.ChallengeAsync(fixture.Http);
        var body = miniApp.RegisterBody(nonce, key, idToken, ServerFixture.Email);
        body["signedNonce"] = miniApp.RegisterBody("another nonce", key, idToken, ServerFixture.Email)["signedNonce"];
        var badSignature = await fixture.Http.PostAsJsonAsync("/api/auth/register", body);
        Assert.Equal(HttpStatusCode.Unauthorized, badSignature.StatusCode);
    }
}
