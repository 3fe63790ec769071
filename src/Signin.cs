using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// How a Strata console wants you to sign in — read from it, not compiled in.
/// <c>GET {console}/api/outcrop/signin</c> returns the client details, the IdP's issuer and
/// which wire to speak in one round trip, so the console stays the single source of truth.
///
/// <c>mode</c> picks the grant: "device" or "browser".
/// </summary>
public sealed record Signin(
    [property: JsonPropertyName("authority")] string Authority,   // the IdP's issuer — its discovery document lives at <authority>/.well-known/openid-configuration
    [property: JsonPropertyName("clientId")] string ClientId,
    [property: JsonPropertyName("scopes")] string Scopes,
    [property: JsonPropertyName("wire")] string Wire,             // which wire to speak against this console's endpoint
    [property: JsonPropertyName("mode")] string? Mode = null      // "device" or "browser"
)
{
    /// <summary>
    /// Ask the console how to sign in. A non-success status is reported with the status code
    /// it answered.
    /// </summary>
    public static async Task<Signin> FetchAsync(HttpClient http, string console, CancellationToken ct = default)
    {
        var response = await http.GetAsync(console.TrimEnd('/') + "/api/outcrop/signin", ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the numeric status is reported; the response body is not read on failure.
            throw new OutcropException(
                $"{console} does not look like a Strata console — asking it how to sign in " +
                $"answered {(int)response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync(ct);
        // The property names are matched case-insensitively, so the console may send "ClientId" or
        // "clientid" as well as "clientId".
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON body of literal null deserializes to null and is turned into an exception here; a
        // missing required field is left to the serializer.
        return JsonSerializer.Deserialize<Signin>(json, options)
            ?? throw new OutcropException("the console's sign-in description was empty");
    }
}
