using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// Asks the console whether a newer build is offered for this computer, and installs it over the
/// installed file. Only the installed file updates itself; a copy run from anywhere else is left
/// as it is.
/// </summary>
public static class Updater
{
    /// <summary>What the console offers: a version, where to fetch it, and its SHA-256 in lowercase hex.</summary>
    public sealed record Manifest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("sha256")] string Sha256);

    /// <summary>An offered build that is newer than this one.</summary>
    public sealed record Found(Manifest Manifest);

    /// <summary>Where the version being replaced is left for the next agent to mention.</summary>
    private static string UpdatedFrom => Path.Combine(Config.Dir, "updated-from");

    /// <summary>True only when this process runs as the installed file.</summary>
    public static bool Enabled => Installer.RunsInstalled;

    /// <summary>
    /// Asks the console. Found is null unless the offer is newer than this build; the reason is a
    /// short clause saying which. A refusal from the console throws <see cref="HttpRequestException"/>.
    /// </summary>
    public static async Task<(Found? found, string reason)> CheckAsync(string endpoint, CancellationToken ct)
    {
        using var http = Api.Http(TimeSpan.FromSeconds(60));
        var console = endpoint.TrimEnd('/');
        using var res = await http.GetAsync(
            console + "/api/outcrop/update?platform=" + Uri.EscapeDataString(RuntimeInformation.RuntimeIdentifier), ct);
        res.EnsureSuccessStatusCode();
        if (res.StatusCode == HttpStatusCode.NoContent)
            return (null, "no build is offered for this computer");

        var m = JsonSerializer.Deserialize<Manifest>(await res.Content.ReadAsStringAsync(ct))
            ?? throw new InvalidDataException("The console's update answer was empty.");
        var offered = Parse(m.Version)
            ?? throw new InvalidDataException($"The console offered a version that cannot be read: \"{m.Version}\".");
        if (offered <= (Parse(BuildInfo.Version) ?? new Version(0, 0, 0, 0)))
            return (null, "up to date");

        // A relative address is taken to be on the console.
        if (string.IsNullOrWhiteSpace(m.Url) || m.Sha256 is not { Length: 64 }
            || !Uri.TryCreate(new Uri(console + "/"), m.Url, out var url) || url.Scheme is not ("https" or "http"))
            throw new InvalidDataException("The console's update answer has no usable download address or checksum.");
        return (new Found(m with { Url = url.AbsoluteUri, Sha256 = m.Sha256.ToLowerInvariant() }), m.Version + " is available");
    }

    /// <summary>
    /// Downloads the offered build, checks it, and puts it in place of the installed file.
    /// Returns the installed path.
    /// </summary>
    public static async Task<string> InstallAsync(Found found, CancellationToken ct)
    {
        var exe = Installer.InstalledPath;
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // Beside the installed file, so putting it in place is a rename on one volume.
        var fresh = exe + "." + Guid.NewGuid().ToString("n") + ".download";
        try
        {
            // A plain client: the file may come from elsewhere than the console, which has no
            // business learning this machine's id.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Outcrop/" + BuildInfo.Version);
                using var res = await http.GetAsync(found.Manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                res.EnsureSuccessStatusCode();
                await using var body = await res.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(fresh);
                await body.CopyToAsync(file, ct);
            }

            string sum;
            await using (var file = File.OpenRead(fresh))
                sum = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
            if (sum != found.Manifest.Sha256)
                throw new InvalidDataException(
                    $"The download of {found.Manifest.Version} did not match its checksum, so it was not installed.");
        }
        catch
        {
            try { File.Delete(fresh); } catch { }
            throw;
        }

        Installer.PutInPlace(fresh);
        Directory.CreateDirectory(Config.Dir);
        File.WriteAllText(UpdatedFrom, BuildInfo.Version);
        return exe;
    }

    /// <summary>Starts the agent from <paramref name="path"/>, the build just installed.</summary>
    public static void Restart(string path) => Installer.Start(path, "watch");

    /// <summary>
    /// The version an update replaced, when this process is the first to start after it; else
    /// null. Reading it also clears it, so it is said once.
    /// </summary>
    public static string? AfterStart()
    {
        try
        {
            if (!File.Exists(UpdatedFrom)) return null;
            var was = File.ReadAllText(UpdatedFrom).Trim();
            File.Delete(UpdatedFrom);
            return was.Length > 0 && was != BuildInfo.Version ? was : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// "1.2.3", ignoring any "-beta" or "+commit" tail; null when it is not a version. Missing
    /// parts count as 0, so "1.2" and "1.2.0" are the same version.
    /// </summary>
    private static Version? Parse(string? text) =>
        Version.TryParse(text?.Split('-', '+')[0], out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}
