using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obvaro.Desktop.Companion.Stubs;

namespace Obvaro.Desktop.Companion.Tests;

/// <summary>
/// The client side of the IPC handshake, as a mini-app does it.
/// </summary>
internal sealed class MiniApp
{
    public const string TenantId = "tenant-1";
    public const string ClientId = "client-1";

    public RSA SessionKey { get; } = RSA.Create(2048);
    public string SessionId { get; private set; } = string.Empty;

    public static async Task<(string Nonce, string ServerPublicKey)> ChallengeAsync(HttpClient http)
    {
        var response = await http.PostAsync("/api/auth/challenge", null);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("nonce").GetString()!, body.GetProperty("serverPublicKey").GetString()!);
    }

    /// <summary>
    /// The register body: the nonce signed by the session key, that key's public PEM, and the id
    /// token encrypted to the server's key as DecryptHybridToken reads it.
    /// </summary>
    public Dictionary<string, string> RegisterBody(string nonce, string serverPublicKey, string idToken, string email)
    {
        return new Dictionary<string, string>
        {
            ["nonce"] = nonce,
            ["signedNonce"] = Convert.ToBase64String(SessionKey.SignData(Encoding.UTF8.GetBytes(nonce), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            ["sessionPublicKey"] = SessionKey.ExportSubjectPublicKeyInfoPem(),
            ["encryptedIdToken"] = EncryptIdToken(serverPublicKey, idToken),
            ["tenantId"] = TenantId,
            ["clientId"] = ClientId,
            ["userEmail"] = email,
        };
    }

    public async Task RegisterAsync(HttpClient http, EntraStandIn entra, string email)
    {
        var (nonce, serverPublicKey) = await ChallengeAsync(http);
        var response = await http.PostAsJsonAsync("/api/auth/register", RegisterBody(nonce, serverPublicKey, entra.IssueIdToken(TenantId, ClientId, email), email));
        response.EnsureSuccessStatusCode();
        SessionId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString()!;
    }

    /// <summary>sessionId.base64("obvaro ...").base64(signature of those bytes)</summary>
    public string Token(string? sessionId = null)
    {
        var payload = Encoding.UTF8.GetBytes("obvaro " + DateTime.UtcNow.ToString("O"));
        var signature = SessionKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{sessionId ?? SessionId}.{Convert.ToBase64String(payload)}.{Convert.ToBase64String(signature)}";
    }

    private static string EncryptIdToken(string serverPublicKeyPem, string idToken)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(serverPublicKeyPem);
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(idToken);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(aesKey, tag.Length))
        {
            gcm.Encrypt(iv, plain, cipher, tag);
        }
        return Convert.ToBase64String([.. rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256), .. iv, .. cipher, .. tag]);
    }
}
