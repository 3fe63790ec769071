using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// The console's change feed: every write the drive accepts, numbered in order. Reading from a
/// cursor is how a computer learns what changed elsewhere without listing the whole drive.
/// </summary>
public sealed class Feed(HttpClient http, string endpoint, Func<CancellationToken, Task<string?>> token, bool presigned = false)
{
    public sealed record Change(
        [property: JsonPropertyName("seq")] long Seq,
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("op")] string Op,
        [property: JsonPropertyName("etag")] string? ETag,
        [property: JsonPropertyName("size")] long Size);

    /// <summary>The changes after a cursor, oldest first, and the newest sequence number the feed holds.</summary>
    public sealed record Page(
        [property: JsonPropertyName("changes")] IReadOnlyList<Change> Changes,
        [property: JsonPropertyName("cursor")] long Cursor);

    public async Task<Page?> ChangesAsync(string bucket, long since, int limit, CancellationToken ct = default)
    {
        // With presigned requests the console knows the bucket from the sign-in, as it does for a grant.
        var url = endpoint.TrimEnd('/') + (presigned ? "/api/outcrop" : "/api/outcrop/" + Uri.EscapeDataString(bucket)) +
                  $"/changes?since={since}&limit={limit}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(ct));
        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (Api.IsUnlinked(body)) throw new UnlinkedException();
        if (!resp.IsSuccessStatusCode)
            throw new OutcropException($"the console would not list the changes to {bucket} ({(int)resp.StatusCode})");
        return JsonSerializer.Deserialize<Page>(body);
    }
}
