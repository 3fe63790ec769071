using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// Sign-in against an OpenID Connect identity provider.
///
/// Outcrop is pointed at a site — an address and a client id, which is
/// everything the identity provider hands out — and discovers the rest.
/// It does not contain a word about any particular provider, so it signs
/// people in to Authentik, Keycloak, Zitadel, Okta, Azure or a company's
/// own server without being told which.
///
///   PKCE               The default, and all that is wanted for a client
///                      somebody downloads and many people use. The
///                      identity provider offers the code only to someone
///                      who shows what they started with, so a client with
///                      no secret to print can be used openly.
///
///   Device             `--device`. No browser opened and nothing to
///                      paste back, for when the browser is on another
///                      machine.
///
/// Every request is a plain HTTP call with the two libraries underneath
/// Outcrop, so this works wherever it runs and on whichever OS it is on.
/// </summary>
public sealed class Auth
{
    /// <summary>The redirect URIs the Outcrop client registration allows.</summary>
    public static readonly int[] Ports = { 53682, 53683, 53684 };

    /// <summary>
    /// Case-insensitive reading tolerates providers that vary key casing. Nulls are left out when a
    /// session is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient http;
    private readonly Signin site;
    private readonly ISecretStore store;

    public const string SessionKey = "session";

    public Auth(HttpClient http, Signin site, ISecretStore store)
    {
        this.http = http;
        this.site = site;
        this.store = store;
    }

    // --- discovery ----------------------------------------------------

    private Disco? disco;

    private async Task<Disco> DiscoverAsync(CancellationToken ct)
    {
        // Discovery is fetched at most once per Auth instance. A failed fetch throws before
        // anything is cached, so the next call tries again.
        if (disco is not null) return disco;

        // Trailing slashes are trimmed so an authority given with or without one yields a single
        // slash before .well-known.
        var url = site.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
        var response = await http.GetAsync(url, ct);

        if (!response.IsSuccessStatusCode)
            throw new OutcropException(
                $"the identity provider at {site.Authority} did not answer " +
                $"its discovery document ({(int)response.StatusCode})");

        var body = await response.Content.ReadAsStringAsync(ct);
        return disco = JsonSerializer.Deserialize<Disco>(body, Json)
                ?? throw new OutcropException("the discovery document could not be read");
    }

    // --- the authorization code flow with PKCE ------------------------

    public async Task<Session> LoginAsync(CancellationToken ct = default)
    {
        var d = await DiscoverAsync(ct);

        // Only these fixed ports are tried, in order, because each redirect URI must match the
        // client registration exactly.
        var (listener, redirect) = OpenListener();
        if (listener is null)
            throw new OutcropException(
                $"none of the ports {string.Join(", ", Ports)} is free, and the identity " +
                "provider only accepts those three. Close whatever is using them, or run " +
                "`outcrop login --device`.");

        using (listener)
        {
            // 48 random bytes make a 64-character verifier with no padding to trim, inside the 43
            // to 128 characters PKCE allows.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
            // S256 hashes the ASCII text of the verifier, not the random bytes behind it. The
            // token request later sends that same verifier string, so both must come from the one
            // value.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // 16 random bytes make a 22-character state. It is compared exactly against what comes
            // back on the callback.
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));

            var url = d.Authorization + "?" + Form(new Dictionary<string, string>
            {
                ["client_id"] = site.ClientId,
                ["response_type"] = "code",
                ["scope"] = site.Scopes,
                ["redirect_uri"] = redirect,
                ["state"] = state,
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256"
            });

            Console.WriteLine("Opening your browser to sign in.");
            Console.WriteLine("If it does not open, paste this into a browser on this machine:");
            Console.WriteLine();
            Console.WriteLine($"  {url}");
            Console.WriteLine();
            // Failure to open a browser is swallowed. The URL is printed first, so the user can
            // still paste it.
            OpenBrowser(url);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline is linked to ct, so whichever comes first stops the wait.
            deadline.CancelAfter(TimeSpan.FromMinutes(5));

            string? code = null, error = null;
            while (code is null && error is null)
            {
                HttpListenerContext context;
                // Each wait is tied to the five-minute deadline. Cancellation, either by the
                // caller or the deadline, becomes a timeout message.
                try { context = await listener.GetContextAsync().WaitAsync(deadline.Token); }
                catch (OperationCanceledException)
                { throw new OutcropException("timed out waiting for the browser to come back"); }

                var query = context.Request.QueryString;
                // A hit with neither code nor error, such as a favicon, gets a 404 and is not
                // counted. Only a request carrying one of the two can end the loop.
                if (query["code"] is null && query["error"] is null)
                {
                    // A favicon or some other stray hit; ignore it.
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // Ordinal comparison. On a mismatch the page says so and the loop keeps listening,
                // so a stray or stale callback cannot end the wait or supply the code.
                if (!string.Equals(query["state"], state, StringComparison.Ordinal))
                {
                    // Not one of ours. Refuse it without reading it.
                    Reply(context, "That sign-in did not match this request. Close this window and try again.");
                    continue;
                }

                code = query["code"];
                error = query["error"];
                Reply(context, code is not null
                    ? "Signed in. You can close this window and go back to Outcrop."
                    : $"Sign-in failed: {error}. You can close this window.");
            }

            // Leaving the loop means code or error was set. A null code therefore means the
            // provider sent an error.
            if (code is null)
                throw new OutcropException($"the identity provider refused the sign-in: {error}");

            return await ExchangeAsync(d.Token, new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["client_id"] = site.ClientId,
                ["code_verifier"] = verifier
            }, ct);
        }
    }

    // --- the device flow ----------------------------------------------

    public async Task<Session> LoginDeviceAsync(CancellationToken ct = default)
    {
        var d = await DiscoverAsync(ct);
        if (d.DeviceAuthorization is null)
            throw new OutcropException("this identity provider does not offer the device flow");

        var response = await http.PostAsync(d.DeviceAuthorization,
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = site.ClientId,
                ["scope"] = site.Scopes
            }), ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new OutcropException($"the identity provider refused a device code: {body}");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var deviceCode = root.GetProperty("device_code").GetString()!;
        var userCode = root.GetProperty("user_code").GetString()!;
        var url = root.TryGetProperty("verification_uri_complete", out var c) ? c.GetString()
                  : root.GetProperty("verification_uri").GetString();
        // Defaults when the provider omits them: poll every 5 seconds, give up after 600.
        int interval = root.TryGetProperty("interval", out var i) ? i.GetInt32() : 5;
        int expires = root.TryGetProperty("expires_in", out var e2) ? e2.GetInt32() : 600;

        Console.WriteLine();
        Console.WriteLine($"  Open   {url}");
        Console.WriteLine($"  Code   {userCode}");
        Console.WriteLine();
        Console.WriteLine("Waiting for you to approve it…");

        var until = DateTimeOffset.UtcNow.AddSeconds(expires);
        while (DateTimeOffset.UtcNow < until)
        {
            // The delay comes before the first poll, so the provider gets a full interval before
            // it is first asked.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);

            var poll = await http.PostAsync(d.Token, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = deviceCode,
                ["client_id"] = site.ClientId
            }), ct);

            var pollBody = await poll.Content.ReadAsStringAsync(ct);
            // A successful poll stores the session and ends the flow right away.
            if (poll.IsSuccessStatusCode) return Store(pollBody);

            // RFC 8628 errors that mean "keep waiting" rather than "stop".
            // A body that is not JSON, such as a gateway's error page, is reported by its status.
            string? error = null;
            try
            {
                using var pd = JsonDocument.Parse(pollBody);
                error = pd.RootElement.TryGetProperty("error", out var er) ? er.GetString() : null;
            }
            catch (JsonException) { error = $"HTTP {(int)poll.StatusCode}"; }

            // slow_down adds 5 seconds to the interval for good, as device polling requires. A
            // 5-second interval becomes 10, then 15.
            if (error == "slow_down") interval += 5;
            else if (error != "authorization_pending")
                throw new OutcropException($"the sign-in was not completed: {error ?? pollBody}");
        }

        throw new OutcropException("the code expired before it was approved");
    }

    // --- use it -------------------------------------------------------

    /// <summary>Returns a usable session, refreshing it if needs be.</summary>
    public async Task<Session> CurrentAsync(CancellationToken ct = default)
    {
        var session = Load() ?? throw new OutcropException("not signed in — run `outcrop login`");
        if (!session.NeedsRefresh) return session;

        if (session.RefreshToken is null)
            throw new OutcropException("this sign-in has expired and carries no refresh token " +
                                       "— run `outcrop login`");

        var d = await DiscoverAsync(ct);
        
        try
        {
            return await ExchangeAsync(d.Token, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = session.RefreshToken,
                ["client_id"] = site.ClientId
            }, ct);
        }
        catch (SessionExpiredException) { throw; }
        catch (OutcropException e)
        {
            throw new OutcropException($"your sign-in could not be renewed ({e.Message}). Run `outcrop login`.");
        }
    }

    /// <summary>
    /// Whether a sign-in is stored at all — without reading it, so it never
    /// prompts. This is what lets the leader start talking to a host that is
    /// there but down while nobody is signed in, where <see cref="Load"/>
    /// (and the keyring read behind it) would do the enrolling twice.
    /// </summary>
    public bool HasSession()
    {
        // Any failure of the store counts as "present". A later Load then does the real read and
        // surfaces the problem, rather than this check pretending nobody is signed in.
        try { return store.Get(SessionKey) is { Length: > 0 }; }
        catch { return true; }   // cannot tell — say it is there, and let the next read ask
    }

    public Session? Load()
    {
        var raw = store.Get(SessionKey);
        if (raw is null) return null;
        // A record that will not deserialize is returned as null, so CurrentAsync reports "not
        // signed in".
        try { return JsonSerializer.Deserialize<Session>(raw, Json); }
        catch { return null; }   // a corrupt record is treated as absent, rather than fatal
    }

    public async Task<string> LogoutAsync(CancellationToken ct = default)
    {
        var session = Load();
        var outcome = "was not signed in";

        if (session?.RefreshToken is { } rt)
        {
            // This hopeful outcome is set first and replaced by the branches below when revocation
            // does not happen or fails.
            outcome = "signed out, and the refresh token was revoked at the identity provider";
            try
            {
                var d = await DiscoverAsync(ct);
                if (d.Revocation is null)
                {
                    outcome = "signed out locally — this provider offers no revocation endpoint";
                }
                else
                {
                    var response = await http.PostAsync(d.Revocation, new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["token"] = rt,
                        ["token_type_hint"] = "refresh_token",
                        ["client_id"] = site.ClientId
                    }), ct);

                    if (!response.IsSuccessStatusCode)
                        outcome = $"signed out locally, but the identity provider refused the " +
                                  $"revocation ({(int)response.StatusCode}) — the token stays valid until it expires";
                }
            }
            catch (Exception e)
            {
                outcome = $"signed out locally, but the identity provider could not be reached ({e.Message}) — " +
                          "the token stays valid until it expires";
            }
        }

        // The local session is deleted whatever the revocation gave: no refresh token, no
        // endpoint, refusal or unreachable provider.
        store.Delete(SessionKey);
        return outcome;
    }

    /// <summary>Where the session is kept, for `whoami`.</summary>
    public string StoreDescription => store.Describe;

    // --- plumbing -----------------------------------------------------

    private async Task<Session> ExchangeAsync(string endpoint,
                                              Dictionary<string, string> form, CancellationToken ct)
    {
        var response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // The reason prefers error_description, then error. If the body is not JSON, the raw
            // body is shown instead.
            var reason = "";
            try
            {
                using var d = JsonDocument.Parse(body);
                reason = d.RootElement.TryGetProperty("error_description", out var c) ? c.GetString() ?? ""
                       : d.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? ""
                       : "";
            }
            catch { reason = body; }

            var error = "";
            try
            {
                using var d = JsonDocument.Parse(body);
                error = d.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            }
            catch { }

            // invalid_grant means the refresh token itself is no longer accepted. It gets its own
            // exception so callers can tell "sign in again" from a passing failure.
            if (error == "invalid_grant")
                throw new SessionExpiredException($"your sign-in has expired and cannot be renewed ({reason}).");

            throw new OutcropException($"the identity provider refused the exchange: {reason}");
        }

        return Store(body);
    }

    private Session Store(string tokenResponse)
    {
        using var doc = JsonDocument.Parse(tokenResponse);
        var root = doc.RootElement;

        var accessToken = root.GetProperty("access_token").GetString()!;
        // Without expires_in an hour is assumed. ExpiresAt is counted from the local clock at the
        // moment of storing, not from when the provider issued the token.
        int expiresIn = root.TryGetProperty("expires_in", out var c) ? c.GetInt32() : 3600;
        // A refresh reply without a refresh_token stores a session with none. The next expiry then
        // demands a fresh login.
        string? refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;

        // Username is best effort. Nothing below depends on it being right.
        var claims = ReadClaims(accessToken);
        var who = claims.GetValueOrDefault("preferred_username")
                  ?? claims.GetValueOrDefault("email");

        var session = new Session(
            AccessToken: accessToken,
            ExpiresAt: DateTimeOffset.UtcNow.AddSeconds(expiresIn),
            RefreshToken: refresh,
            Username: who,
            Subject: claims.GetValueOrDefault("sub"),
            Authority: site.Authority,
            ClientId: site.ClientId);

        // The stored record is replaced before returning, so a refreshed session overwrites the
        // old one in full.
        store.Set(SessionKey, JsonSerializer.Serialize(session, Json));
        return session;
    }

    /// <summary>
    /// Reads the claims out of a JWT without verifying them.
    /// Only ever used to find out who signed in, for the daemon's
    /// identity signal. No decision depends on this being believed.
    /// </summary>
    public static Dictionary<string, string> ReadClaims(string jwt)
    {
        // A token that is not a JWT, or is unreadable, gives an empty dictionary, never an
        // exception.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var parts = jwt.Split('.');
        if (parts.Length < 2) return result;

        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        // Base64url drops the '=' padding, and Convert.FromBase64String wants a length that is a
        // multiple of four. A 10-character segment gets (4 - 2) % 4 = 2 pad characters. An
        // 8-character one gets (4 - 0) % 4 = 0, because the outer % 4 turns a would-be 4 into 0.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');

        try
        {
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            foreach (var p in doc.RootElement.EnumerateObject())
                result[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() ?? "" : p.Value.ToString();
        }
        catch { }
        return result;
    }

    private static (HttpListener? Listener, string Redirect) OpenListener()
    {
        foreach (var port in Ports)
        {
            var l = new HttpListener();
            // The listener binds only to the loopback address. Its prefix is the root, so the
            // /callback path is not enforced.
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                l.Start();
                return (l, $"http://127.0.0.1:{port}/callback");
            }
            catch (HttpListenerException) { l.Close(); }
            catch (System.Net.Sockets.SocketException) { l.Close(); }
        }
        // A null listener means every port was taken. The caller turns that into the error that
        // points at --device.
        return (null, "");
    }

    private static void Reply(HttpListenerContext ctx, string message)
    {
        // The message is HTML-encoded, since an error can echo text taken from the callback query.
        var page = "<!doctype html><meta charset=utf-8><title>Outcrop</title>" +
                   "<body style=\"font:16px system-ui;margin:4rem auto;max-width:32rem;text-align:center\">" +
                   $"<h2>Outcrop</h2><p>{WebUtility.HtmlEncode(message)}</p>";
        var bytes = Encoding.UTF8.GetBytes(page);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", url);
            else
            {
                // On other systems a browser opens only if xdg-open is found. Otherwise nothing
                // happens.
                var opener = Secrets.Which("xdg-open");
                if (opener is not null) Process.Start(opener, url);
            }
        }
        catch { }
    }

    /// <summary>
    /// Keys and values are both percent-escaped, so scopes with spaces and redirect URIs survive in
    /// the query string.
    /// </summary>
    private static string Form(Dictionary<string, string> d) =>
        string.Join("&", d.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));

    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // --- types --------------------------------------------------------

    public sealed record Session(
        string AccessToken,
        DateTimeOffset ExpiresAt,
        string? RefreshToken,
        string? Username,
        string? Subject,
        string Authority,
        string ClientId)
    {
        /// <summary>True when the token should be renewed before it is used again.</summary>
        public bool NeedsRefresh => DateTimeOffset.UtcNow >= ExpiresAt.AddMinutes(-2);
    }

    /// <summary>
    /// Authorization and Token are required by the code that uses them. Revocation and device
    /// endpoints are optional and checked for null before use.
    /// </summary>
    private sealed record Disco(
        [property: JsonPropertyName("authorization_endpoint")] string Authorization,
        [property: JsonPropertyName("token_endpoint")] string Token,
        [property: JsonPropertyName("revocation_endpoint")] string? Revocation,
        [property: JsonPropertyName("device_authorization_endpoint")] string? DeviceAuthorization);
}
