// EntraStandIn: a plain stand-in for the Entra ID sign-in service, which no machine here reaches.
// It is not Entra ID. On 127.0.0.1 it serves {Authority}/{tenant}/v2.0/.well-known/openid-configuration
// and the signing keys it names, and issues id tokens signed with its own RSA key for a tenant, a
// client id and an email. The tests point CryptoHelper.Authority at it; the program never does.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

namespace Obvaro.Desktop.Companion.Stubs;

public sealed class EntraStandIn : IAsyncDisposable
{
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _keyId = Guid.NewGuid().ToString("N");
    private WebApplication? _app;

    /// <summary>http://127.0.0.1:port, once started.</summary>
    public string Authority { get; private set; } = string.Empty;

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();

        _app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = $"{Authority}/{tenant}/v2.0",
            ["jwks_uri"] = $"{Authority}/{tenant}/discovery/v2.0/keys",
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
        }));

        var publicKey = _key.ExportParameters(false);
        _app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA",
                    use = "sig",
                    alg = "RS256",
                    kid = _keyId,
                    n = Base64UrlEncoder.Encode(publicKey.Modulus),
                    e = Base64UrlEncoder.Encode(publicKey.Exponent),
                },
            },
        }));

        await _app.StartAsync();
        Authority = _app.Urls.First();
    }

    /// <summary>
    /// An id token for the user, as Entra ID issues one to the client: the email in
    /// preferred_username, valid for an hour.
    /// </summary>
    public string IssueIdToken(string tenantId, string clientId, string email)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer: $"{Authority}/{tenantId}/v2.0",
            audience: clientId,
            claims: [new Claim("preferred_username", email), new Claim("tid", tenantId)],
            notBefore: now.AddMinutes(-1),
            expires: now.AddHours(1),
            signingCredentials: new SigningCredentials(new RsaSecurityKey(_key) { KeyId = _keyId }, SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync();
        }
        _key.Dispose();
    }
}
