using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Outcrop;

/// <summary>
/// Brokered access to the object plane. Instead of handing out an AWS signature
/// for the caller to attach, the sync service returns a presigned URL and the caller
/// sends the request to it, adding only the headers the grant says must be sent -
/// there is no signature and no credential in the client path. The shape of every
/// call is unchanged and only the URL being sent to moves.
///
/// An atomic write is a conditional PUT carrying <c>If-Match</c> or
/// <c>If-None-Match</c>, which the service puts into the grant so the object plane is
/// still what stops two machines from trampling one file.
/// </summary>
public sealed class BrokeredRequests : IObjectRequests
{
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly Func<CancellationToken, Task<string>> _token;

    /// <summary>
    /// The endpoint is the sync service base; token is called once per request with the caller's
    /// cancellation token.
    /// </summary>
    public BrokeredRequests(HttpClient http, string endpoint, Func<CancellationToken, Task<string>> token)
    {
        _http = http;
        _endpoint = endpoint;
        _token = token;
    }

    /// <summary>There is no signature over the body.</summary>
    public bool SignsPayload => false;

    public async Task<HttpRequestMessage> ForAsync(string bucket, string key, HttpMethod method,
                                                   string? ifMatch = null, string? ifNoneMatch = null,
                                                   CancellationToken ct = default, long? size = null)
    {
        // Ask the service to authorise this exact verb on this exact key, with the guard a
        // conditional write needs. <c>size</c> is only sent for a write, so a file that would fill
        // the outcrop is refused here.
        using HttpRequestMessage ask = new(HttpMethod.Post, _endpoint.TrimEnd('/') + "/api/outcrop/presign")
        {
            Content = JsonContent.Create(new PresignAsk(key, method.Method, ifMatch, ifNoneMatch,
                                                       method == HttpMethod.Put ? size : null))
        };
        // A fresh token is fetched for every presign, so the token source decides on caching and
        // refresh.
        ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));

        using HttpResponseMessage resp = await _http.SendAsync(ask, ct);
        // 507 is checked before the general failure test so a full outcrop gets its own message
        // instead of the generic refusal. Any field the body lacks prints as "?".
        if (resp.StatusCode == HttpStatusCode.InsufficientStorage)
        {
            // The one refusal worth reading: a full outcrop.
            Full? full = await resp.Content.ReadFromJsonAsync<Full>(ct);
            // needed is only appended when the service reports it, so the message reads correctly
            // without it.
            long? need = full?.NeededBytes;
            throw new OutcropException($"Your {BuildInfo.Product} is full: {Mb(full?.UsedBytes)} of {Mb(full?.QuotaBytes)} used" +
                                       (need is null ? "" : $", and this file needs {Mb(need)}") +
                                       ". Delete something from it, or ask your administrator for more space.");
        }
        // The status code and the first part of the body are kept in the message so a refusal can
        // be told apart without logs.
        if (!resp.IsSuccessStatusCode)
        {
            // Not sending is the refusal: the caller reacts to the verb not happening.
            string body = await resp.Content.ReadAsStringAsync(ct);
            throw new OutcropException(
                $"the sync service would not authorise {method.Method} on this file " +
                $"({(int)resp.StatusCode}). {Short(body)}");
        }

        PresignGrant grant = await resp.Content.ReadFromJsonAsync<PresignGrant>(ct)
            ?? throw new OutcropException("the sync service returned no URL");
        // An empty URL is refused here, since building a request from it would otherwise fail
        // later with a less clear error.
        if (string.IsNullOrEmpty(grant.Url)) throw new OutcropException("the sync service returned an empty URL");

        // The presigned URL stands in for the endpoint + bucket + key of a direct request;
        // what we bring is the verb and the headers the grant says must be sent.
        HttpRequestMessage req = new(method, grant.Url);
        // A missing mustSend yields a plain unconditional request. TryAddWithoutValidation keeps
        // the grant's header values as sent, and a name that belongs on content rather than the
        // request is not added.
        foreach ((string name, string value) in grant.MustSend ?? new())
            req.Headers.TryAddWithoutValidation(name, value);
        return req;
    }

    public async Task ConfirmAsync(string key, string change, CancellationToken ct = default)
    {
        // Tell the service the write has landed. Best effort: the object is already
        // written, so a failed confirm is swallowed.
        try
        {
            // Same base URL rule as presign: trailing slashes on the endpoint are trimmed so the
            // path never doubles a slash.
            HttpRequestMessage msg = new(HttpMethod.Post, _endpoint.TrimEnd('/') + "/api/outcrop/committed")
            {
                Content = JsonContent.Create(new Committed(key, change))
            };
            // The token call sits inside the try, so a token failure of one of the caught kinds is
            // swallowed too; any other exception still escapes.
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));
            using HttpResponseMessage r = await _http.SendAsync(msg, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OutcropException) { }
    }

    /// <summary>
    /// Caps the quoted service body at 200 characters so a long error page cannot flood the
    /// message.
    /// </summary>
    private static string Short(string body) => body.Length <= 200 ? body : body[..200] + "…";

    /// <summary>
    /// Bytes at or above 2^30 print in GB with up to two decimals, smaller ones in MB with one;
    /// 1610612736 gives "1.5 GB", 5242880 gives "5 MB".
    /// </summary>
    private static string Mb(long? b) => b is null ? "?"
        : b >= (1L << 30) ? $"{b / (double)(1L << 30):0.##} GB"
        : $"{b / (double)(1 << 20):0.#} MB";

    // The exact body the sync service deserialises.
    private sealed record PresignAsk(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("ifMatch")] string? IfMatch,
        [property: JsonPropertyName("ifNoneMatch")] string? IfNoneMatch,
        [property: JsonPropertyName("size")] long? Size = null);

    private sealed record Committed(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("change")] string Change);

    private sealed record Full(
        [property: JsonPropertyName("usedBytes")] long? UsedBytes,
        [property: JsonPropertyName("quotaBytes")] long? QuotaBytes,
        [property: JsonPropertyName("neededBytes")] long? NeededBytes);

    /// <summary>A grant is a presigned URL, how many seconds it stays valid, and the
    /// headers that must be sent with it.</summary>
    private sealed record PresignGrant(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
        [property: JsonPropertyName("mustSend")] Dictionary<string, string>? MustSend);
}
