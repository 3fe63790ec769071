using System.Text.Json;

namespace Outcrop;

/// <summary>
/// What the last sync knew, per bucket: the feed cursor, and each file as it was when it last
/// matched the drive. Keys are '/'-separated paths relative to the folder.
/// </summary>
public sealed class State
{
    public long Cursor { get; set; }
    public Dictionary<string, Entry> Files { get; set; } = new(StringComparer.Ordinal);

    public sealed record Entry(long Size, long LocalMTimeUtcTicks, string ETag);

    private string bucket = "";

    private static string PathOf(string bucket) => Path.Combine(Config.Dir, "state-" + bucket + ".json");

    /// <summary>The record, or an empty one when there is none yet.</summary>
    public static State Load(string bucket)
    {
        var path = PathOf(bucket);
        var s = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new() : new State();
        s.bucket = bucket;
        return s;
    }

    /// <summary>Written to a temporary file and renamed, so an interrupted pass leaves a whole record.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Config.Dir);
        var tmp = PathOf(bucket) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, PathOf(bucket), overwrite: true);
    }

    public static void Clear(string bucket) => File.Delete(PathOf(bucket));
}
