using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Obvaro.Desktop.Companion.IPC;

public static class CryptoHelper
{
    // One OIDC configuration manager per tenant, so each tenant's tokens are
    // validated against that tenant's own signing keys.
    private static readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> _oidcConfigManagers = new();

    /// <summary>
    /// The Entra ID sign-in authority that issues the tokens and publishes their signing keys. The
    /// program never changes it; the tests point it at a stand-in on loopback.
    /// </summary>
    public static string Authority { get; set; } = "https://login.microsoftonline.com";

    public static (string PublicKeyPem, string PrivateKeyPem) GenerateKeyPair()
    {
        // A 2048-bit key yields 256-byte RSA ciphertext, which DecryptHybridToken's fixed
        // rsaBlockLen assumes.
        using var rsa = RSA.Create(2048);
        var pub = rsa.ExportSubjectPublicKeyInfoPem();
        var priv = rsa.ExportPkcs8PrivateKeyPem();
        return (pub, priv);
    }

    public static bool VerifySignature(byte[] data, byte[] signature, string publicKeyPem)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // PKCS#1 v1.5 with SHA-256. Any PEM or crypto error yields false instead of throwing.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    // RSA-only decrypt. The plaintext size is limited by the key size;
    // DecryptHybridToken handles longer payloads.
    public static string DecryptWithPrivateKey(string privateKeyPem, byte[] cipher, RSAEncryptionPadding? padding = null)
    {
        padding ??= RSAEncryptionPadding.OaepSHA256;

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        // A wrong key or padding throws CryptographicException; callers must handle it.
        var plain = rsa.Decrypt(cipher, padding);
        return Encoding.UTF8.GetString(plain);
    }

    // Hybrid decrypt. Layout:
    //   [0..256)         : RSA-encrypted AES-256 key
    //   [256..268)       : 12-byte GCM IV
    //   [268..268+N)     : GCM ciphertext (N = plaintext.Length)
    //   [268+N..268+N+16): 16-byte GCM authentication tag
    // RsaPadding must match the sender; OAEP-SHA256 by default.
    public static string DecryptHybridToken(string privateKeyPem, byte[] hybridCipher, RSAEncryptionPadding? rsaPadding = null)
    {
        if (hybridCipher == null)
            throw new ArgumentNullException(nameof(hybridCipher));
        // 284 = 256 + 12 + 16. An input of exactly 284 bytes is rejected, so the plaintext must be
        // at least 1 byte.
        if (hybridCipher.Length <= 284)
            throw new ArgumentException("hybridCipher too short to contain RSA block + IV + ciphertext+tag");
        rsaPadding ??= RSAEncryptionPadding.OaepSHA256;

        const int rsaBlockLen  = 256;   // 2048-bit modulus → 256-byte ciphertext
        const int ivLen        = 12;    // NIST recommended for AES-GCM
        const int tagLen       = 16;    // 128-bit GCM tag

        var encryptedKey = new byte[rsaBlockLen];
        Array.Copy(hybridCipher, 0, encryptedKey, 0, rsaBlockLen);

        var iv = new byte[ivLen];
        Array.Copy(hybridCipher, rsaBlockLen, iv, 0, ivLen);

        // Example: a 300-byte input gives payloadLen 32, split into 16 ciphertext bytes and a
        // 16-byte tag.
        var payloadLen = hybridCipher.Length - rsaBlockLen - ivLen;
        var payload = new byte[payloadLen];
        Array.Copy(hybridCipher, rsaBlockLen + ivLen, payload, 0, payloadLen);

        if (payloadLen < tagLen)
            throw new ArgumentException("ciphertext too short to contain GCM tag");
        var ctLen = payloadLen - tagLen;
        var ct = new byte[ctLen];
        var tag = new byte[tagLen];
        Array.Copy(payload, 0, ct, 0, ctLen);
        Array.Copy(payload, ctLen, tag, 0, tagLen);

        byte[] aesKey;
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(privateKeyPem);
            aesKey = rsa.Decrypt(encryptedKey, rsaPadding);
        }
        // Only AES-256 is accepted; 16- or 24-byte keys are rejected here even though AesGcm
        // supports them.
        if (aesKey == null || aesKey.Length != 32)
            throw new CryptographicException("Unexpected AES key size " + (aesKey?.Length) + ". Expected 32 bytes for AES-256.");

        // AesGcm ctor takes the AES key + tagSizeInBytes (so we keep ct and
        // tag separate).
        var plaintext = new byte[ctLen];
        using (var gcm = new AesGcm(aesKey, tagLen))
        {
            // A tag mismatch throws, so tampered or misaligned input never yields plaintext.
            gcm.Decrypt(iv, ct, tag, plaintext);
        }
        return Encoding.UTF8.GetString(plaintext);
    }

    // Validates an Entra ID id_token or access_token by checking:
    // 1. Signature against the tenant's published signing keys
    // 2. Issuer = exactly this tenant's <Authority>/<tenantId>/v2.0
    // 3. Audience = exact match to the app client ID
    // 4. Token lifetime (expiry and not-before)
    public static (bool Valid, string? Email) ValidateEntraToken(string token, string tenantId, string clientId)
    {
        try
        {
            var expectedIssuer = $"{Authority}/{tenantId}/v2.0";
            // Under contention the factory may run more than once, but only one manager per tenant
            // is stored. It caches the metadata and keys between calls.
            var configManager = _oidcConfigManagers.GetOrAdd(
                tenantId,
                _ => new ConfigurationManager<OpenIdConnectConfiguration>(
                    $"{expectedIssuer}/.well-known/openid-configuration",
                    new OpenIdConnectConfigurationRetriever(),
                    // Metadata comes over https; only a stand-in authority is plain http.
                    new HttpDocumentRetriever { RequireHttps = !Authority.StartsWith("http://", StringComparison.OrdinalIgnoreCase) }));

            var validationParams = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = expectedIssuer,
                ValidateAudience = true,
                ValidAudience = clientId,
                ValidateIssuerSigningKey = true,
                ConfigurationManager = configManager,
                ValidateLifetime = true,
            };

            var handler = new JwtSecurityTokenHandler();
            // ValidateToken throws on any failed check; the catch below turns that into (false,
            // null).
            var principal = handler.ValidateToken(token, validationParams, out var validatedToken);
            if (validatedToken == null) return (false, null);

            // Claim precedence is preferred_username, then upn, then email.
            var email = principal.FindFirst("preferred_username")?.Value
                     ?? principal.FindFirst("upn")?.Value
                     ?? principal.FindFirst("email")?.Value;

            Obvaro.Desktop.Companion.Utils.Logger.Log.Verbose("Validated Entra ID token for email: " + email);

            // A token that passes every check but carries none of these claims is still reported
            // invalid.
            return (!string.IsNullOrEmpty(email), email);
        }
        catch
        {
            return (false, null);
        }
    }
    // Validates a session token: "SESSIONID.base64(payload).base64(RSA-SHA256(payload))"
    // 'getSessionPublicKey' maps a SESSIONID to its public key PEM (or null).
    public static bool VerifySessionToken(string token, Func<string, string?> getSessionPublicKey)
        => VerifySessionTokenDiag(token, getSessionPublicKey, out _);

    /// <summary>
    /// Diagnostic variant — sets <paramref name="reason"/> to one of
    /// "ok" / "malformed" / "unknown-session:&lt;SessionId&gt;" / "bad-payload" /
    /// "bad-signature" / "exception:&lt;TypeName&gt;" so callers can
    /// log the actual failure path instead of a bare false. Returns
    /// the same boolean as VerifySessionToken.
    /// </summary>
    public static bool VerifySessionTokenDiag(string token, Func<string, string?> getSessionPublicKey, out string reason)
    {
        try
        {
            // Extra dots after the second one end up in sigB64, so base64 decoding fails and the
            // reason is "exception:FormatException".
            var firstDot = token.IndexOf('.');
            if (firstDot < 0) { reason = "malformed"; return false; }
            var secondDot = token.IndexOf('.', firstDot + 1);
            if (secondDot < 0) { reason = "malformed"; return false; }
            var sessionId  = token.Substring(0, firstDot);
            var payloadB64 = token.Substring(firstDot + 1, secondDot - firstDot - 1);
            var sigB64     = token.Substring(secondDot + 1);

            // The session is looked up before any decoding, so unknown sessions are rejected
            // cheaply.
            var publicKey = getSessionPublicKey(sessionId);
            if (publicKey is null) { reason = "unknown-session:" + sessionId; return false; }

            var payload   = Convert.FromBase64String(payloadB64);
            var signature = Convert.FromBase64String(sigB64);

            var payloadStr = Encoding.UTF8.GetString(payload);
            // The prefix includes a trailing space and is checked before the more costly signature
            // verification.
            if (!payloadStr.StartsWith("obvaro ")) { reason = "bad-payload"; return false; }

            // The signature covers the decoded payload bytes, not the base64 text.
            if (!VerifySignature(payload, signature, publicKey)) { reason = "bad-signature"; return false; }

            reason = "ok";
            return true;
        }
        catch (Exception ex) { reason = "exception:" + ex.GetType().Name; return false; }
    }
}
