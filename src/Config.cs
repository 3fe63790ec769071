using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// Where this machine's mount is, which bucket it shows, and how to authenticate.
/// </summary>
public sealed record Config
{
    /// <summary>
    /// The Console root URL.
    /// </summary>
    public string Endpoint { get; init; } = "";

    /// <summary>
    /// Which wire to speak against the console's object endpoint.
    /// </summary>
    public string Wire { get; init; } = "";


    /// <summary>
    /// Name of the bucket to mount.
    /// </summary>
    public string Bucket { get; init; } = "";

    /// <summary>
    /// The folder inside the bucket to mount. Empty mounts the whole bucket.
    /// </summary>
    public string Folder { get; init; } = "";


    /// <summary>Per-user device token.</summary>
    public string DeviceToken { get; init; } = "";

    /// <summary>Static S3 access key.</summary>
    public string AccessKey { get; init; } = "";
    public string SecretKey { get; init; } = "";
    public string Region { get; init; } = "";

    // ---- quota awareness -----------------------------------------------------------

    /// <summary>Storage cap reported for this device (bytes); 0 = unknown / no ceiling.</summary>
    public long QuotaBytes { get; init; }

    /// <summary>Wipe local data on sign-out — opt-in only.</summary>
    public bool PurgeOnSignOut { get; init; }

    /// <summary>Keep the link to the console fresh without being asked to.</summary>
    public bool AutoUpdate { get; init; } = true;


    /// <summary>Whether the Bucket/Folder choice is protected by the console.</summary>
    public bool FolderProtected { get; init; }

    // ---- how to sign in ------------------------------------------------------------
    // Cached from the console's sign-in description; "" while unknown.

    /// <summary>The IdP's issuer; its <c>.well-known/openid-configuration</c> holds the endpoints.</summary>
    public string Authority { get; init; } = "";

    public string ClientId { get; init; } = "";

    public string Scopes { get; init; } = "";

    /// <summary>"device" or "browser" — which grant the console wants for this machine.</summary>
    public string Mode { get; init; } = "";


    /// <summary>
    /// Stable per-installation identifier.
    ///
    /// Never regenerated once minted (only left empty, and backfilled on the next load) — a
    /// changed id is a different machine.
    /// </summary>
    public string MachineId { get; init; } = "";


    // ---- why the link was lost -----------------------------------------------------
    // Persisted at the moment of loss.

    /// <summary>Human-facing cause of the last observed sign-out; empty when never observed.</summary>
    public string SignedOutReason { get; init; } = "";

    /// <summary>Machine-facing counterpart; empty when never observed.</summary>
    public string SignedOutKind { get; init; } = "";

    // ---- derived -------------------------------------------------------------------

    /// <summary>A per-user device token rather than static S3 keys.</summary>
    [JsonIgnore]
    public bool UsesDevice => DeviceToken.Length > 0;

    /// <summary>A bucket has been chosen.</summary>
    [JsonIgnore]
    public bool IsReady => Bucket.Length > 0;

    /// <summary>Whether a console URL is set.</summary>
    [JsonIgnore]
    public bool KnowsConsole => Endpoint.Length > 0;

    // ---- where things live ---------------------------------------------------------

    /// <summary>The per-user data directory — Home\Outcrop on Windows, Home/.config/outcrop elsewhere.</summary>
    [JsonIgnore]
    public static string Dir
    {
        get
        {
            // On Windows the home is usually the local application data folder, giving a path such
            // as LocalAppData\Outcrop.
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Home, "Outcrop");
            }
            return Path.Combine(Home, ".config", "outcrop");
        }
    }

    /// <summary>
    /// The user's local application data folder, else the profile folder, else HOME/USERPROFILE.
    /// </summary>
    public static string Home
    {
        get
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each lookup can return an empty string instead of failing, so every fallback is
            // tried in order before giving up.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Environment.GetEnvironmentVariable(OperatingSystem.IsWindows() ? "USERPROFILE" : "HOME");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new OutcropException("cannot tell where your home directory is (HOME/USERPROFILE is unset), so there is nowhere sensible to install to");
            }
            // Relative paths from the environment variable are made absolute against the current
            // directory.
            return Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// The trailing underscore avoids clashing with System.IO.Path, which this member itself calls.
    /// </summary>
    [JsonIgnore]
    public static string Path_ => Path.Combine(Dir, "config.json");

    /// <summary>
    /// The saved sign-in, or null. Also backfills things a config gained after it
    /// was first written: an older file has no machine id, so the first load that
    /// sees it mints one and saves it back.
    /// </summary>
    public static Config? Load()
    {
        if (!File.Exists(Path_))
        {
            return null;
        }
        // Deserialization uses default options, so names are matched case-sensitively against what
        // Save writes; a file that is not valid JSON throws out of Load.
        var stored = JsonSerializer.Deserialize<Config>(File.ReadAllText(Path_));
        // Only an empty id is minted; any non-empty stored id is kept as-is, even one of a
        // different shape.
        if (stored is not null && stored.MachineId is { Length: 0 })
        {
            // The record is immutable, so the backfilled copy replaces the loaded one and is what
            // callers receive.
            stored = stored with { MachineId = NewMachineId() };
            try
            {
                // The file on disk changes only here and in explicit saves, so a failed write
                // leaves the id empty on disk and the next load mints a different one.
                stored.Save();
            }
            catch
            {
                // Read-only home, say: the id lives for this run regardless, and is
                // tried again on the next load that finds the file unchanged.
            }
        }
        return stored;
    }

    /// <summary>
    /// Sixteen random bytes give 32 lowercase hex characters, for example "3f9a...c1" with 128 bits
    /// of entropy.
    /// </summary>
    public static string NewMachineId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// This computer's host name, or "this computer" when it cannot be read.
    /// </summary>
    public static string MachineName()
    {
        try
        {
            var name = Environment.MachineName;
            // An empty or whitespace host name falls back to the same label as a failure to read
            // it.
            return string.IsNullOrWhiteSpace(name) ? "this computer" : name;
        }
        catch
        {
            return "this computer";
        }
    }

    /// <summary>
    /// The operating system the companion runs on.
    /// </summary>

    public static string PlatformName()
    {
        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }
        if (OperatingSystem.IsMacOS())
        {
            return "macOS";
        }
        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }
        return "unknown";
    }

    /// <summary>
    /// Save the sign in details.
    /// </summary>
    public void Save()
    {
        // Creating the directory is a no-op when it already exists, so saving twice is harmless.
        Directory.CreateDirectory(Dir);

        var contents = JsonSerializer.Serialize(this, Json);
        // The whole file is overwritten in place; there is no temporary file, so a crash
        // mid-write can leave it truncated. The file holds the secret key and device token, so on
        // Unix a new file is created owner read/write only.
        using (var file = new FileStream(Path_, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write,
                   UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        using (var writer = new StreamWriter(file))
            writer.Write(contents);
        if (!OperatingSystem.IsWindows())
        {
            // A file written before keeps its mode when overwritten, so it is narrowed here too.
            File.SetUnixFileMode(Path_, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>
    /// Indented output keeps the per-user file readable by hand; Load parses it with default
    /// options regardless.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };
}
