// The in-memory state of the stand-in, and its S3-compatible object store (B/s3) with the
// Signature Version 4 check. Part of the Strata stand-in; not the real service.

using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace Strata;

public sealed record Options(string User, string Bucket, long QuotaBytes, int TokenSeconds, bool Presigned,
                             string Region, string? UpdateFile, string UpdateVersion, string ClientId);

public sealed record AuthCode(string Challenge, string Redirect, string Scope, DateTime Expires);
public sealed class DeviceGrant { public required string UserCode, Scope; public DateTime Expires; public bool Approved; }
/// <summary>An access key the stub issued: brokered ones carry a session token and an expiry, device ones neither.</summary>
public sealed record Key(string Secret, string? Session, DateTime? Expires);
public sealed record Grant(string Key, string Method, string? IfMatch, string? IfNoneMatch, DateTime Expires);
/// <summary>One stored version of a key; Data null is a delete marker.</summary>
public sealed record Ver(byte[]? Data, string? Etag, DateTime At);
public sealed record Change(long Seq, string Key, string Op, string? Etag, long Size, DateTime At);
public sealed record Share(string Id, string Prefix, string Bucket, string Key, DateTime ExpiresAt, int Downloads,
                           int? MaxDownloads, bool RequireSignin, string? Note);

public sealed class Machine
{
    public required string Id, MachineId;
    public string Name = "", Platform = "", Version = "", Folder = "";
    public DateTime LastSeenAt;
    public bool Linked = true;
    public object Row() => new { id = Id, machineId = MachineId, name = Name, platform = Platform, version = Version,
        folder = Folder, lastSeenAt = LastSeenAt, linked = Linked, online = DateTime.UtcNow - LastSeenAt < TimeSpan.FromMinutes(2) };
}

/// <summary>Everything the stand-in knows. One lock (Gate) guards all of it.</summary>
public sealed class World
{
    public readonly object Gate = new();
    public readonly Dictionary<string, AuthCode> Codes = new();
    public readonly Dictionary<string, DeviceGrant> DeviceCodes = new();   // by device_code
    public readonly Dictionary<string, DateTime> Access = new();           // access token -> expiry
    public readonly Dictionary<string, string> Refresh = new();            // refresh token -> scope
    public readonly HashSet<string> DeviceTokens = new();
    public readonly Dictionary<string, Key> Keys = new();                  // by access key id
    public readonly Dictionary<string, Grant> Grants = new();
    public readonly List<Machine> Machines = [];
    public readonly Dictionary<string, Share> Shares = new();
    public readonly List<(string Path, string Change, DateTime At)> Committed = [];
    public string? Blocked;
    public readonly Dictionary<string, List<Ver>> Objects = new(StringComparer.Ordinal);
    public readonly List<Change> Feed = [];
    public long Seq;

    public Ver? Current(string key) => Objects.TryGetValue(key, out var vs) && vs[^1].Data is not null ? vs[^1] : null;

    /// <summary>Used = every stored version; older = every version but the current one.</summary>
    public (long Used, long Older) Usage()
    {
        long used = 0, older = 0;
        foreach (var vs in Objects.Values)
            for (int i = 0; i < vs.Count; i++)
            {
                long n = vs[i].Data?.Length ?? 0;
                used += n;
                if (i < vs.Count - 1) older += n;
            }
        return (used, older);
    }

    public string Put(string key, byte[] data)
    {
        var etag = Convert.ToHexStringLower(MD5.HashData(data));
        Add(key, new Ver(data, etag, DateTime.UtcNow));
        Feed.Add(new Change(++Seq, key, "put", etag, data.Length, DateTime.UtcNow));
        return etag;
    }

    public void Delete(string key)
    {
        Add(key, new Ver(null, null, DateTime.UtcNow));
        Feed.Add(new Change(++Seq, key, "delete", null, 0, DateTime.UtcNow));
    }

    /// <summary>Appends a version and keeps the current one plus at most ten older ones.</summary>
    private void Add(string key, Ver v)
    {
        if (!Objects.TryGetValue(key, out var vs)) Objects[key] = vs = [];
        vs.Add(v);
        // Versions past the current one and ten older ones are dropped here. A versioned S3 bucket
        // keeps every version unless a lifecycle rule removes them.
        if (vs.Count > 11) vs.RemoveRange(0, vs.Count - 11);
    }
}

public static class Store
{
    private static readonly Regex AuthRx = new(
        @"^AWS4-HMAC-SHA256\s+Credential=([^/,\s]+)/(\d{8})/([^/,\s]+)/s3/aws4_request,\s*SignedHeaders=([a-z0-9\-;]+),\s*Signature=([0-9a-f]{64})\s*$");
    private static readonly Regex HexRx = new("^[0-9a-f]{64}$");

    public static IResult Xml(int status, string code, string message) => Results.Content(
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>{code}</Code><Message>{SecurityElement.Escape(message)}</Message></Error>",
        "application/xml", statusCode: status);

    public static string EscapeKey(string key) => string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    public static void Map(WebApplication app, World w, Options o) => app.Map("/s3/{**rest}", async (HttpContext c) =>
    {
        var raw = c.Features.Get<IHttpRequestFeature>()!.RawTarget;
        int q = raw.IndexOf('?');
        string path = q < 0 ? raw : raw[..q], query = q < 0 ? "" : raw[(q + 1)..];
        var parts = path.Split('/', 4);   // "", "s3", bucket, key
        if (parts.Length < 4 || parts[3].Length == 0)
            return Xml(400, "InvalidRequest", "this store only answers object requests: /s3/{bucket}/{key}");
        var bucket = Uri.UnescapeDataString(parts[2]);
        var key = string.Join('/', parts[3].Split('/').Select(Uri.UnescapeDataString));
        var method = c.Request.Method;
        // HEAD, POST and bucket-level requests such as listing are refused here, though S3 serves
        // them.
        if (method is not ("GET" or "PUT" or "DELETE")) return Xml(405, "MethodNotAllowed", method + " is not supported here");

        using var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        var body = ms.ToArray();

        // Only the header form of Signature Version 4 is checked. A query-string presigned URL
        // carrying X-Amz-Signature has no Authorization header, so it is refused here, where S3
        // accepts it.
        var refused = c.Request.Query.ContainsKey("X-Strata-Grant")
            ? CheckGrant(c, bucket, key, w, o)
            : CheckSignature(c, body, path, query, w, o) ?? (bucket == o.Bucket ? null
                : Xml(403, "AccessDenied", "these keys do not reach bucket " + bucket));
        if (refused is not null) return refused;

        lock (w.Gate)
        {
            // A versionId in the query is ignored, and every request acts on the latest version.
            // S3 serves or deletes the version that is named.
            var cur = w.Current(key);
            if (method == "GET")
            {
                if (cur is null) return Xml(404, "NoSuchKey", "no such key: " + key);
                c.Response.Headers.ETag = $"\"{cur.Etag}\"";
                c.Response.Headers.LastModified = cur.At.ToString("R");
                // A Range header is ignored: the whole body comes back with 200 as
                // application/octet-stream. S3 answers such a request with 206 and returns the
                // Content-Type stored at upload.
                return Results.Bytes(cur.Data!, "application/octet-stream");
            }
            if (method == "DELETE")
            {
                if (cur is not null) w.Delete(key);
                return Results.NoContent();
            }
            string inm = c.Request.Headers.IfNoneMatch.ToString().Trim(), im = c.Request.Headers.IfMatch.ToString().Trim();
            if (cur is not null && (inm == "*" || inm.Length > 0 && inm.Trim('"') == cur.Etag))
                return Xml(412, "PreconditionFailed", "the object already exists (If-None-Match)");
            if (im.Length > 0 && (cur is null || im != "*" && im.Trim('"') != cur.Etag))
                return Xml(412, "PreconditionFailed", "the current object does not match If-Match");
            // Every stored version counts, as the drive's usedBytes does.
            var used = w.Usage().Used;
            if (used + body.Length > o.QuotaBytes)
                return Xml(403, "QuotaExceeded", $"the drive holds {used} of {o.QuotaBytes} bytes and {key} needs {body.Length} more");
            c.Response.Headers.ETag = $"\"{w.Put(key, body)}\"";
            return Results.Ok();
        }
    });

    private static IResult? CheckGrant(HttpContext c, string bucket, string key, World w, Options o)
    {
        Grant? g;
        lock (w.Gate) w.Grants.TryGetValue(c.Request.Query["X-Strata-Grant"].ToString(), out g);
        if (g is null || g.Expires < DateTime.UtcNow) return Xml(403, "AccessDenied", "unknown or expired grant");
        if (bucket != o.Bucket || g.Key != key || g.Method != c.Request.Method)
            return Xml(403, "AccessDenied", $"this grant is for {g.Method} on {g.Key}");
        if (g.IfMatch is not null && c.Request.Headers.IfMatch.ToString() != g.IfMatch
            || g.IfNoneMatch is not null && c.Request.Headers.IfNoneMatch.ToString() != g.IfNoneMatch)
            return Xml(403, "AccessDenied", "the request lacks the headers its grant says must be sent");
        return null;
    }

    /// <summary>AWS Signature Version 4 in the Authorization header; null when the request is good.</summary>
    private static IResult? CheckSignature(HttpContext c, byte[] body, string rawPath, string rawQuery, World w, Options o)
    {
        var h = c.Request.Headers;
        var m = AuthRx.Match(h.Authorization.ToString());
        if (!m.Success) return Xml(403, "AccessDenied", "no grant, and no AWS4-HMAC-SHA256 Authorization header");
        string ak = m.Groups[1].Value, date = m.Groups[2].Value, region = m.Groups[3].Value,
               signed = m.Groups[4].Value, signature = m.Groups[5].Value, amzDate = h["x-amz-date"].ToString();

        Key? k;
        lock (w.Gate) w.Keys.TryGetValue(ak, out k);
        if (k is null) return Xml(403, "AccessDenied", "unknown access key " + ak);
        if (k.Expires < DateTime.UtcNow) return Xml(403, "AccessDenied", "these keys have expired");
        if (k.Session is not null && h["x-amz-security-token"].ToString() != k.Session)
            return Xml(403, "AccessDenied", "x-amz-security-token is missing or wrong for these keys");
        if (!DateTime.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) || amzDate[..8] != date)
            return Xml(403, "AccessDenied", "x-amz-date is missing or does not match the credential scope");
        if (Math.Abs((DateTime.UtcNow - at).TotalMinutes) > 15)
            return Xml(403, "RequestTimeTooSkewed", "x-amz-date is more than 15 minutes away from now");
        if (region != o.Region) return Xml(403, "AccessDenied", $"this store's region is {o.Region}, not {region}");

        var payload = h["x-amz-content-sha256"].ToString();
        if (payload.Length == 0) return Xml(400, "InvalidRequest", "missing x-amz-content-sha256");
        // S3 accepts these aws-chunked streaming uploads, but this stub rejects them.
        if (payload.StartsWith("STREAMING-")) return Xml(501, "NotImplemented", "chunked (streaming) signatures are not supported");
        // A value that is neither 64 hex digits nor a STREAMING- form is let through unchecked. S3
        // accepts only UNSIGNED-PAYLOAD there.
        if (HexRx.IsMatch(payload) && payload != Convert.ToHexStringLower(SHA256.HashData(body)))
            return Xml(400, "XAmzContentSHA256Mismatch", "the body does not hash to x-amz-content-sha256");

        var names = signed.Split(';');
        if (!names.Contains("host")) return Xml(403, "AccessDenied", "the host header must be signed");
        var canon = new StringBuilder()
            .Append(c.Request.Method).Append('\n').Append(rawPath).Append('\n').Append(CanonicalQuery(rawQuery)).Append('\n');
        foreach (var n in names)
            canon.Append(n).Append(':').Append(string.Join(',', h[n].Select(v => Regex.Replace(v!.Trim(), @"\s+", " ")))).Append('\n');
        canon.Append('\n').Append(signed).Append('\n').Append(payload);

        var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{date}/{region}/s3/aws4_request\n" +
                     Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon.ToString())));
        var key = Encoding.UTF8.GetBytes("AWS4" + k.Secret);
        foreach (var part in new[] { date, region, "s3", "aws4_request" })
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var want = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(want), Encoding.ASCII.GetBytes(signature)) ? null
            : Xml(403, "SignatureDoesNotMatch", "the signature does not match; canonical request was:\n" + canon);
    }

    /// <summary>Query parameters decoded, re-escaped the RFC 3986 way, sorted by name then value.</summary>
    private static string CanonicalQuery(string raw) => string.Join('&', raw
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2))
        .Select(p => (N: Uri.EscapeDataString(Uri.UnescapeDataString(p[0])),
                      V: p.Length > 1 ? Uri.EscapeDataString(Uri.UnescapeDataString(p[1])) : ""))
        .OrderBy(p => p.N, StringComparer.Ordinal).ThenBy(p => p.V, StringComparer.Ordinal)
        .Select(p => p.N + "=" + p.V));
}
