// Stand-in for the web portal (a plain sign-in service) and the licence server.
// For tests and local runs only: it listens on 127.0.0.1 only, keeps everything in memory,
// signs with a key made at start-up, and the licence part refuses everything but the time.

using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalServer;

/// <summary>One entry of the cloudOperationStatus reply.</summary>
public sealed record CloudOperationSpec(string Operation, bool Allowed = true, bool Hidden = false, int ExpectedDuration = 0);

/// <summary>
/// Web portal and licence server in one HttpListener on http://127.0.0.1:PORT/.
/// Portal routes sit at the root, the licence server under /licensing.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private const string IdentityProvider = "welnodor";
    private const string Issuer = "portal-stand-in";
    private const string Audience = "webportal-client";

    private static readonly string[] LegalDocumentKeys =
    {
        "privacyNoticeTruSmilePhoto", "termsAndConditionsTruSmilePhoto",
        "privacyNoticeTruSmileVideo", "termsAndConditionsTruSmileVideo",
        "privacyNoticeCrownGeneration", "termsAndConditionsCrownGeneration",
    };

    private static readonly string[] BearerRoutes =
    {
        "/userDetails", "/logout", "/appInfo", "/totalUserCredits", "/requestCloudOperation", "/cloudOperationStatus",
    };

    private readonly object _gate = new();
    private readonly HttpListener _listener;
    private readonly Task _acceptLoop;
    private readonly RSA _rsa;
    private readonly X509Certificate2 _certificate;
    private readonly SigningCredentials _signing;
    private readonly CloudOperationSpec[] _operations;
    private readonly Dictionary<string, UserEntry> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SessionEntry> _sessionsById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SessionEntry> _sessionsByRefreshToken = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AccessEntry> _accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SecretEntry> _secrets = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _appInfos = new();
    private readonly List<string> _paths = new();
    private long _nextUserId = 1001;
    private volatile bool _disposed;

    private StandInServer(int port, IEnumerable<CloudOperationSpec>? operations)
    {
        _operations = operations?.ToArray() ?? Array.Empty<CloudOperationSpec>();

        _rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Portal Stand-In (tests only)", _rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        SessionCertificateBase64 = Convert.ToBase64String(_certificate.Export(X509ContentType.Cert));
        var key = new RsaSecurityKey(_rsa)
        {
            KeyId = _certificate.Thumbprint,
            CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false },
        };
        _signing = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);

        _listener = Listen(port, out var actualPort);
        Port = actualPort;
        BaseUri = new Uri($"http://127.0.0.1:{Port}/");
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }
    public Uri BaseUri { get; }
    public Uri LoginUri => new(BaseUri, "login");
    public Uri DiscoveryUri => new(BaseUri, "links");
    public string LicenseServerBaseUrl => $"http://127.0.0.1:{Port}/licensing";

    /// <summary>Base64 DER of the self-signed certificate whose key signs links and session JWTs.</summary>
    public string SessionCertificateBase64 { get; }

    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan SessionLifetime { get; set; } = TimeSpan.FromDays(30);

    /// <summary>Bodies received on appInfo, in order.</summary>
    public IReadOnlyList<string> ReceivedAppInfos { get { lock (_gate) return _appInfos.ToArray(); } }

    /// <summary>Absolute paths of every request received (portal and licence server), in order.</summary>
    public IReadOnlyList<string> ReceivedPaths { get { lock (_gate) return _paths.ToArray(); } }

    public static StandInServer Start(int port = 0, IEnumerable<(string user, string password)>? users = null,
        IEnumerable<CloudOperationSpec>? operations = null)
    {
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var server = new StandInServer(port, operations);
        foreach (var (user, password) in users ?? Enumerable.Empty<(string, string)>()) server.AddUser(user, password);
        return server;
    }

    /// <summary>Adds a user, or changes the password of a known one (its id stays).</summary>
    public void AddUser(string user, string password)
    {
        if (string.IsNullOrEmpty(user)) throw new ArgumentException("empty user name", nameof(user));
        lock (_gate)
        {
            if (_users.TryGetValue(user, out var known)) known.Password = password ?? "";
            else _users[user] = new UserEntry(user, _nextUserId++) { Password = password ?? "" };
        }
    }

    /// <summary>Adds credits to a user's balance (starts at 0).</summary>
    public void GiveCredits(string user, double credits)
    {
        lock (_gate) KnownUser(user).Credits += credits;
    }

    /// <summary>Stores a one-time secret; secretJson must be a JSON value.</summary>
    public void PutSecret(string uuid, string secretJson, DateTimeOffset createdAt, DateTimeOffset expiresAt)
    {
        var value = JToken.Parse(secretJson);
        lock (_gate) _secrets[uuid] = new SecretEntry(value, createdAt, expiresAt);
    }

    /// <summary>Moves the session end into the past: refresh answers 410 "Session expired".</summary>
    public void ExpireSession(string sessionId)
    {
        lock (_gate) KnownSession(sessionId).EndsAt = DateTimeOffset.UtcNow.AddSeconds(-1);
    }

    /// <summary>Terminates the session: refresh answers 410 "Session terminated" with the message.</summary>
    public void TerminateSession(string sessionId, string message)
    {
        lock (_gate)
        {
            var session = KnownSession(sessionId);
            session.Terminated = true;
            session.TerminationMessage = message ?? "";
        }
    }

    /// <summary>Number of requests whose path is <paramref name="path"/> or lies under it ("/licensing" counts "/licensing/time").</summary>
    public int RequestCount(string path)
    {
        var p = "/" + path.Trim('/');
        lock (_gate) return _paths.Count(x => x == p || x.StartsWith(p == "/" ? "/" : p + "/", StringComparison.Ordinal));
    }

    /// <summary>
    /// Creates a session for a known user and returns the login message JSON (the object the
    /// login page posts). The /login route uses exactly this.
    /// </summary>
    public string CreateLoginMessageJson(string user)
    {
        lock (_gate)
        {
            var (session, accessToken) = CreateSession(KnownUser(user));
            var message = SessionObject(session, accessToken);
            message["messages"] = new JArray();
            message["userHasRealIdentity"] = true;
            return message.ToString(Formatting.None);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        try { _acceptLoop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        lock (_gate)
        {
            _certificate.Dispose();
            _rsa.Dispose();
        }
    }

    // ---------------------------------------------------------------- transport

    private static HttpListener Listen(int port, out int actualPort)
    {
        for (var attempt = 0; ; attempt++)
        {
            var candidate = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{candidate}/");
            try
            {
                listener.Start();
                actualPort = candidate;
                return listener;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 10)
            {
                listener.Close(); // someone took the port between probe and start: try another
            }
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_disposed)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private sealed record Reply(int Status, string Body, string ContentType = "application/json",
        IReadOnlyDictionary<string, string>? Headers = null);

    private async Task HandleAsync(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            var path = context.Request.Url!.AbsolutePath;
            lock (_gate) _paths.Add(path);
            reply = Route(context.Request, path, body);
        }
        catch (JsonException e)
        {
            reply = Json(400, Error("Bad Request", "request body is not the expected JSON: " + e.Message));
        }
        catch (Exception e)
        {
            reply = Json(500, Error("Internal Server Error", e.Message));
        }

        try
        {
            var response = context.Response;
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType + "; charset=utf-8";
            foreach (var (name, value) in reply.Headers ?? new Dictionary<string, string>()) response.Headers[name] = value;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            // client went away or the server is stopping
        }
    }

    private static Reply Json(int status, JToken body) => new(status, body.ToString(Formatting.None));

    private static Reply Html(int status, string html) => new(status, html, "text/html");

    private static JObject Error(string error, string? message = null)
    {
        var o = new JObject { ["error"] = error };
        if (message != null) o["message"] = message;
        return o;
    }

    private static JObject ParseObject(string body) =>
        string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");

    private static long Epoch(DateTimeOffset t) => t.ToUnixTimeSeconds();

    // ---------------------------------------------------------------- routing

    private Reply Route(HttpListenerRequest request, string path, string body)
    {
        if (path == "/licensing" || path.StartsWith("/licensing/", StringComparison.Ordinal))
        {
            // The licence server always refuses: only the time is answered.
            return path == "/licensing/time" && request.HttpMethod == "GET"
                ? Json(200, new JObject { ["time"] = Iso(DateTimeOffset.UtcNow) })
                : Json(403, Error("Forbidden", "licence refused"));
        }

        if (path == "/links") return Links();
        if (path == "/login") return request.HttpMethod == "POST" ? Login(request, body) : Html(200, LoginFormHtml);
        if (path == "/refreshToken") return Refresh(ParseObject(body));
        if (path == "/ssoSession") return SingleSignOn(ParseObject(body));
        if (path.StartsWith("/secrets/", StringComparison.Ordinal)) return ConsumeSecret(path.Substring("/secrets/".Length).Trim('/'));
        if (path == "/apiDoc" || path.StartsWith("/legal/", StringComparison.Ordinal))
            return Html(200, $"<!DOCTYPE html><html><body><p>Stand-in page {WebUtility.HtmlEncode(path)}.</p></body></html>");
        if (!BearerRoutes.Contains(path)) return Json(400, Error("Bad Request", "unknown route " + path));

        lock (_gate)
        {
            var session = Authenticate(request);
            if (session == null) return Json(401, Error("Unauthorized", "unknown or expired access token"));
            var user = _users[session.User];
            switch (path)
            {
                case "/userDetails":
                    return Json(200, new JObject
                    {
                        ["id"] = user.Id,
                        ["title"] = "",
                        ["userType"] = "user",
                        ["firstName"] = user.Name,
                        ["lastName"] = "User",
                        ["emailAddress"] = user.Name.Contains('@') ? user.Name : user.Name + "@example.invalid",
                        ["preferredLanguage"] = "en",
                        ["isEnabled"] = true,
                    });
                case "/logout":
                    session.LoggedOut = true;
                    return Json(200, new JObject());
                case "/appInfo":
                    _appInfos.Add(body);
                    return Json(200, new JObject());
                case "/totalUserCredits":
                    return Json(200, new JObject { ["totalCredits"] = user.Credits });
                case "/requestCloudOperation":
                    return CreateCloudOperation(user, ParseObject(body));
                default: // "/cloudOperationStatus"
                    return Json(200, new JObject
                    {
                        ["cloudEnabled"] = true,
                        ["cloudTsAndCsApproved"] = true,
                        ["cloudTsAndCsUrl"] = new Uri(BaseUri, "legal/cloudTermsAndConditions").ToString(),
                        ["cloudUrl"] = BaseUri.ToString(),
                        ["operations"] = new JArray(_operations.Select(o => new JObject
                        {
                            ["operation"] = o.Operation,
                            ["allowed"] = o.Allowed,
                            ["hidden"] = o.Hidden,
                            ["expectedDuration"] = o.ExpectedDuration,
                        })),
                    });
            }
        }
    }

    // ---------------------------------------------------------------- portal: discovery

    private Reply Links()
    {
        string At(string relative) => new Uri(BaseUri, relative).ToString();
        var links = new Dictionary<string, string>
        {
            ["links"] = DiscoveryUri.ToString(),
            ["apiBase"] = BaseUri.ToString(),
            ["apiDoc"] = At("apiDoc"),
            ["userDetails"] = At("userDetails"),
            ["refreshToken"] = At("refreshToken"),
            ["logout"] = At("logout"),
            ["appInfo"] = At("appInfo"),
            ["requestCloudOperation"] = At("requestCloudOperation"),
            ["cloudOperationStatus"] = At("cloudOperationStatus"),
            ["totalUserCredits"] = At("totalUserCredits"),
            ["ssoSession"] = At("ssoSession"),
            ["secrets"] = At("secrets/"),
        };
        foreach (var key in LegalDocumentKeys) links[key] = At("legal/" + key);

        // Signed text: {"k":"v",...} with keys in SortedDictionary order and raw values, as
        // ApiLinksValidation.ToSortedJsonString rebuilds it.
        var signed = "{" + string.Join(",", new SortedDictionary<string, string>(links).Select(kv => $"\"{kv.Key}\":\"{kv.Value}\"")) + "}";
        byte[] signature;
        lock (_gate) signature = _rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        return new Reply(200, JsonConvert.SerializeObject(links),
            Headers: new Dictionary<string, string> { ["x-legacy-signature"] = Convert.ToBase64String(signature) });
    }

    // ---------------------------------------------------------------- portal: sign-in and sessions

    private const string LoginFormHtml =
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in (stand-in)</title></head><body>" +
        "<form method=\"post\">" +
        "<label>User <input name=\"username\" autocomplete=\"username\"></label> " +
        "<label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\"></label> " +
        "<button type=\"submit\">Sign in</button></form></body></html>";

    private Reply Login(HttpListenerRequest request, string body)
    {
        var form = HttpUtility.ParseQueryString(body);
        var user = form["username"] ?? "";
        var password = form["password"] ?? "";
        lock (_gate)
        {
            if (!_users.TryGetValue(user, out var known) || known.Password != password)
                return Json(401, Error("Unauthorized", "wrong user name or password"));
        }

        var message = CreateLoginMessageJson(user);
        var accept = request.Headers["Accept"] ?? "";
        if (accept.Contains("application/json", StringComparison.OrdinalIgnoreCase)) return new Reply(200, message);

        // For a browser or WebView2: the page posts the message object to the host.
        var literal = message.Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026");
        return Html(200,
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Signed in (stand-in)</title></head><body>" +
            "<p>Signed in.</p><script>(function(){var m=" + literal + ";" +
            "if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage(JSON.stringify(m));}})();" +
            "</script></body></html>");
    }

    private Reply Refresh(JObject request)
    {
        if ((string?)request["grant_type"] != "refresh_token")
            return Json(400, Error("unsupported_grant_type", "grant_type must be refresh_token"));
        var refreshToken = (string?)request["refresh_token"] ?? "";
        lock (_gate)
        {
            if (!_sessionsByRefreshToken.TryGetValue(refreshToken, out var session))
                return Json(401, Error("Unauthorized", "unknown refresh token"));
            if (session.Terminated)
                return Json(410, new JObject { ["error"] = "Session terminated", ["message"] = session.TerminationMessage });
            if (!session.IsLive(DateTimeOffset.UtcNow))
                return Json(410, new JObject { ["error"] = "Session expired" });

            // The refresh token stays the same, so ref_tkn in the session JWT still matches.
            return Json(200, new JObject
            {
                ["accessToken"] = IssueAccessToken(session),
                ["refreshToken"] = session.RefreshToken,
                ["sessionToken"] = session.SessionJwt,
            });
        }
    }

    private Reply SingleSignOn(JObject request)
    {
        var accessToken = (string?)request["userAccessToken"] ?? "";
        var sessionId = (string?)request["sessionId"] ?? "";
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (!_accessTokens.TryGetValue(accessToken, out var access) || access.ExpiresAt <= now ||
                !string.Equals(access.Session.Id, sessionId, StringComparison.OrdinalIgnoreCase) || !access.Session.IsLive(now))
                return Json(401, Error("Unauthorized", "no live session for that access token and session id"));

            var (session, newAccessToken) = CreateSession(_users[access.Session.User]);
            return Json(200, SessionObject(session, newAccessToken));
        }
    }

    /// <summary>Caller holds _gate.</summary>
    private SessionEntry? Authenticate(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header.Substring("Bearer ".Length).Trim();
        var now = DateTimeOffset.UtcNow;
        return _accessTokens.TryGetValue(token, out var access) && access.ExpiresAt > now && access.Session.IsLive(now)
            ? access.Session
            : null;
    }

    /// <summary>Caller holds _gate.</summary>
    private (SessionEntry Session, string AccessToken) CreateSession(UserEntry user)
    {
        var now = DateTimeOffset.UtcNow;
        var sessionId = Guid.NewGuid().ToString("D");
        var refreshToken = Guid.NewGuid().ToString("D");
        var endsAt = now + SessionLifetime;
        var sessionJwt = SignJwt(new JwtPayload
        {
            { "sub", user.Name },
            { "sid", sessionId },
            { "ref_tkn", refreshToken },
            { "iat", Epoch(now) },
            { "nbf", Epoch(now) },
            { "exp", Epoch(endsAt) },
            { "iss", Issuer },
            { "aud", Audience },
        });
        var session = new SessionEntry(sessionId, user.Name, refreshToken, sessionJwt) { EndsAt = endsAt };
        _sessionsById[sessionId] = session;
        _sessionsByRefreshToken[refreshToken] = session;
        return (session, IssueAccessToken(session));
    }

    /// <summary>Caller holds _gate.</summary>
    private string IssueAccessToken(SessionEntry session)
    {
        var now = DateTimeOffset.UtcNow;
        var expiresAt = now + AccessTokenLifetime;
        var token = SignJwt(new JwtPayload
        {
            { "sub", session.User },
            { "sid", session.Id },
            { "jti", Guid.NewGuid().ToString("D") },
            { "iat", Epoch(now) },
            { "nbf", Epoch(now) },
            { "exp", Epoch(expiresAt) },
            { "iss", Issuer },
            { "aud", Audience },
        });
        _accessTokens[token] = new AccessEntry(session, expiresAt);
        return token;
    }

    private string SignJwt(JwtPayload payload) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(_signing), payload));

    private static JObject SessionObject(SessionEntry session, string accessToken) => new()
    {
        ["username"] = session.User,
        ["identityProvider"] = IdentityProvider,
        ["accessToken"] = accessToken,
        ["refreshToken"] = session.RefreshToken,
        ["sessionId"] = session.Id,
        ["sessionJwt"] = session.SessionJwt,
    };

    // ---------------------------------------------------------------- portal: cloud and secrets

    /// <summary>Caller holds _gate.</summary>
    private Reply CreateCloudOperation(UserEntry user, JObject request)
    {
        var units = (int?)request["unitCount"] ?? 0;
        if (units < 0) return Json(400, Error("Bad Request", "unitCount must not be negative"));
        if (user.Credits < units) return Json(402, Error("Payment Required", "Insufficient funds"));
        user.Credits -= units;
        return Json(200, new JObject { ["uuid"] = Guid.NewGuid().ToString("D") });
    }

    private Reply ConsumeSecret(string uuid)
    {
        lock (_gate)
        {
            if (!_secrets.Remove(uuid, out var secret)) return Json(410, Error("Gone"));
            return Json(200, new JObject
            {
                ["secret"] = secret.Value,
                ["createdAt"] = Iso(secret.CreatedAt),
                ["expiresAt"] = Iso(secret.ExpiresAt),
            });
        }
    }

    // ---------------------------------------------------------------- state

    /// <summary>Caller holds _gate.</summary>
    private UserEntry KnownUser(string user) =>
        _users.TryGetValue(user ?? "", out var known) ? known : throw new ArgumentException($"unknown user '{user}'", nameof(user));

    /// <summary>Caller holds _gate.</summary>
    private SessionEntry KnownSession(string sessionId) =>
        _sessionsById.TryGetValue(sessionId ?? "", out var session) ? session : throw new ArgumentException($"unknown session '{sessionId}'", nameof(sessionId));

    private sealed class UserEntry(string name, long id)
    {
        public string Name { get; } = name;
        public long Id { get; } = id;
        public string Password { get; set; } = "";
        public double Credits { get; set; }
    }

    private sealed class SessionEntry(string id, string user, string refreshToken, string sessionJwt)
    {
        public string Id { get; } = id;
        public string User { get; } = user;
        public string RefreshToken { get; } = refreshToken;
        public string SessionJwt { get; } = sessionJwt;
        public DateTimeOffset EndsAt { get; set; }
        public bool LoggedOut { get; set; }
        public bool Terminated { get; set; }
        public string TerminationMessage { get; set; } = "";
        public bool IsLive(DateTimeOffset now) => !LoggedOut && !Terminated && EndsAt > now;
    }

    private sealed record AccessEntry(SessionEntry Session, DateTimeOffset ExpiresAt);

    private sealed record SecretEntry(JToken Value, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
}
