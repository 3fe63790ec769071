using System.Collections.Generic;
using System.Linq;

namespace Outcrop;

public static class Purge
{
    /// <summary>
    /// Outcome of one purge. KeptPaths lists every file left on disk, so its length always equals
    /// Kept.
    /// </summary>
    public sealed record Result(int Deleted, int Kept, long BytesFreed, IReadOnlyList<string> KeptPaths)
    {
        public string Say => Deleted == 0 && Kept == 0
            ? "There was nothing to remove."
            : Kept == 0
                ? "Removed " + Deleted + " file(s) from this computer. They are all still in your drive."
                : "Removed " + Deleted + " file(s). " + Kept + " were KEPT because they are not safely in "
                  + "your drive yet — they were edited since the last sync, or never uploaded.";
    }

    /// <summary>
    /// Deletes local files whose size and write time still match the sync record, and keeps
    /// everything else. A missing folder is not an error: it gives an all-zero result.
    /// </summary>
    public static Result Run(Config cfg)
    {
        var state = State.Load(cfg.Bucket);
        var folder = Path.GetFullPath(cfg.Folder);
        if (!Directory.Exists(folder)) return new Result(0, 0, 0, Array.Empty<string>());

        int deleted = 0, kept = 0; long freed = 0;
        var keptPaths = new List<string>();
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Record keys use '/' separators relative to the folder, so the path is rebuilt the
            // same way before lookup.
            var rel = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');

            // Keep it if it is not exactly what is in the drive: new here, edited since, or unknown.
            if (!state.Files.TryGetValue(rel, out var known)) { kept++; keptPaths.Add(rel); continue; }
            try
            {
                var info = new FileInfo(file);
                // Both size and the exact write-time ticks must match. A touch with no content
                // change still keeps the file.
                if (info.Length != known.Size || info.LastWriteTimeUtc.Ticks != known.LocalMTimeUtcTicks)
                { kept++; keptPaths.Add(rel); continue; }

                // Counted after the delete, so a file that could not be deleted frees nothing.
                File.Delete(file);
                freed += info.Length;
                deleted++;
            }
            catch { kept++; keptPaths.Add(rel); }
        }

        // Tidy up folders that are now empty, deepest first.
        foreach (var dir in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            // Only folders with no entries are removed. Sorting by path length puts children
            // before parents, so a parent emptied by its child's removal goes too. Failures are
            // ignored.
            try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch { }
        }

        // Only forget the record once nothing is local any more — otherwise the next
        // run would see every kept file as brand new and upload it blindly.
        if (kept == 0) State.Clear(cfg.Bucket);
        return new Result(deleted, kept, freed, keptPaths);
    }
}
