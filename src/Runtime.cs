using System;
using System.Linq;

namespace Outcrop;

/// <summary>
/// What to build the drive from.
/// </summary>
internal sealed record Built(S3 S3, Feed Feed, ICredentialSource Credentials, Auth? Auth = null, bool Presigned = false);

/// <summary>Stop yelling the same blocked-file warning every ten minutes.</summary>
internal static class ReportState
{
    /// <summary>
    /// Empty means no blocked files were reported yet, so a first run with none blocked sends
    /// nothing.
    /// </summary>
    public static string LastBlocked = "";
    /// <summary>
    /// -1 means room has never been measured.
    /// </summary>
    public static long LastFree = -1;
    /// <summary>
    /// Storage held by restorable VERSIONS, in bytes. Tracked apart from `LastFree` so the
    /// blocked-file advice can tell the user *why* there is no room — real files, or their
    /// own history.
    /// </summary>
    public static long LastVersionBytes;
}

internal static class Runtime
{
    /// <summary>
    /// Throws with setup instructions instead of returning null, so callers can assume a config.
    /// </summary>
    internal static Config Need() => Config.Load()
        ?? throw new OutcropException("not configured yet — run `outcrop login --endpoint <console-url>`"
           + ". For a server nobody signs in at, `outcrop setup --code …` instead. (expected " + Config.Path_ + ")");

    /// <summary>
    /// Long-timeout client for file data, shorter one for console calls. Device mode uses the fixed
    /// access key and device token. Sign-in mode brokers credentials from the current session.
    /// </summary>
    internal static async Task<Built> Build(Config cfg)
    {
        var data = Api.Http(TimeSpan.FromMinutes(10));
        var control = Api.Http(TimeSpan.FromSeconds(60));

        if (cfg.UsesDevice)
        {
            StaticCredentials device = new(cfg.AccessKey, cfg.SecretKey, cfg.Region);
            return new Built(new S3(data, cfg.Wire, device), new Feed(control, cfg.Endpoint,
                _ => Task.FromResult<string?>(cfg.DeviceToken)), device);
        }

        // A configured authority is used as is. Otherwise the sign-in settings are fetched from
        // the endpoint.
        Signin signin = cfg.Authority.Length > 0
            ? new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire) { Mode = cfg.Mode }
            : await Signin.FetchAsync(control, cfg.Endpoint);

        Auth auth = new(control, signin, Secrets.Open());
        // Each token lambda awaits the session, so a renewal that fails reaches the caller as it
        // is: a SessionExpiredException stays one instead of turning into a cancellation.
        BrokeredCredentials credentials = new(control, cfg.Endpoint, cfg.Bucket,
            async ct => (await auth.CurrentAsync(ct)).AccessToken);
        // Presigned grants exist only when the sign-in mode says so. Everything downstream checks
        // grants for null to choose the path.
        BrokeredRequests? grants = signin.Mode == "presigned"
            ? new BrokeredRequests(data, cfg.Endpoint, async ct => (await auth.CurrentAsync(ct)).AccessToken)
            : null;
        return new Built(new S3(data, cfg.Wire, credentials, grants), new Feed(control, cfg.Endpoint,
            async ct => (await auth.CurrentAsync(ct)).AccessToken,
            presigned: grants is not null), credentials, auth, Presigned: grants is not null);
    }

    /// <summary>
    /// Tell the console which files could not be brought down because the drive is full.
    /// </summary>
    internal static async Task ReportBlockedAsync(Config cfg, Built b, Engine.Result r, CancellationToken ct)
    {
        if (cfg.UsesDevice || b.Auth is null || b.Presigned) return; // quota is not visible in presigned mode
        var blocked = r.Notes.Where(n => n.Kind == Engine.NoteKind.Quota).Select(n => new { path = n.Path, note = n.Say }).ToList();

        // Only report a change — otherwise this adds a record for every file, every run.
        var fingerprint = string.Join("\n", blocked.Select(x => x.path));
        // The fingerprint is the newline-joined blocked paths, order included. It is updated
        // before the empty check, so going from some to none is remembered and a later recurrence
        // is reported again.
        if (fingerprint == ReportState.LastBlocked) return;
        ReportState.LastBlocked = fingerprint;
        if (blocked.Count == 0) return;

        try
        {
            var session = await b.Auth.CurrentAsync(ct);
            using var http = Api.Http(TimeSpan.FromSeconds(20));
            var req = new HttpRequestMessage(HttpMethod.Post,
                cfg.Endpoint.TrimEnd('/') + "/api/outcrop/" + Uri.EscapeDataString(cfg.Bucket) + "/blocked")
            { Content = System.Net.Http.Json.JsonContent.Create(new { blocked }) };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.AccessToken);
            req.Headers.TryAddWithoutValidation("User-Agent", "Outcrop/" + BuildInfo.Version);
            // The response status is not checked. Any failure, including a non-success reply, is
            // treated as a lost advisory report.
            await http.SendAsync(req, ct);
        }
        catch
        {
            // Advisory. It also clears itself once room is made, so losing one report is harmless.
        }
    }

    /// <summary>
    /// How to ask the drive how much room is left. Only signed-in mode can: the console is
    /// what measures it. `null` in device mode — an access key cannot answer, and guessing
    /// would just print a zero forever.
    /// </summary>
    internal static Func<CancellationToken, Task<long?>>? RoomProbe(Config cfg, Built b)
    {
        // Needs a signed-in session, because the size comes from the console, not the storage
        // keys.
        if (cfg.UsesDevice || b.Auth is null) return null;
        return async ct =>
        {
            try
            {
                var session = await b.Auth.CurrentAsync(ct);
                using var http = Api.Http(TimeSpan.FromSeconds(20));
                var drive = await Drive.FetchAsync(http, cfg.Endpoint, session.AccessToken, ct);
                // Zero free and zero used is treated as "unknown" rather than a full drive.
                if (drive.AvailableBytes <= 0 && drive.UsedBytes <= 0) return null; // cannot tell
                // Stored only on a usable answer, so failed probes keep the last known values.
                ReportState.LastFree = drive.AvailableBytes; // for the blocked-file advice
                ReportState.LastVersionBytes = drive.VersionBytes;
                return drive.AvailableBytes;
            }
            catch { return null; }
        };
    }

    /// <summary>
    /// Writes the status snapshot. Errors go to stderr and never stop the sync.
    /// </summary>
    internal static void Publish(Config cfg, Built b, Engine.Result r, string state, string? error, bool agent, int every, Engine.Progress? progress = null)
    {
        try
        {
            var session = b.Auth?.Load();
            // Device mode never shows a user name. In sign-in mode the user name is preferred,
            // then the subject.
            Status.From(cfg, r, state, error, agent, every,
                    who: cfg.UsesDevice ? null : session?.Username ?? session?.Subject,
                    signInKind: cfg.UsesDevice ? "device" : "signin",
                    tracked: State.Load(cfg.Bucket).Files.Count, progress: progress,
                    driveQuota: cfg.QuotaBytes, driveFree: ReportState.LastFree, driveVersions: ReportState.LastVersionBytes).Save();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("  (could not publish status: " + e.Message + ")");
        }
    }

    internal static void Report(Engine.Result r)
    {
        Console.WriteLine($"  {r.Downloaded} down · {r.Uploaded} up · {r.DeletedLocal} removed"
            + $" · {r.Conflicts} conflict(s) · cursor {r.Cursor}");
        if (r.OverQuota > 0)
        {
            Console.WriteLine($"  YOUR DRIVE IS FULL — {r.OverQuota} file(s) are waiting for room.");
            Console.WriteLine("  They are still on this machine and nothing has been deleted;");
            Console.WriteLine("  they will upload by themselves once space is freed.");
        }
        if (r.Portability.Count > 0)
        {
            Console.WriteLine($"  {r.Portability.Count} file(s) will not sync on Windows:");
            foreach (var p in r.Portability) Console.WriteLine("    " + p.Path + " — " + p.Say);
        }
        if (r.Skipped.Count > 0)
        {
            Console.WriteLine($"  {r.Skipped.Count} file(s) not synced:");
            foreach (var s in r.Skipped) Console.WriteLine("    " + s.Path + " — " + s.Say);
        }
    }
}
