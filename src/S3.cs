using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Outcrop;

/// <summary>
/// Objects at <c>{wire}/{bucket}/{key}</c>, path-style. Each request is either signed here with
/// AWS Signature Version 4 from the credential source, or, when the console brokers requests, sent
/// to the URL the console granted. Writes are always conditional, so two computers never trample
/// one file: the object plane answers 412 to the second.
/// </summary>
public sealed class S3
{
    private readonly HttpClient http;
    private readonly string wire;
    private readonly ICredentialSource credentials;
    private readonly IObjectRequests? grants;

    public S3(HttpClient http, string wire, ICredentialSource credentials, IObjectRequests? grants = null)
    {
        this.http = http;
        // A wire given as a bare host is spoken to over https.
        this.wire = (wire.Contains("://") ? wire : "https://" + wire).TrimEnd('/');
        this.credentials = credentials;
        this.grants = grants;
    }

    /// <summary>Downloads an object into a file. Returns its ETag, or null when the object is gone.</summary>
    public async Task<string?> GetAsync(string bucket, string key, string toFile, CancellationToken ct = default)
    {
        using var req = await RequestAsync(bucket, key, HttpMethod.Get, null, null, null, ct);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        await ThrowUnlessOkAsync(resp, "download", key, ct);
        await using (var file = File.Create(toFile))
            await resp.Content.CopyToAsync(file, ct);
        return resp.Headers.ETag?.Tag;
    }

    /// <summary>
    /// Uploads a file as an object, guarded by <paramref name="ifMatch"/> (the ETag it replaces)
    /// or, with none, by If-None-Match: * so that it is only created. Returns the new ETag, or null
    /// when the guard failed because someone else wrote first.
    /// </summary>
    public async Task<string?> PutAsync(string bucket, string key, string fromFile, string? ifMatch, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(fromFile, ct);
        using var req = await RequestAsync(bucket, key, HttpMethod.Put, ifMatch, ifMatch is null ? "*" : null, bytes, ct);
        using var resp = await http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.PreconditionFailed) return null;
        await ThrowUnlessOkAsync(resp, "upload", key, ct);
        var etag = resp.Headers.ETag?.Tag ?? "";
        if (grants is not null) await grants.ConfirmAsync(key, etag, ct);
        return etag;
    }

    private async Task<HttpRequestMessage> RequestAsync(string bucket, string key, HttpMethod method,
        string? ifMatch, string? ifNoneMatch, byte[]? body, CancellationToken ct)
    {
        HttpRequestMessage req;
        if (grants is not null)
            req = await grants.ForAsync(bucket, key, method, ifMatch, ifNoneMatch, ct, body?.LongLength);
        else
        {
            req = new HttpRequestMessage(method, wire + "/" + Uri.EscapeDataString(bucket) + "/" +
                string.Join("/", key.Split('/').Select(Uri.EscapeDataString)));
            if (ifMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            if (ifNoneMatch is not null) req.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
            await SignAsync(req, body ?? [], ct);
        }
        if (body is not null) req.Content = new ByteArrayContent(body);
        return req;
    }

    /// <summary>AWS Signature Version 4 over host, the payload hash, the date and any session token.</summary>
    private async Task SignAsync(HttpRequestMessage req, byte[] body, CancellationToken ct)
    {
        var c = await credentials.GetAsync(ct);
        var region = c.Region is { Length: > 0 } r ? r : "us-east-1";
        var now = DateTime.UtcNow;
        var date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var stamp = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var payload = Hex(SHA256.HashData(body));
        var uri = req.RequestUri!;

        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port,
            ["x-amz-content-sha256"] = payload,
            ["x-amz-date"] = stamp,
        };
        if (c.SessionToken is { Length: > 0 } token) headers["x-amz-security-token"] = token;
        foreach (var (name, value) in headers)
            if (name != "host") req.Headers.TryAddWithoutValidation(name, value);

        var signed = string.Join(";", headers.Keys);
        var canonical = string.Join("\n", req.Method.Method, uri.AbsolutePath, "",
            string.Concat(headers.Select(h => h.Key + ":" + h.Value + "\n")), signed, payload);
        var scope = $"{date}/{region}/s3/aws4_request";
        var toSign = $"AWS4-HMAC-SHA256\n{stamp}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";

        var key = Encoding.UTF8.GetBytes("AWS4" + c.SecretKey);
        foreach (var part in new[] { date, region, "s3", "aws4_request" })
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));
        req.Headers.Authorization = new AuthenticationHeaderValue("AWS4-HMAC-SHA256",
            $"Credential={c.AccessKey}/{scope}, SignedHeaders={signed}, Signature={signature}");
    }

    private static async Task ThrowUnlessOkAsync(HttpResponseMessage resp, string what, string key, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (Api.IsUnlinked(body)) throw new UnlinkedException();
        // A refusal of this one file is the file's problem; a server in trouble is the pass's.
        if ((int)resp.StatusCode >= 500) resp.EnsureSuccessStatusCode();
        throw new OutcropException($"the drive refused the {what} of {key} ({(int)resp.StatusCode})");
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
