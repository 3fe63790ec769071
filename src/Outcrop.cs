namespace Outcrop;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Somewhere the S3 credentials for a transfer come from.</summary>
public interface ICredentialSource
{
    ValueTask<S3Creds> GetAsync(CancellationToken ct = default);
    string Describe { get; }
}

/// <summary>The least a program must offer for somewhere to keep a secret.</summary>
public interface ISecretStore
{
    string Describe { get; }
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}

/// <summary>What to say, and how loud.  Info is the quiet one.</summary>
public enum NoticeKind
{
    Info,
    Warning,
    Error,
}

/// <summary>How well what went up is protected.</summary>
public enum ProtectionLevel
{
    /// <summary>
    /// Unknown is listed first so that default(ProtectionLevel) means Unknown.
    /// </summary>
    Unknown,
    Open,
    Private,
    Encrypted,
}

/// <summary>Everything the shipper knows about a drive on the console.</summary>
public sealed record Drive(
    [property: JsonPropertyName("bucket")] string Bucket,
    [property: JsonPropertyName("endpoint")] string Endpoint,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("quotaBytes")] long QuotaBytes,
    [property: JsonPropertyName("usedBytes")] long UsedBytes = 0,
    [property: JsonPropertyName("availableBytes")] long AvailableBytes = 0,
    [property: JsonPropertyName("versionBytes")] long VersionBytes = 0,
    [property: JsonPropertyName("usageComplete")] bool UsageComplete = false)
{
    /// <summary>Ask the console for the drive.</summary>
    public static async Task<Drive> FetchAsync(
        HttpClient http, string console, string accessToken, CancellationToken ct = default)
    {
        // Trimming keeps a console given with a trailing slash from producing "//api".
        using var req = new HttpRequestMessage(HttpMethod.Get, console.TrimEnd('/') + "/api/outcrop/drive");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        req.Headers.TryAddWithoutValidation("User-Agent", "Outcrop/" + BuildInfo.Version);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so a failed answer can still supply its "error"
        // text.
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            string? err = null;
            // A body that is not JSON, or an "error" that is not a string, throws here and falls
            // through to the message with the status code, such as "(401)".
            try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("error", out var e)) err = e.GetString(); }
            catch { }
            throw new OutcropException(err ?? $"the console would not name your drive ({(int)resp.StatusCode})");
        }
        // A JSON null body deserialises to null and hits the throw below. Usage fields missing
        // from the answer take their defaults of zero and false.
        return JsonSerializer.Deserialize<Drive>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new OutcropException("the console's answer could not be read");
    }
}
