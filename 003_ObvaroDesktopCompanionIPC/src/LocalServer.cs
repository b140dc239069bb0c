/*
 * Runs a web server on a background task that accepts only loopback connections and serves HTTP
 * and WebSocket endpoints. A middleware checks every request. Non-loopback callers are rejected
 * first. After that, a request passes if its endpoint is anonymous, if it is a WebSocket upgrade
 * from an allowed origin, or if it carries a valid bearer session token. Sessions come from a
 * two-step handshake: /api/auth/challenge issues a random nonce with a fresh server key pair, and
 * /api/auth/register consumes that nonce, decrypts and validates an Entra ID token, checks a
 * signature made with the caller's session key, and stores that key under a new session id.
 * StopAsync sends a shutdown notice through NotificationBridge, then stops the host and waits for
 * the server task within fixed time limits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static Obvaro.Desktop.Companion.Utils.Logger;

namespace Obvaro.Desktop.Companion.IPC;

public class LocalServer
{
    private const string stateOk = "OK";
    private const string stateNeedUserInteraction = "NeedUserInteraction";

    /// <summary>
    /// The port asked for in the constructor; _port is the first free port found from it upward,
    /// and is the one the server binds.
    /// </summary>
    private readonly int _startPort;
    private int _port;
    private WebApplication? _app;
    private Task? _serverTask;
    private CancellationTokenSource? _cts;
    public bool IsRunning => _serverTask != null && !_serverTask.IsCompleted;
    /// <summary>
    /// GetConnectedClientsCount reads this dictionary, not NotificationBridge's registry, so the
    /// two counts come from separate collections.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Net.WebSockets.WebSocket> _webSocketConnections = new(); // key is WebSocket ID
    /// <summary>The open notification sockets, which EPNotifications adds and removes.</summary>
    internal ConcurrentDictionary<string, System.Net.WebSockets.WebSocket> WebSocketConnections => _webSocketConnections;
    /// <summary>
    /// Maps each nonce to its issue time in UTC. An entry lives until register consumes it or a
    /// later challenge prunes it after 30 seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pendingNonces = new();
    /// <summary>
    /// Maps each session id to the session public key sent at registration. This class only adds
    /// entries, so a session stays valid for the life of the server object.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    /// <summary>
    /// Maps each nonce to the private key made for it. The key is removed together with its nonce,
    /// so each private key serves at most one registration.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _noncePrivateKeys = new();
    /// <summary>
    /// The browser origin allowed by CORS and by the WebSocket origin check; Start also resolves
    /// its host to add IP-based variants.
    /// </summary>
    public string Origin { get; set; } = "https://localhost:3000";
    /// <summary>
    /// When empty, every non-anonymous request gets 503 NeedUserInteraction; health and register
    /// treat the value "unknown" the same as no address.
    /// </summary>
    public string EMail { get; set; } = string.Empty;
    public bool SignedIn { get; set; } = true;
    /// <summary>
    /// The Entra ID tenant and app client id whose id tokens register a session. They are the
    /// server's own settings: a request that names its own would choose what its token is checked
    /// against.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;

    private readonly Dictionary<string, IEndPoint> _endPoints = [];
    private static readonly string CompanionVersion =
        typeof(LocalServer).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public LocalServer(int port)
    {
        _startPort = port;
        // The port is chosen at construction, so Port is known before Start, but the probe is
        // closed again and the port is only bound when the host runs.
        _port = FindFreePort(_startPort);
    }

    public int Port => _port;

    public void RegisterEndPoint(IEndPoint endPoint)
    {
        // Paths are the keys, so a second endpoint on the same path fails here whatever its type.
        if (_endPoints.TryGetValue(endPoint.EndPoint, out var existing))
            throw new InvalidOperationException($"Endpoint with path '{endPoint.EndPoint}' is already registered as {existing.Type}");

        Log.Info($"Registering endpoint {endPoint.Type} {endPoint.EndPoint}");

        _endPoints[endPoint.EndPoint] = endPoint;
    }

    public bool VerifySessionToken(string token)
    {
        // Uses the same session lookup as the request middleware, so a token that passes here also
        // passes the bearer check.
        return CryptoHelper.VerifySessionToken(token, sid => _sessions.GetValueOrDefault(sid));
    }

    public bool VerifySessionTokenDiag(string token, out string reason)
    {
        return CryptoHelper.VerifySessionTokenDiag(token, sid => _sessions.GetValueOrDefault(sid), out reason);
    }

    public IReadOnlyCollection<string> GetSessionIds()
    {
        return _sessions.Keys.ToArray();
    }

    private const string IdentityHashSalt = "obvaro-ipc-identity-v1";

    private static string IdentityHash(string email)
    {
        var bytes = Encoding.UTF8.GetBytes(IdentityHashSalt + email.Trim().ToLowerInvariant());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static int FindFreePort(int startPort)
    {
        // Tries 101 ports, startPort through startPort + 100; starting from 5000, it stops after
        // 5100 and throws if every one is taken.
        for (var port = startPort; port <= startPort + 100; port++)
        {
            try
            {
                // Disposed on every path, so a busy port's failed Start leaks no socket. Exclusive
                // use makes Start fail on a port that another socket holds.
                using var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                probe.Start();
                probe.Stop();
                probe.Server.Close();
                probe.Server.Dispose();
                return port;
            }
            catch (SocketException)
            {
                // Port is in use, try next
            }
        }
        throw new InvalidOperationException($"No free port found starting from {startPort}.");
    }

    /// <summary>
    /// Endpoints must be registered before this call, because the mapping loop reads _endPoints
    /// once inside the server task. The method returns at once; errors while building or running
    /// the host end _serverTask, and IsRunning then turns false.
    /// </summary>
    public void Start()
    {
        Log.Info($"Starting local server on port {_port} with origin {Origin}");
        _cts = new CancellationTokenSource();
        _serverTask = Task.Run(async () =>
        {
            var builder = WebApplication.CreateBuilder();

            // Bind to the loopback interface only
            builder.WebHost.UseUrls($"http://127.0.0.1:{_port}");

            // Parse the origin and get all IP addresses for that hostname
            var originUri = new Uri(Origin);
            // The DNS lookup runs once per Start, so later changes to the host's addresses are
            // seen only after a restart.
            var hostAddresses = Dns.GetHostAddresses(originUri.Host);
            var allowedOrigins = hostAddresses.Select(ip => $"{originUri.Scheme}://{ip}:{originUri.Port}").ToList();
            allowedOrigins.Add(Origin); // Keep original origin too

            builder.Services.AddCors(options =>
            {
                options.AddDefaultPolicy(policy =>
                {
                    policy.WithOrigins(allowedOrigins.ToArray())
                          .AllowAnyHeader()
                          .AllowAnyMethod();
                });
            });
            builder.Services.AddAuthorization();

            // Configure host to shutdown quickly (2 second timeout)
            builder.Services.Configure<HostOptions>(opts =>
            {
                opts.ShutdownTimeout = TimeSpan.FromSeconds(2);
            });

            _app = builder.Build();

            // Tie WebSocket lifetimes to the host: when StopAsync is called and
            // the app enters shutdown, abort every open /api/notifications
            // socket. This prevents graceful close-handshake hangs (up to 120 s)
            // during companion shutdown.
            _app.Lifetime.ApplicationStopping.Register(() => NotificationBridge.AbortAll());

            _app.UseCors();
            _app.UseWebSockets();

            // Routing selects the endpoint before the custom middleware runs, which is what lets
            // that middleware read the AllowAnonymous metadata.
            _app.UseRouting();

            _app.Use(async (context, next) =>
            {
                // Checked first, so even anonymous endpoints refuse peers that are not on
                // loopback.
                if (!IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
                {
                    context.Response.StatusCode = 403;
                    await context.Response.WriteAsJsonAsync(new { error = "Forbidden: Only local connections are allowed" });
                    return;
                }

                // Anonymous endpoints skip the email, origin and token checks. These are health,
                // challenge, register and any registered endpoint marked AllowAnonymous.
                if (context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() is not null)
                {
                    await next();
                    return;
                }

                // Until an email is known, authenticated endpoints answer 503 with the same state
                // that health reports.
                if (string.IsNullOrEmpty(EMail))
                {
                    context.Response.StatusCode = 503;
                    await context.Response.WriteAsJsonAsync(new { state = stateNeedUserInteraction });
                    return;
                }

                // WebSocket upgrades skip the bearer check; only the Origin header is compared,
                // and an upgrade with no Origin header is let through.
                if (context.WebSockets.IsWebSocketRequest)
                {
                    var requestOrigin = context.Request.Headers.Origin.FirstOrDefault();
                    if (!string.IsNullOrEmpty(requestOrigin) &&
                        !allowedOrigins.Contains(requestOrigin, StringComparer.OrdinalIgnoreCase))
                    {
                        context.Response.StatusCode = 403;
                        await context.Response.WriteAsJsonAsync(new { error = "Forbidden: Origin not allowed" });
                        return;
                    }

                    await next();
                    return;
                }

                var auth = context.Request.Headers.Authorization.FirstOrDefault();
                // The scheme match is case-sensitive and expects one space, so "bearer abc" gets
                // 401.
                if (auth is null || !auth.StartsWith("Bearer "))
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { error = "Unauthorized: Missing or invalid bearer token" });
                    return;
                }

                // Trim drops extra spaces after the scheme, so "Bearer   abc" yields the token
                // "abc".
                var token = auth.Substring("Bearer ".Length).Trim();
                if (!CryptoHelper.VerifySessionToken(token, sid => _sessions.GetValueOrDefault(sid)))
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { error = "Unauthorized: Invalid session token" });
                    return;
                }

                await next();
            });

            // Auth endpoints
            _app.MapGet("/api/auth/health", (HttpContext context) =>
            {
                var hasEmail = !string.IsNullOrEmpty(EMail) && !EMail.Equals("unknown", StringComparison.OrdinalIgnoreCase);
                // The server is ready only when signed in with a real address; the reply is then
                // OK with 200, otherwise NeedUserInteraction with 503.
                var ready = SignedIn && hasEmail;
                var state = ready ? stateOk : stateNeedUserInteraction;

                // With an emailHash query value and a known address, the reply also says whether
                // that hash equals IdentityHash(EMail); the comparison ignores case, so upper-case
                // hex also matches.
                var raw = context.Request.Query["emailHash"].FirstOrDefault();
                if (hasEmail && !string.IsNullOrEmpty(raw))
                {
                    var matchesClaimed = string.Equals(raw, IdentityHash(EMail), StringComparison.OrdinalIgnoreCase);
                    return Results.Json(new { state, miniAppIdMatchesClaimedEmail = matchesClaimed, companionVersion = CompanionVersion }, statusCode: ready ? 200 : 503);
                }
                return Results.Json(new { state, companionVersion = CompanionVersion }, statusCode: ready ? 200 : 503);
            }).AllowAnonymous();

            // Not anonymous, so it answers only after the middleware accepts the caller, which
            // lets a client test its session token.
            _app.MapGet("/api/auth/ping", () =>
            {
                return Results.Json(new { status = true });
            });

            _app.MapPost("/api/auth/challenge", () =>
            {
                // Expired entries are pruned only here, on each new challenge, and not on a timer.
                var expiredNonces = _pendingNonces
                    .Where(kvp => (DateTime.UtcNow - kvp.Value) > TimeSpan.FromSeconds(30))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var expired in expiredNonces)
                {
                    _pendingNonces.TryRemove(expired, out _);
                    _noncePrivateKeys.TryRemove(expired, out _);
                }

                // Generate nonce
                var nonceBytes = RandomNumberGenerator.GetBytes(32);
                var nonce = Convert.ToBase64String(nonceBytes);

                // Generate keys
                var (serverPub, serverPriv) = CryptoHelper.GenerateKeyPair();

                // Store nonce and keys
                _pendingNonces[nonce] = DateTime.UtcNow;
                _noncePrivateKeys[nonce] = serverPriv;

                return Results.Json(new { nonce, serverPublicKey = serverPub });
            }).AllowAnonymous();

            _app.MapPost("/api/auth/register", async (HttpContext context) =>
            {
                var body = context.Request.Body;
                using var reader = new StreamReader(body);
                var content = await reader.ReadToEndAsync();

                // Each field must be a JSON string. tenantId and clientId must be present, but
                // their values are not used; TenantId and ClientId decide the check.
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(content);
                if (data == null || !data.TryGetValue("nonce", out var nonce) ||
                    !data.TryGetValue("signedNonce", out var signedNonce) ||
                    !data.TryGetValue("sessionPublicKey", out var sessionPublicKey) ||
                    !data.TryGetValue("encryptedIdToken", out var encryptedIdToken) ||
                    !data.TryGetValue("tenantId", out _) ||
                    !data.TryGetValue("clientId", out _) ||
                    !data.TryGetValue("userEmail", out var expectedEmail))
                {
                    Log.Error("Missing required fields in registration request");
                    return Results.Json(new { error = "Missing required fields" }, statusCode: 400);
                }

                // Validate nonce
                if (!_pendingNonces.TryRemove(nonce, out var nonceTime) || (DateTime.UtcNow - nonceTime) > TimeSpan.FromSeconds(30))
                {
                    Log.Error("Invalid or expired nonce");
                    // Drops the key of an expired nonce; pruning only walks _pendingNonces, so
                    // nothing else would remove it.
                    _noncePrivateKeys.TryRemove(nonce, out _);
                    return Results.Json(new { error = "Invalid or expired nonce" }, statusCode: 401);
                }

                // Get server private key
                if (!_noncePrivateKeys.TryRemove(nonce, out var serverPrivateKey))
                {
                    Log.Error("Missing server private key for nonce");
                    return Results.Json(new { error = "Missing server private key for nonce" }, statusCode: 401);
                }

                // Decrypt idToken
                string idToken;
                try
                {
                    // Invalid Base64 also lands in the catch and gives 400.
                    var encryptedData = Convert.FromBase64String(encryptedIdToken);
                    idToken = CryptoHelper.DecryptHybridToken(serverPrivateKey, encryptedData);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to decrypt idToken: " + ex.Message);
                    return Results.Json(new { error = "Failed to decrypt idToken" }, statusCode: 400);
                }

                // Validate Entra ID token
                var (isValidToken, tokenEmail) = CryptoHelper.ValidateEntraToken(idToken, TenantId, ClientId);
                // The server's own address wins; the request's userEmail is used only when EMail
                // is empty or "unknown". The token's address must match it, ignoring case.
                var canonicalEmail = !string.IsNullOrEmpty(EMail) && !EMail.Equals("unknown", StringComparison.OrdinalIgnoreCase)
                    ? EMail
                    : expectedEmail;
                if (!isValidToken || !string.Equals(tokenEmail, canonicalEmail, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error($"Invalid Entra ID token or email mismatch (token='{tokenEmail}' canonical='{canonicalEmail}' EMail='{EMail}' expected='{expectedEmail}')");
                    return Results.Json(new { error = "Invalid Entra ID token or email mismatch" }, statusCode: 401);
                }

                // Verify signed nonce
                var nonceDataToVerify = Encoding.UTF8.GetBytes(nonce);
                var signature = Convert.FromBase64String(signedNonce);
                if (!CryptoHelper.VerifySignature(nonceDataToVerify, signature, sessionPublicKey))
                {
                    Log.Error("Invalid nonce signature");
                    return Results.Json(new { error = "Invalid nonce signature" }, statusCode: 401);
                }

                // Create session
                var sessionId = Guid.NewGuid().ToString("N");
                // Stores the key that later verifies session tokens for this id.
                _sessions[sessionId] = sessionPublicKey;

                Log.Info("New session registered: " + sessionId);
                return Results.Json(new { sessionId });
            }).AllowAnonymous();

            // Map user endpoints separately (authenticated)
            foreach (var endPoint in _endPoints.Values)
            {
                Log.Verbose($"Mapping endpoint {endPoint.Type} {endPoint.EndPoint}");

                // Get and Post bind one method each; WebSocket uses Map, which accepts any method,
                // so the upgrade request reaches the handler.
                var endPointBuilder = endPoint.Type switch
                {
                    EndPointType.Get => _app.MapGet(endPoint.EndPoint, endPoint.Handler),
                    EndPointType.Post => _app.MapPost(endPoint.EndPoint, endPoint.Handler),
                    EndPointType.WebSocket => _app.Map(endPoint.EndPoint, endPoint.Handler),
                    _ => throw new InvalidOperationException($"Unknown endpoint type: {endPoint.Type}")
                };

                // Anonymous endpoints skip the email, origin and token checks, but callers must
                // still be on loopback.
                if (endPoint.AllowAnonymous)
                {
                    endPointBuilder.AllowAnonymous();
                }
            }

            // Runs until the token is cancelled or the host is stopped; StopAsync cancels _cts to
            // end it.
            await _app.RunAsync(_cts.Token);
        }, _cts.Token);
    }

    /// <summary>
    /// Waits at most 500 ms for the farewell, 2 s for the host to stop and 3 s for the server task,
    /// so shutdown takes about 5.5 s at most even if sockets hang. Does nothing when Start was
    /// never called.
    /// </summary>
    public async Task StopAsync()
    {
        Log.Info($"Stopping local server (notifying {NotificationBridge.OpenCount} connected client(s))");
        if (_cts != null && _app != null)
        {
            // Best-effort one-way farewell so connected mini-apps can react
            // gracefully (dim, show "restart in progress", etc.) before the
            // socket pipelines terminate. Bounded so it can't stall shutdown.
            try
            {
                // WaitAsync gives up with a TimeoutException after 500 ms, which the catch below
                // handles, while the sends themselves keep running.
                await NotificationBridge.Publish("server:shutdown").WaitAsync(TimeSpan.FromMilliseconds(500));
            }
            catch (Exception ex)
            {
                Log.Verbose("Shutdown farewell skipped: " + ex.Message);
            }

            // Cancelling the RunAsync token also starts host shutdown, which fires
            // ApplicationStopping and aborts the notification sockets.
            _cts.Cancel();
            // Don't wait indefinitely for WebSocket connections to close gracefully
            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await _app.StopAsync(stopCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Verbose("StopAsync timed out — forcing exit");
            }
            if (_serverTask != null)
            {
                // If the server task ends within 3 s, it is awaited to observe its outcome.
                // Cancellation is expected and ignored; other exceptions reach the caller.
                if (await Task.WhenAny(_serverTask, Task.Delay(TimeSpan.FromSeconds(3))) == _serverTask)
                {
                    try { await _serverTask; } catch (OperationCanceledException) { }
                }
                else
                {
                    Log.Verbose("Server task did not complete in time — abandoning to avoid blocking exit");
                }
            }
            _cts.Dispose();
        }
    }

    public int GetConnectedClientsCount()
    {
        // Counts only sockets in the Open state, so closing or aborted sockets still held in the
        // dictionary are left out.
        var count = 0;
        foreach (var kvp in _webSocketConnections)
        {
            if (kvp.Value.State == System.Net.WebSockets.WebSocketState.Open)
            {
                count++;
            }
        }
        return count;
    }
}
