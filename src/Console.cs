using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// Property names are fixed by the JSON attributes, so renaming a member here does not change what
/// is serialized.
/// </summary>
public sealed record StatusProgress(
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("done")] int Done,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("bytesDone")] long BytesDone,
    [property: JsonPropertyName("bytesTotal")] long BytesTotal);

/// <summary>Expiry is unknown (null) for keys that carry no expiration, such as stored device keys.</summary>
public sealed record S3Creds(
    string AccessKey, string SecretKey, string SessionToken, string Region, DateTimeOffset? Expires);

/// <summary>Static device keys, for consoles that have not learned to broker yet.</summary>
public sealed class StaticCredentials(
    string accessKey, string secretKey, string region) : ICredentialSource
{
    public ValueTask<S3Creds> GetAsync(CancellationToken ct = default)
        => new(new S3Creds(accessKey, secretKey, null, region, null));

    public string Describe => "a device key, stored in the config file and revocable from the console";
}

/// <summary>
/// Short-lived keys the console issues against your sign-in. Nothing long-lived is embedded: a
/// lost machine costs at most one session, and re-running outcrop refreshes it the same way.
/// </summary>
public sealed class BrokeredCredentials(
    HttpClient http, string console, string bucket,
    Func<CancellationToken, Task<string?>> accessToken) : ICredentialSource
{
    /// <summary>
    /// One refresh at a time; the lock is released in the finally block even when the request or
    /// parsing throws, leaving the previous keys in place.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private S3Creds? held;

    public string Describe => "an hour-long session brokered from your sign-in, held in memory only";

    public async ValueTask<S3Creds> GetAsync(CancellationToken ct = default)
    {
        // Cached keys are reused only while more than five minutes remain before expiry, so a key
        // fetched at 12:00 expiring 13:00 is replaced on the first call after 12:55. Keys with no
        // expiry are never served from here and always go through the refresh path.
        if (held?.Expires is { } valid && DateTimeOffset.UtcNow < valid.AddMinutes(-5)) return held;
        await gate.WaitAsync(ct);
        try
        {
            // Someone else may have refreshed while this one waited.
            if (held?.Expires is { } still && DateTimeOffset.UtcNow < still.AddMinutes(-5)) return held;
            string? token = await accessToken(ct);
            using var request = new HttpRequestMessage(HttpMethod.Post,
                console.TrimEnd('/') + "/api/outcrop/" + Uri.EscapeDataString(bucket) + "/credentials");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            request.Headers.TryAddWithoutValidation("User-Agent", "Outcrop/" + BuildInfo.Version);
            using HttpResponseMessage response = await http.SendAsync(request, ct);
            string text = await response.Content.ReadAsStringAsync(ct);
            // A 404 is reported as a membership problem before the body is examined, so it never
            // reaches the unlinked or generic error paths.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new OutcropException(
                    $"the console does not recognise {bucket} as yours. It may have been removed, or "
                    + "your team membership may have changed — sign out and in again.");
            // Checked on the body before the success test, so an unlinked reply is reported as
            // UnlinkedException whatever its status code.
            if (Api.IsUnlinked(text)) throw new UnlinkedException();
            if (!response.IsSuccessStatusCode)
                throw new OutcropException($"the console would not issue storage credentials ({(int)response.StatusCode}): {text}");
            // Matching is case-insensitive; a JSON null body yields null and is reported as
            // unreadable.
            Response r = JsonSerializer.Deserialize<Response>(text, new JsonSerializerOptions
                { PropertyNameCaseInsensitive = true }) ?? throw new OutcropException("the credential response could not be read");
            held = new S3Creds(r.AccessKeyId, r.SecretAccessKey, r.SessionToken, r.Region, r.Expiration);
            return held;
        }
        finally { gate.Release(); }
    }

    private sealed record Response(
        [property: JsonPropertyName("accessKeyId")] string AccessKeyId,
        [property: JsonPropertyName("secretAccessKey")] string SecretAccessKey,
        [property: JsonPropertyName("sessionToken")] string SessionToken,
        [property: JsonPropertyName("expiration")] DateTimeOffset Expiration,
        [property: JsonPropertyName("bucket")] string Bucket,
        [property: JsonPropertyName("endpoint")] string Endpoint,
        [property: JsonPropertyName("region")] string Region);
}

/// <summary>Somewhere the requests for one object come from, when the console signs them
/// instead of this computer.</summary>
public interface IObjectRequests
{
    Task<HttpRequestMessage> ForAsync(string bucket, string key, HttpMethod method,
                                      string? ifMatch = null, string? ifNoneMatch = null,
                                      CancellationToken ct = default, long? size = null);

    /// <summary>Says that a write has landed.</summary>
    Task ConfirmAsync(string key, string change, CancellationToken ct = default);
}
