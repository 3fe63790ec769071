using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>
/// A notice for the tray: any tool drops one in the notices directory, and the tray shows the
/// oldest and takes it. Written like a command, under one name then renamed.
/// </summary>
public sealed record Notice(string Title, string Text, NoticeKind Kind)
{
    public static string Dir => Path.Combine(Config.Dir, "notices");
    private static string TrayMarker => Path.Combine(Config.Dir, "tray.pid");

    [JsonIgnore]
    public string File_ { get; private init; } = "";

    public static void Post(string title, string text, NoticeKind kind)
    {
        Directory.CreateDirectory(Dir);
        var tmp = Path.Combine(Dir, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("n") + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(new Notice(title, text, kind)));
        File.Move(tmp, Path.ChangeExtension(tmp, ".json"));
    }

    /// <summary>The oldest pending notice, or null. Unreadable ones are removed.</summary>
    public static Notice? Peek()
    {
        if (!Directory.Exists(Dir)) return null;
        foreach (var f in Directory.GetFiles(Dir, "*.json").Order(StringComparer.Ordinal))
        {
            try { return JsonSerializer.Deserialize<Notice>(File.ReadAllText(f))! with { File_ = f }; }
            catch { try { File.Delete(f); } catch { } }
        }
        return null;
    }

    /// <summary>Removes this notice once it has been shown.</summary>
    public void Take()
    {
        try { File.Delete(File_); } catch { }
    }

    /// <summary>Marks this process as the user's tray, for <see cref="TrayIsRunning"/>.</summary>
    public static void MarkTray()
    {
        Directory.CreateDirectory(Config.Dir);
        File.WriteAllText(TrayMarker, Environment.ProcessId.ToString());
    }

    public static bool TrayIsRunning()
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(TrayMarker)));
            return !p.HasExited;
        }
        catch { return false; }
    }
}
