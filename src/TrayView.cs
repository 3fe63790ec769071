using System.Text.Json.Serialization;

namespace Outcrop;

/// <summary>What the tray shows: the icon's state, two lines of words, the files the last pass
/// did not sync, and the menu. Built from what is on disk alone, so `tray-view` and the tray agree.</summary>
public sealed record TrayView(
    [property: JsonPropertyName("icon")]     string Icon,
    [property: JsonPropertyName("headline")] string Headline,
    [property: JsonPropertyName("detail")]   string Detail,
    [property: JsonPropertyName("lines")]    IReadOnlyList<TrayLine> Lines,
    [property: JsonPropertyName("menu")]     IReadOnlyList<TrayMenuItem> Menu)
{
    /// <summary>The view as it stands now, read from the config, the agent's status and the sign-in.</summary>
    public static TrayView Now()
    {
        var cfg = Config.Load();
        // Null means unknown, either because there is no OIDC configuration, the
        // device is key-based, or the check threw. The view is left to treat that as
        // neither signed in nor out.
        bool? signedIn = null;
        try
        {
            if (cfg is not null && !cfg.UsesDevice && !string.IsNullOrEmpty(cfg.Authority))
                signedIn = new Auth(Api.Http(), new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire), Secrets.Open()).HasSession();
        }
        catch { signedIn = null; }
        var status = Status.Load();
        var now = DateTimeOffset.UtcNow;
        // Null off Windows, which leaves the start-at-sign-in menu item disabled.
        bool? autoStart = OperatingSystem.IsWindows() ? Installer.AutoStartEnabled() : null;
        var protection = cfg is not null && !string.IsNullOrEmpty(cfg.Folder)
            ? FolderProtection.Current(cfg.Folder)
            : default;
        // With no config, purge-on-sign-out reads false.
        return Build(cfg, status, now, signedIn, autoStart, protection, cfg?.PurgeOnSignOut ?? false);
    }

    public static TrayView Build(Config? cfg, Status? status, DateTimeOffset now, bool? signedIn,
                                 bool? autoStart, ProtectionLevel protection, bool purgeOnSignOut)
    {
        var ready = cfg is not null && cfg.IsReady;
        var alive = status is not null && status.Alive;
        // Paused counts only while the agent is alive, so a stale status that still says paused
        // shows as stopped.
        var paused = alive && (status!.Paused || status.State == "paused");
        // The file lines come from every note, whatever the icon ends up showing.
        var lines = (status?.Notes ?? []).Select(n => new TrayLine(n.Path, n.Say)).ToList();

        // The first matching case wins, so the order is the priority: setup, then sign-in, then
        // whether the agent runs, then its state, then the notes. Only a definite false for
        // signedIn shows signed out; null falls through to the agent's state.
        string icon, headline, detail;
        // A drive with no free bytes shows as full even without quota notes, and the count in the
        // detail is then 0. Minutes since the last pass are truncated and clamped at 0: 90 seconds
        // reads 1, and a pass stamped after now reads 0.
        if (!ready)
            (icon, headline, detail) = ("signed-out", BuildInfo.Product + " is not set up", "Sign in to start syncing.");
        else if (signedIn == false)
            (icon, headline, detail) = ("signed-out",
                cfg!.SignedOutKind switch
                {
                    "unlinked" => "This computer was unlinked",
                    "expired" => "Your sign-in has expired",
                    _ => "Signed out",
                },
                cfg.SignedOutReason.Length > 0 ? cfg.SignedOutReason : "Sign in to sync again.");
        else if (!alive)
            (icon, headline, detail) = ("stopped", BuildInfo.Product + " is not running",
                "Nothing is syncing. Your files are safe; start " + BuildInfo.Product + " to sync again.");
        else if (paused)
            (icon, headline, detail) = ("paused", "Paused", "Nothing syncs until you resume.");
        else if (status!.State is "syncing" or "updating")
            (icon, headline, detail) = ("syncing", status.State == "updating" ? "Updating" : "Syncing",
                status.Progress is { } p
                    ? $"{(p.Direction == "up" ? "Uploading" : "Downloading")} {p.File} ({p.Done} of {p.Total})"
                    : status.Error is { Length: > 0 } e ? e : "Looking for changes.");
        else if (status.State == "error")
            (icon, headline, detail) = ("attention", "Sync is having trouble", status.Error);
        else if (status.Notes.Any(n => n.Kind == "quota") || status.DriveFreeBytes == 0)
            (icon, headline, detail) = ("full", "Your drive is full",
                $"{status.Notes.Count(n => n.Kind == "quota")} file(s) are waiting for room. Nothing has been deleted.");
        else if (status.Notes.Count > 0)
            (icon, headline, detail) = ("attention", $"{status.Notes.Count} file(s) not synced", status.Notes[0].Path + " — " + status.Notes[0].Say);
        else
            (icon, headline, detail) = ("ok", "Up to date", status.LastPassAt is { } at
                ? $"Last synced {(int)Math.Max(0, (now - at).TotalMinutes)} minute(s) ago."
                : "Waiting for the first pass.");

        // Sign out is offered whenever sign-in is not known to be false, so an unknown state
        // (null) still offers Sign out rather than Sign in.
        List<TrayMenuItem> menu =
        [
            new("Open my folder", "open", ready),
            new("Settings", "settings", ready),
            TrayMenuItem.Separator,
            new("Sync now", "sync", alive && !paused),
            paused ? new("Resume", "resume", true) : new("Pause", "pause", alive),
            TrayMenuItem.Separator,
            new("Start when I sign in", "autostart", autoStart is not null, autoStart ?? false),
            new("Protect my folder", "protect", ready, protection is ProtectionLevel.Private or ProtectionLevel.Encrypted),
            new("Remove synced files when I sign out", "purge-on-signout", ready, purgeOnSignOut),
            TrayMenuItem.Separator,
            ready && signedIn != false ? new("Sign out", "logout", true) : new("Sign in", "login", true),
            new("Quit " + BuildInfo.Product, "quit", alive),
            new("Close this icon", "close", true),
        ];
        return new TrayView(icon, headline, detail, lines, menu);
    }
}
