// A stand-in for the Strata console, its object store and its sign-in, for running and testing
// Outcrop here; not the real service. One process, everything in memory, gone when it stops.
// What it speaks, as Outcrop calls it:
//   B/oidc            a plain OpenID Connect provider (PKCE code flow, device flow, refresh, revoke)
//   B/api/outcrop     the console's API for Outcrop (drive, credentials, presign, change feed, ...)
//   B/devices         enrolment of a computer nobody signs in at
//   B/drive, B/b/...  the pages of the drive and of one file, which Outcrop opens in a browser
//   B/s3              an S3-compatible, versioned object store (SigV4 or presigned grants)
//
//   dotnet run --project stubs/Strata -- --urls http://127.0.0.1:5080 [--user alice] [--bucket NAME]
//       [--quota-bytes N] [--token-seconds N] [--presigned] [--region R] [--client-id ID]
//       [--update-file PATH --update-version V]

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Strata;

// Our own flags are taken out here; the rest (--urls and anything ASP.NET understands) goes to the builder.
string[] valued = ["--user", "--bucket", "--quota-bytes", "--token-seconds", "--region", "--update-file", "--update-version", "--client-id"];
var flags = new Dictionary<string, string>();
var rest = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--presigned") flags[args[i]] = "";
    else if (valued.Contains(args[i]) && i + 1 < args.Length) flags[args[i]] = args[++i];
    else rest.Add(args[i]);
}
string Flag(string name, string fallback) => flags.GetValueOrDefault(name, fallback);
var user = Flag("--user", "alice");
var o = new Options(user, Flag("--bucket", user + "-drive"), long.Parse(Flag("--quota-bytes", "1073741824")),
    int.Parse(Flag("--token-seconds", "3600")), flags.ContainsKey("--presigned"), Flag("--region", "site-1"),
    flags.GetValueOrDefault("--update-file"), Flag("--update-version", "1.0.0"), Flag("--client-id", "outcrop"));

var builder = WebApplication.CreateBuilder(rest.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
var app = builder.Build();
var w = new World();
const string Scopes = "openid profile offline_access";
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"Strata stand-in on {string.Join(", ", app.Urls)}: user {o.User}, bucket {o.Bucket}, region {o.Region}, " +
    $"mode {(o.Presigned ? "presigned" : "browser")}. Not the real service; everything is in memory."));

// --- helpers ---------------------------------------------------------

string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
string Rand(int bytes) => B64U(RandomNumberGenerator.GetBytes(bytes));
string B64U(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
IResult Err(int status, string error) => Results.Json(new { error }, statusCode: status);
IResult OAuthErr(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);
IResult Html(string body, int status = 200) => Results.Content(
    "<!doctype html><meta charset=utf-8><title>Strata (stand-in)</title>" +
    "<body style=\"font:16px system-ui;margin:4rem auto;max-width:34rem\"><h2>Strata (stand-in)</h2>" + body,
    "text/html; charset=utf-8", statusCode: status);

// A bearer is good when it is a live access token this stub issued, or (where allowed) a device token.
bool Authorized(HttpContext c, bool deviceOk = false)
{
    var h = c.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
    var t = h[7..].Trim();
    lock (w.Gate) return w.Access.TryGetValue(t, out var exp) && exp > DateTime.UtcNow || deviceOk && w.DeviceTokens.Contains(t);
}
IResult NoBearer() => Err(401, "a valid bearer token is required");

IResult Tokens(string scope, string? refresh)
{
    var exp = DateTime.UtcNow.AddSeconds(o.TokenSeconds);
    // The third part of this token is random bytes, not an HS256 signature over the first two, so
    // it works only as a lookup key into w.Access. No id_token is returned either, unlike an
    // OpenID Connect provider answering with the openid scope.
    var jwt = B64U(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" })) + "." +
              B64U(JsonSerializer.SerializeToUtf8Bytes(new { sub = "user-" + o.User, preferred_username = o.User,
                  exp = new DateTimeOffset(exp).ToUnixTimeSeconds() })) + "." + Rand(32);
    refresh ??= Rand(32);
    lock (w.Gate) { w.Access[jwt] = exp; w.Refresh[refresh] = scope; }
    return Results.Json(new { access_token = jwt, token_type = "Bearer", expires_in = o.TokenSeconds, refresh_token = refresh, scope });
}

// Signing in again from a machine that was unlinked links it again.
void Relink(HttpContext c)
{
    var id = c.Request.Headers["X-Outcrop-Machine"].ToString();
    lock (w.Gate) foreach (var m in w.Machines) if (id.Length > 0 && m.MachineId == id) m.Linked = true;
}

// --- machine check: console API and store ------------------------------

app.Use(async (c, next) =>
{
    var p = c.Request.Path;
    var id = c.Request.Headers["X-Outcrop-Machine"].ToString();
    // /signin is left out: a machine must be able to ask how to sign in, since signing in re-links it.
    if (id.Length > 0 && (p.StartsWithSegments("/api/outcrop") && p != "/api/outcrop/signin" || p.StartsWithSegments("/s3")))
    {
        bool unlinked = false;
        lock (w.Gate)
            foreach (var m in w.Machines.Where(m => m.MachineId == id)) { m.LastSeenAt = DateTime.UtcNow; unlinked = !m.Linked; }
        if (unlinked)
        {
            c.Response.StatusCode = 403;
            await c.Response.WriteAsJsonAsync(new { error = "machine_unlinked" });
            return;
        }
    }
    await next(c);
});

// --- sign-in: a plain OpenID Connect stand-in -------------------------

app.MapGet("/oidc/.well-known/openid-configuration", (HttpContext c) =>
{
    var a = Base(c) + "/oidc";
    // OpenID Connect Discovery requires jwks_uri, subject_types_supported and
    // id_token_signing_alg_values_supported, and this document has none of them.
    return Results.Json(new { issuer = a, authorization_endpoint = a + "/authorize", token_endpoint = a + "/token",
        revocation_endpoint = a + "/revoke", device_authorization_endpoint = a + "/device",
        response_types_supported = new[] { "code" }, code_challenge_methods_supported = new[] { "S256" } });
});

app.MapGet("/oidc/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
    // Only loopback redirects with an explicit port pass, and no client registration is consulted.
    // A provider checks redirect_uri against the URIs registered for the client.
    if (!redirect.StartsWith("http://127.0.0.1:") || !Uri.TryCreate(redirect, UriKind.Absolute, out var r) || r.IsDefaultPort)
        return Html("<p>redirect_uri must be http://127.0.0.1:PORT/…</p>", 400);
    if (q["client_id"] != o.ClientId) return Html("<p>Unknown client_id.</p>", 400);
    string Back(string query) => redirect + (redirect.Contains('?') ? "&" : "?") + query +
                                 (state.Length > 0 ? "&state=" + Uri.EscapeDataString(state) : "");
    if (q["response_type"] != "code") return Results.Redirect(Back("error=unsupported_response_type"));
    if (q["code_challenge_method"] != "S256" || q["code_challenge"].ToString().Length < 43)
        return Results.Redirect(Back("error=invalid_request&error_description=" + Uri.EscapeDataString("PKCE with S256 is required")));
    // The code is issued at once, with no sign-in or consent page. The tokens it later yields are
    // always for the --user given at start.
    var code = Rand(32);
    var scope = q["scope"].ToString() is { Length: > 0 } s ? s : Scopes;
    lock (w.Gate) w.Codes[code] = new AuthCode(q["code_challenge"].ToString(), redirect, scope, DateTime.UtcNow.AddMinutes(5));
    return Results.Redirect(Back("code=" + code));
});

app.MapPost("/oidc/token", async (HttpContext c) =>
{
    if (!c.Request.HasFormContentType) return OAuthErr("invalid_request", "a form body is expected");
    var f = await c.Request.ReadFormAsync();
    if (f["client_id"] != o.ClientId) return OAuthErr("invalid_client", "unknown client_id");
    switch (f["grant_type"].ToString())
    {
        case "authorization_code":
        {
            AuthCode? ac;
            lock (w.Gate) w.Codes.Remove(f["code"].ToString(), out ac);   // a code is good once, right or wrong
            if (ac is null || ac.Expires < DateTime.UtcNow) return OAuthErr("invalid_grant", "unknown, used or expired code");
            if (f["redirect_uri"] != ac.Redirect) return OAuthErr("invalid_grant", "redirect_uri does not match the one authorized");
            var verifier = f["code_verifier"].ToString();
            if (verifier.Length is < 43 or > 128 || B64U(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != ac.Challenge)
                return OAuthErr("invalid_grant", "code_verifier does not match the code_challenge");
            Relink(c);
            return Tokens(ac.Scope, null);
        }
        case "refresh_token":
        {
            var rt = f["refresh_token"].ToString();
            string? scope;
            lock (w.Gate) w.Refresh.TryGetValue(rt, out scope);
            return scope is null ? OAuthErr("invalid_grant", "the refresh token is revoked or unknown") : Tokens(scope, rt);
        }
        case "urn:ietf:params:oauth:grant-type:device_code":
        {
            var dc = f["device_code"].ToString();
            DeviceGrant? d;
            lock (w.Gate)
            {
                w.DeviceCodes.TryGetValue(dc, out d);
                if (d is not null && (d.Approved || d.Expires < DateTime.UtcNow)) w.DeviceCodes.Remove(dc);
            }
            if (d is null) return OAuthErr("invalid_grant", "unknown or already used device code");
            if (d.Expires < DateTime.UtcNow) return OAuthErr("expired_token", "the device code has expired");
            // RFC 8628 defines slow_down and access_denied, but this stub never returns either,
            // however fast the polling.
            if (!d.Approved) return OAuthErr("authorization_pending", "not approved yet");
            Relink(c);
            return Tokens(d.Scope, null);
        }
        default: return OAuthErr("unsupported_grant_type", "unsupported grant_type");
    }
});

app.MapPost("/oidc/revoke", async (HttpContext c) =>
{
    if (c.Request.HasFormContentType)
    {
        var token = (await c.Request.ReadFormAsync())["token"].ToString();
        lock (w.Gate) { w.Refresh.Remove(token); w.Access.Remove(token); }
    }
    return Results.Ok();
});

app.MapPost("/oidc/device", async (HttpContext c) =>
{
    var f = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
    if (f is null || f["client_id"] != o.ClientId) return OAuthErr("invalid_client", "unknown client_id");
    var letters = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
    var userCode = letters[..4] + "-" + letters[4..];
    var deviceCode = Rand(32);
    var scope = f["scope"].ToString() is { Length: > 0 } s ? s : Scopes;
    lock (w.Gate) w.DeviceCodes[deviceCode] = new DeviceGrant { UserCode = userCode, Scope = scope, Expires = DateTime.UtcNow.AddSeconds(600) };
    var verify = Base(c) + "/oidc/verify";
    return Results.Json(new { device_code = deviceCode, user_code = userCode, verification_uri = verify,
        verification_uri_complete = verify + "?user_code=" + userCode, interval = 1, expires_in = 600 });
});

app.MapGet("/oidc/verify", (HttpContext c) =>
{
    var code = c.Request.Query["user_code"].ToString().Trim().ToUpperInvariant();
    if (code.Length == 0)
        return Html("<form method=get action=/oidc/verify><p>Enter the code your device shows:</p>" +
                    "<input name=user_code autofocus> <button>Approve</button></form>");
    DeviceGrant? d;
    lock (w.Gate)
    {
        d = w.DeviceCodes.Values.FirstOrDefault(x => x.UserCode == code && x.Expires > DateTime.UtcNow);
        // Whoever opens this page with the code approves it without signing in. A provider's
        // verification page signs the user in first.
        if (d is not null) d.Approved = true;
    }
    return d is null
        ? Html($"<p>The code {WebUtility.HtmlEncode(code)} is unknown or has expired.</p>", 404)
        : Html($"<p>Approved: the device with code {code} is signed in as {WebUtility.HtmlEncode(o.User)}. You can close this window.</p>");
});

// --- the console API ---------------------------------------------------

var api = app.MapGroup("/api/outcrop");

api.MapGet("/signin", (HttpContext c) => Results.Json(new { authority = Base(c) + "/oidc", clientId = o.ClientId,
    scopes = Scopes, wire = Base(c) + "/s3", mode = o.Presigned ? "presigned" : "browser" }));

api.MapGet("/drive", (HttpContext c) =>
{
    if (!Authorized(c)) return NoBearer();
    (long used, long older) u;
    lock (w.Gate) u = w.Usage();
    return Results.Json(new { bucket = o.Bucket, endpoint = Base(c) + "/s3", region = o.Region, quotaBytes = o.QuotaBytes,
        usedBytes = u.used, availableBytes = Math.Max(0, o.QuotaBytes - u.used), versionBytes = u.older, usageComplete = true });
});

api.MapPost("/{bucket}/credentials", (HttpContext c, string bucket) =>
{
    if (!Authorized(c)) return NoBearer();
    if (bucket != o.Bucket) return Err(404, "no such drive: " + bucket);
    string ak = "ASIA" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", 16), secret = Rand(30), session = Rand(48);
    var expires = DateTime.UtcNow.AddHours(1);
    lock (w.Gate) w.Keys[ak] = new Key(secret, session, expires);
    return Results.Json(new { accessKeyId = ak, secretAccessKey = secret, sessionToken = session, expiration = expires,
        bucket, endpoint = Base(c) + "/s3", region = o.Region });
});

api.MapPost("/presign", (HttpContext c, PresignAsk ask) =>
{
    if (!Authorized(c)) return NoBearer();
    var method = ask.Method?.ToUpperInvariant();
    if (method is not ("GET" or "PUT")) return Err(400, "method must be GET or PUT");
    if (string.IsNullOrEmpty(ask.Path)) return Err(400, "path is required");
    lock (w.Gate)
    {
        var used = w.Usage().Used;
        if (method == "PUT" && ask.Size is long size && used + size > o.QuotaBytes)
            return Results.Json(new { usedBytes = used, quotaBytes = o.QuotaBytes, neededBytes = size }, statusCode: 507);
        var id = Rand(24);
        w.Grants[id] = new Grant(ask.Path, method, ask.IfMatch, ask.IfNoneMatch, DateTime.UtcNow.AddSeconds(900));
        var mustSend = new Dictionary<string, string>();
        if (ask.IfMatch is not null) mustSend["If-Match"] = ask.IfMatch;
        if (ask.IfNoneMatch is not null) mustSend["If-None-Match"] = ask.IfNoneMatch;
        var url = $"{Base(c)}/s3/{Uri.EscapeDataString(o.Bucket)}/{Store.EscapeKey(ask.Path)}?X-Strata-Grant={id}";
        return Results.Json(new { url, expiresInSeconds = 900, mustSend });
    }
});

api.MapPost("/committed", (HttpContext c, CommittedNote note) =>
{
    if (!Authorized(c)) return NoBearer();
    lock (w.Gate) w.Committed.Add((note.Path ?? "", note.Change ?? "", DateTime.UtcNow));
    return Results.NoContent();
});

IResult Changes(HttpContext c, string bucket)
{
    if (!Authorized(c, deviceOk: true)) return NoBearer();
    if (bucket != o.Bucket) return Err(404, "no such drive: " + bucket);
    long since = long.TryParse(c.Request.Query["since"], out var s) ? s : 0;
    int limit = int.TryParse(c.Request.Query["limit"], out var l) && l > 0 ? l : 1000;
    lock (w.Gate) return Results.Json(new { cursor = w.Seq, changes = w.Feed.Where(x => x.Seq > since).Take(limit).ToList() });
}
api.MapGet("/{bucket}/changes", (HttpContext c, string bucket) => Changes(c, bucket));
api.MapGet("/changes", (HttpContext c) => Changes(c, o.Bucket));

api.MapPost("/{bucket}/delete", (HttpContext c, string bucket, string key) =>
{
    if (!Authorized(c)) return NoBearer();
    if (bucket != o.Bucket) return Err(404, "no such drive: " + bucket);
    lock (w.Gate)
    {
        if (w.Current(key) is null) return Err(404, "no such file: " + key);
        w.Delete(key);
    }
    return Results.NoContent();
});

api.MapPost("/{bucket}/blocked", async (HttpContext c, string bucket) =>
{
    if (!Authorized(c)) return NoBearer();
    if (bucket != o.Bucket) return Err(404, "no such drive: " + bucket);
    var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
    try { JsonDocument.Parse(text).Dispose(); } catch (JsonException) { return Err(400, "the body is not JSON"); }
    lock (w.Gate) w.Blocked = text;
    return Results.NoContent();
});

api.MapGet("/{bucket}/blocked", (HttpContext c, string bucket) =>
{
    if (!Authorized(c)) return NoBearer();
    if (bucket != o.Bucket) return Err(404, "no such drive: " + bucket);
    lock (w.Gate) return Results.Content(w.Blocked ?? "{\"blocked\":[]}", "application/json");
});

api.MapPost("/machines", (HttpContext c, MachineAsk ask) =>
{
    if (!Authorized(c)) return NoBearer();
    if (string.IsNullOrEmpty(ask.MachineId)) return Err(400, "machineId is required");
    lock (w.Gate)
    {
        var m = w.Machines.Find(x => x.MachineId == ask.MachineId);
        if (m is null) w.Machines.Add(m = new Machine { Id = "m" + (w.Machines.Count + 1), MachineId = ask.MachineId });
        (m.Name, m.Platform, m.Version, m.Folder) = (ask.Name ?? "", ask.Platform ?? "", ask.Version ?? "", ask.Folder ?? "");
        m.LastSeenAt = DateTime.UtcNow;
    }
    return Results.NoContent();
});

api.MapGet("/machines", (HttpContext c) =>
{
    if (!Authorized(c)) return NoBearer();
    lock (w.Gate) return Results.Json(w.Machines.Select(m => m.Row()).ToList());
});

api.MapPost("/machines/{id}/unlink", (HttpContext c, string id) =>
{
    if (!Authorized(c)) return NoBearer();
    lock (w.Gate)
    {
        var m = w.Machines.Find(x => x.Id == id);
        if (m is null) return Err(404, "no such computer");
        m.Linked = false;
        return Results.Json(m.Row());
    }
});

api.MapGet("/shares", (HttpContext c) =>
{
    if (!Authorized(c)) return NoBearer();
    lock (w.Gate)
        return Results.Json(w.Shares.Values.Where(s => s.ExpiresAt > DateTime.UtcNow && !(s.Downloads >= s.MaxDownloads))
            .OrderBy(s => s.ExpiresAt).ToList());
});

api.MapPost("/shares", (HttpContext c, ShareAsk ask) =>
{
    if (!Authorized(c)) return NoBearer();
    if (string.IsNullOrEmpty(ask.Key)) return Err(400, "key is required");
    if (ask.MaxDownloads is < 1) return Err(400, "maxDownloads must be at least 1");
    lock (w.Gate)
    {
        if (w.Current(ask.Key) is null) return Err(404, "no such file: " + ask.Key);
        var slash = ask.Key.LastIndexOf('/');
        var share = new Share(Rand(9), slash < 0 ? "" : ask.Key[..(slash + 1)], o.Bucket, ask.Key, DateTime.UtcNow.AddDays(7),
                              0, ask.MaxDownloads, ask.RequireSignin ?? false, ask.Note);
        w.Shares[share.Id] = share;
        return Results.Json(share);
    }
});

api.MapPost("/shares/{id}/revoke", (HttpContext c, string id) =>
{
    if (!Authorized(c)) return NoBearer();
    lock (w.Gate) return w.Shares.Remove(id) ? Results.Json(new { id, revoked = true }) : Err(404, "no such share");
});

api.MapGet("/update", (HttpContext c) =>
{
    if (o.UpdateFile is null) return Results.NoContent();
    if (!File.Exists(o.UpdateFile)) return Err(404, "the update file is missing");
    var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(o.UpdateFile)));
    return Results.Json(new { version = o.UpdateVersion, url = Base(c) + "/api/outcrop/update/file", sha256 = sha });
});

api.MapGet("/update/file", () => o.UpdateFile is not null && File.Exists(o.UpdateFile)
    ? Results.File(File.ReadAllBytes(o.UpdateFile), "application/octet-stream", Path.GetFileName(o.UpdateFile))
    : Err(404, "no update is offered"));

// --- enrolment of a computer nobody signs in at -------------------------

app.MapGet("/devices", () => Html(
    $"<p>Enrol a device for {WebUtility.HtmlEncode(o.Bucket)}: it gets its own token and storage keys, shown once.</p>" +
    "<form method=post action=/devices><button>Enrol a device</button></form>"));

app.MapPost("/devices", (HttpContext c) =>
{
    string b = Base(c), token = Rand(32), secret = Rand(30),
           ak = "AKIA" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", 16);
    lock (w.Gate) { w.DeviceTokens.Add(token); w.Keys[ak] = new Key(secret, null, null); }
    var code = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { Endpoint = b, Wire = b + "/s3", Bucket = o.Bucket,
        DeviceToken = token, AccessKey = ak, SecretKey = secret, Region = o.Region }));
    return Results.Text(
        "Enrolled. These are shown once.\n" +
        $"outcrop setup --code {code}\n" +
        $"Or by hand: outcrop setup --endpoint {b} --wire {b}/s3 --bucket {o.Bucket} --token {token} " +
        $"--access-key {ak} --secret-key {secret} --region {o.Region} --folder <path>\n", "text/plain");
});

// --- the console's pages that Outcrop opens (`show`, the settings page's Strata button) ---

app.MapGet("/drive", () =>
{
    long used;
    lock (w.Gate) used = w.Usage().Used;
    return Html($"<p>Your drive {WebUtility.HtmlEncode(o.Bucket)}: {used} of {o.QuotaBytes} bytes used.</p>");
});

app.MapGet("/b/{bucket}/object", (string bucket, string key) =>
{
    Ver? v;
    lock (w.Gate) v = bucket == o.Bucket ? w.Current(key) : null;
    return v is null
        ? Html($"<p>{WebUtility.HtmlEncode(bucket)} holds no file {WebUtility.HtmlEncode(key)}.</p>", 404)
        : Html($"<p>{WebUtility.HtmlEncode(key)} in {WebUtility.HtmlEncode(bucket)}: {v.Data!.Length} bytes, last changed {v.At:u}.</p>");
});

Store.Map(app, w, o);
app.Run();

record PresignAsk(string? Path, string? Method, string? IfMatch, string? IfNoneMatch, long? Size);
record CommittedNote(string? Path, string? Change);
record MachineAsk(string? MachineId, string? Name, string? Platform, string? Version, string? Folder);
record ShareAsk(string? Key, string? Note, int? MaxDownloads, bool? RequireSignin);
