using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>Machine-readable sync status for tools (badges, scripts, humans): a small JSON file the agent refreshes each pass, with a stable
/// schema.</summary>
public sealed record Status(
     [property: JsonPropertyName("schema")] int Schema,
     [property: JsonPropertyName("pid")] int Pid,
     [property: JsonPropertyName("agent")] bool Agent,
     [property: JsonPropertyName("intervalSeconds")] int IntervalSeconds,
     [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
     [property: JsonPropertyName("state")] string State,
     [property: JsonPropertyName("bucket")] string Bucket,
     [property: JsonPropertyName("folder")] string Folder,
     [property: JsonPropertyName("console")] string Console,
     [property: JsonPropertyName("signedInAs")] string SignedInAs,
     [property: JsonPropertyName("signInKind")] string SignInKind,
     [property: JsonPropertyName("paused")] bool Paused,
     [property: JsonPropertyName("lastPassAt")] DateTimeOffset? LastPassAt,
     [property: JsonPropertyName("downloaded")] int Downloaded,
     [property: JsonPropertyName("uploaded")] int Uploaded,
     [property: JsonPropertyName("deletedLocal")] int DeletedLocal,
     [property: JsonPropertyName("conflicts")] int Conflicts,
     [property: JsonPropertyName("tracked")] int Tracked,
     [property: JsonPropertyName("cursor")] long Cursor,
     [property: JsonPropertyName("notes")] IReadOnlyList<StatusNote> Notes,
     [property: JsonPropertyName("error")] string Error,
     [property: JsonPropertyName("progress")] StatusProgress? Progress = null,
     [property: JsonPropertyName("driveQuotaBytes")] long DriveQuotaBytes = 0,
     [property: JsonPropertyName("driveFreeBytes")] long DriveFreeBytes = -1,
     [property: JsonPropertyName("driveVersionBytes")] long DriveVersionBytes = 0)
{
    // Readers in Load reject any record whose schema number is above this, so raise it only when
    // older readers can no longer parse the file.
    public const int CurrentSchema = 1;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>True when the reporting process is still running and the record is fresh. A dead or many-times-overdue record counts as
    /// "not running" -- a crash leaves its last record behind.</summary>
    public bool Alive
    {
        get
        {
            // A pid of zero or less cannot name a live process, so such a record is treated as not
            // running without a process lookup.
            if (Pid <= 0)
                return false;

            try
            {
                // GetProcessById throws when no process has this id; the catch below turns that
                // into "not running".
                using var p = System.Diagnostics.Process.GetProcessById(Pid);
                if (p.HasExited)
                    return false;
            }
            catch
            {
                return false;
            }

            // Far staler than one pass: even with the slowest sane interval this cannot be reasonable. Covers hangs, not just crashes.
            var staleAfter = TimeSpan.FromSeconds(Math.Max(90, IntervalSeconds * 3 + 60));
            return DateTimeOffset.UtcNow - UpdatedAt < staleAfter;
        }
    }

    private static string Path_ => Path.Combine(Config.Dir, "status.json");
    private static string PausedMarker => Path.Combine(Config.Dir, "paused");

    /// <summary>True when sync has been paused. A presence file rather than a config field: checking it costs one stat.</summary>
    public static bool IsPaused => File.Exists(PausedMarker);

    public static void SetPaused(bool paused)
    {
        Directory.CreateDirectory(Config.Dir);
        // Only the file's existence matters; the timestamp written into it is never read here.
        if (paused) File.WriteAllText(PausedMarker, DateTimeOffset.UtcNow.ToString("o"));
        else if (File.Exists(PausedMarker)) File.Delete(PausedMarker);
    }

    /// <summary>The last record, or null when there is none (or it is from a schema this build does not understand).</summary>
    public static Status? Load()
    {
        try
        {
            if (!File.Exists(Path_)) return null;
            var s = JsonSerializer.Deserialize<Status>(File.ReadAllText(Path_));
            // A record from a newer schema is dropped rather than half-read, and any read or parse
            // failure below also yields null.
            return s is null || s.Schema > CurrentSchema ? null : s;
        }
        catch { return null; }
    }

    /// <summary>Written atomically (temp file + rename) so a reader never sees a half-written record.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Config.Dir);
        // The temp file sits in the same directory as the target, so the final move is a rename
        // within one volume.
        var tmp = Path_ + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // Permissions are narrowed to the owner before the rename, so the record never appears at
        // its final path with wider access.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        File.Move(tmp, Path_, overwrite: true);
    }

    // LastPassAt is stamped only when a pass result is given; without one every count and the
    // cursor are reported as 0 and the notes as empty. Drive free space defaults to -1 while quota
    // and version bytes default to 0.
    public static Status From(Config cfg, Engine.Result? r, string state, string error, bool agent, int intervalSeconds,
                              string who, string signInKind, int tracked, Engine.Progress? progress = null,
                              long driveQuota = 0, long driveFree = -1, long driveVersions = 0) => new(
        Schema: CurrentSchema,
        Pid: Environment.ProcessId,
        Agent: agent,
        IntervalSeconds: intervalSeconds,
        UpdatedAt: DateTimeOffset.UtcNow,
        State: state,
        Bucket: cfg.Bucket,
        Folder: cfg.Folder,
        Console: cfg.Endpoint,
        SignedInAs: who,
        SignInKind: signInKind,
        Paused: IsPaused,
        LastPassAt: r is null ? null : DateTimeOffset.UtcNow,
        Downloaded: r?.Downloaded ?? 0, Uploaded: r?.Uploaded ?? 0, DeletedLocal: r?.DeletedLocal ?? 0,
        Conflicts: r?.Conflicts ?? 0,
        Tracked: tracked,
        Cursor: r?.Cursor ?? 0,
        Notes: r is null ? [] : [.. r.Notes.Select(n => new StatusNote(n.Path, n.Kind.ToString().ToLowerInvariant(), n.Say))],
        Error: error,
        Progress: progress is null ? null : new StatusProgress(progress.File, progress.Direction, progress.Done, progress.Total, progress.BytesDone, progress.BytesTotal),
        DriveQuotaBytes: driveQuota,
        DriveFreeBytes: driveFree,
        DriveVersionBytes: driveVersions
    );
}

public sealed record StatusNote(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("say")] string Say);
