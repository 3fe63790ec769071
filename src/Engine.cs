namespace Outcrop;

/// <summary>
/// One sync pass between the folder and the drive: pull what changed, then push what you changed.
/// The State record is what both sides agreed on last; a file that still matches it is unchanged
/// here. Nothing in the drive is ever deleted from this side.
/// </summary>
public sealed class Engine(Config cfg, S3 s3, Feed feed)
{
    /// <summary>Downloads are written under this suffix beside their place, then moved into it.</summary>
    private const string Partial = ".outcrop-part";

    public enum NoteKind { Quota, Skipped, Portability }

    public sealed record Note(string Path, NoteKind Kind, string Say);

    public sealed record Progress(string File, string Direction, int Done, int Total, long BytesDone, long BytesTotal);

    public sealed class Result
    {
        public int Downloaded { get; set; }
        public int Uploaded { get; set; }
        public int DeletedLocal { get; set; }
        public int Conflicts { get; set; }
        public int OverQuota { get; set; }
        public long Cursor { get; set; }
        /// <summary>The files this pass did not sync, and why.</summary>
        public List<Note> Notes { get; } = [];
        /// <summary>Files that went up but whose names Windows cannot hold.</summary>
        public List<Note> Portability { get; } = [];
        public List<Note> Skipped { get; } = [];
    }

    private readonly string root = Path.GetFullPath(cfg.Folder);

    public async Task<Result> SyncAsync(CancellationToken ct = default, Action<Progress>? progress = null,
                                        Func<CancellationToken, Task<long?>>? room = null)
    {
        Directory.CreateDirectory(root);
        var state = State.Load(cfg.Bucket);
        var r = new Result();

        // Pull: the feed from the recorded cursor, a page at a time, saved as it goes so that an
        // interrupted pass resumes where it stopped.
        while (await feed.ChangesAsync(cfg.Bucket, state.Cursor, 1000, ct) is { Changes.Count: > 0 } page)
        {
            long bytesTotal = page.Changes.Sum(c => c.Size), bytesDone = 0;
            for (int i = 0; i < page.Changes.Count; i++)
            {
                var c = page.Changes[i];
                progress?.Invoke(new Progress(c.Key, "down", i, page.Changes.Count, bytesDone, bytesTotal));
                await PullAsync(c, state, r, ct);
                bytesDone += c.Size;
                state.Cursor = c.Seq;
                state.Save();
            }
            if (state.Cursor >= page.Cursor) break;
        }
        r.Cursor = state.Cursor;

        // Push: whatever is new or changed since the record. A file deleted here only leaves the
        // record; its copy in the drive stays.
        var pending = new List<(string Rel, FileInfo Info)>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(Partial, StringComparison.Ordinal)) continue;
            var rel = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            var info = new FileInfo(file);
            if (Unportable(rel) is { } why) r.Portability.Add(new Note(rel, NoteKind.Portability, why));
            if (!(state.Files.TryGetValue(rel, out var known) && Same(info, known))) pending.Add((rel, info));
        }
        foreach (var gone in state.Files.Keys.Where(k => !File.Exists(Local(k))).ToList())
            state.Files.Remove(gone);
        state.Save();

        long? left = room is null || pending.Count == 0 ? null : await room(ct);
        long upTotal = pending.Sum(p => p.Info.Length), upDone = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            var (rel, info) = pending[i];
            progress?.Invoke(new Progress(rel, "up", i, pending.Count, upDone, upTotal));
            upDone += info.Length;
            if (left is { } free && info.Length > free)
            {
                Waiting(r, rel, Advice(info.Length));
                continue;
            }
            try
            {
                var etag = await s3.PutAsync(cfg.Bucket, rel, info.FullName,
                    state.Files.TryGetValue(rel, out var known) ? known.ETag : null, ct);
                // Someone else wrote first. Theirs comes down on the next pull, and this edit is
                // kept beside it then.
                if (etag is null) continue;
                info.Refresh();
                state.Files[rel] = new State.Entry(info.Length, info.LastWriteTimeUtc.Ticks, etag);
                state.Save();
                r.Uploaded++;
                left -= info.Length;
            }
            catch (OutcropException e) when (e.Message.StartsWith("Your " + BuildInfo.Product + " is full", StringComparison.Ordinal))
            {
                // The console refused the grant for want of room.
                Waiting(r, rel, e.Message);
            }
            catch (Exception e) when (e is OutcropException and not UnlinkedException or IOException or UnauthorizedAccessException)
            {
                var note = new Note(rel, NoteKind.Skipped, Api.Plain(e));
                r.Notes.Add(note);
                r.Skipped.Add(note);
            }
        }
        return r;
    }

    private async Task PullAsync(Feed.Change c, State state, Result r, CancellationToken ct)
    {
        var path = Local(c.Key);
        state.Files.TryGetValue(c.Key, out var known);
        var here = File.Exists(path) ? new FileInfo(path) : null;
        var unchanged = here is not null && known is not null && Same(here, known);

        if (c.Op == "delete")
        {
            // Only a copy that is exactly what was synced goes; an edit made here stays, and goes
            // up again as a new file.
            if (unchanged) { File.Delete(path); r.DeletedLocal++; }
            state.Files.Remove(c.Key);
            return;
        }

        // Already have it: most often this computer's own upload coming back. A feed may give
        // the ETag without the quotes the object plane puts around it.
        if (known is not null && known.ETag.Trim('"') == c.ETag?.Trim('"')) return;

        if (here is not null && !unchanged)
        {
            // Both sides changed it. The edit made here is set aside under a new name and goes
            // up in the push; the drive's copy takes the name.
            var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
            File.Move(path, Program.NextFree($"{stem} (conflict {Config.MachineName()} {DateTime.Now:yyyy-MM-dd}){Path.GetExtension(path)}"));
            r.Conflicts++;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + Partial;
        var etag = await s3.GetAsync(cfg.Bucket, c.Key, part, ct);
        // Gone again since; a later change says so.
        if (etag is null) { File.Delete(part); return; }
        File.Move(part, path, overwrite: true);
        var info = new FileInfo(path);
        state.Files[c.Key] = new State.Entry(info.Length, info.LastWriteTimeUtc.Ticks, etag);
        r.Downloaded++;
    }

    private string Local(string key) => Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar));

    private static bool Same(FileInfo info, State.Entry known) =>
        info.Length == known.Size && info.LastWriteTimeUtc.Ticks == known.LocalMTimeUtcTicks;

    private static void Waiting(Result r, string rel, string say)
    {
        r.Notes.Add(new Note(rel, NoteKind.Quota, say));
        r.OverQuota++;
    }

    /// <summary>Why a file is waiting for room, and what is taking the room.</summary>
    private static string Advice(long size) =>
        $"waiting for room: it needs {Settings.Bytes(size)} and your drive has {(ReportState.LastFree < 0 ? "no known room" : Settings.Bytes(ReportState.LastFree) + " free")}." +
        (ReportState.LastVersionBytes > 0
            ? $" {Settings.Bytes(ReportState.LastVersionBytes)} of your drive is older copies of files you saved; deleting a file does not remove them."
            : "") +
        " It uploads by itself once there is room.";

    private static readonly string[] Reserved =
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(n => new[] { "COM" + n, "LPT" + n })];

    /// <summary>Why Windows cannot hold this path, or null when it can.</summary>
    private static string? Unportable(string rel)
    {
        foreach (var part in rel.Split('/'))
        {
            if (part.IndexOfAny(['<', '>', ':', '"', '\\', '|', '?', '*']) >= 0 || part.Any(char.IsControl))
                return "its name has a character Windows does not allow";
            if (part.EndsWith('.') || part.EndsWith(' '))
                return "its name ends in a dot or a space";
            if (Reserved.Contains(part.Split('.')[0].ToUpperInvariant()))
                return "Windows keeps that name for a device";
        }
        return null;
    }
}
