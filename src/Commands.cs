using System.IO;

namespace Outcrop;

/// <summary>One-way control from any tool to the running agent: drop a file in the commands directory, the agent takes it and
/// deletes it. Any process that can write a file can use it.</summary>
public static class Commands
{
    public static string Dir => Path.Combine(Config.Dir, "commands");

    public static void Send(string verb)
    {
        Directory.CreateDirectory(Dir);
        // Written under one name, then renamed: the agent never reads a half-written command.
        var tmp = Path.Combine(Dir, Guid.NewGuid().ToString("n") + ".tmp");
        File.WriteAllText(tmp, verb);
        // The .tmp file is not matched by Drain's "*.cmd" filter, so a command becomes visible
        // only once this rename completes.
        File.Move(tmp, Path.ChangeExtension(tmp, ".cmd"));
    }

    /// <summary>Take every pending command, oldest first, and remove it. Unreadable files are removed and skipped -- a bad command must not wedge
    /// the queue.</summary>
    public static IReadOnlyList<string> Drain()
    {
        if (!Directory.Exists(Dir)) return [];
        var verbs = new List<string>();
        // Creation time sets the order; commands created within the same clock tick have no
        // defined order among themselves.
        foreach (var f in Directory.GetFiles(Dir, "*.cmd").OrderBy(File.GetCreationTimeUtc))
        {
            try
            {
                verbs.Add(File.ReadAllText(f).Trim());
                // The verb is kept even when this delete fails, in which case the catch below
                // tries to delete the file once more.
                File.Delete(f);
            }
            catch
            {
                // A file that still cannot be deleted stays in place and is read again on the next
                // drain.
                try { File.Delete(f); } catch { }
            }
        }
        return verbs;
    }
}
