/*
 * Tests how agent state maps to the tray in two ways. End to end, it runs the tray-view command
 * against a temporary home while a real agent starts, pauses and quits. Directly, it calls
 * TrayView.Build with hand-made Config and Status values. Agent's defaults yield a live, idle
 * status, so each direct test changes one field to reach its state.
 */
using System.Text.Json;

namespace Outcrop.Tests;

/// <summary>tray-view and tray, and the rules TrayView.Build follows, state by state.</summary>
public sealed class TrayTests
{
    [Fact]
    public void TrayViewFollowsTheAgent()
    {
        using var strata = new Strata();
        using var home = new Home();
        Assert.Equal("signed-out", View(home).GetProperty("icon").GetString());

        home.Setup(strata);
        var stopped = View(home);
        Assert.Equal("stopped", stopped.GetProperty("icon").GetString());
        Assert.Equal("warning", stopped.GetProperty("balloon").GetProperty("kind").GetString());
        // Once "stopped" is passed as already announced, the view drops the warning balloon rather
        // than repeating it.
        Assert.Equal(JsonValueKind.Null, View(home, "--announced", "stopped").GetProperty("balloon").ValueKind);

        var agent = home.Start("watch", "--interval", "5");
        // Until keeps re-reading the view, because the agent reports its state a few seconds after
        // starting.
        Home.Until(() => View(home).GetProperty("icon").GetString() == "ok", "an agent in step");
        home.Send("pause");
        Home.Until(() => View(home).GetProperty("icon").GetString() == "paused", "a paused agent");
        Assert.Contains(View(home).GetProperty("menu").EnumerateArray(), m => m.GetProperty("verb").GetString() == "resume");
        home.Send("quit");
        Assert.True(agent.WaitForExit(20_000));

        var check = JsonDocument.Parse(home.Ok("tray-view", "--self-check")).RootElement.EnumerateArray().ToList();
        // There are seven images, as many as the icon names asserted in this class. Each has a
        // 40-byte header, 16 × 16 × 4 pixel bytes and a 64-byte one-bit mask, totalling 1128
        // bytes. The height of 32 counts the mask rows, as icon bitmaps do.
        Assert.Equal(7, check.Count);
        Assert.All(check, s => Assert.Equal((16, 32, 32, 1128),
            (s.GetProperty("width").GetInt32(), s.GetProperty("height").GetInt32(), s.GetProperty("bits").GetInt32(), s.GetProperty("bytes").GetInt32())));
    }

    [Fact]
    public void TrayRefusesOffWindows()
    {
        using var home = new Home();
        var (code, _, error) = home.Run("tray");
        // This expects the non-Windows path, where tray exits with code 1.
        Assert.Equal(1, code);
        Assert.Contains("the tray is Windows-only for now", error);
    }

    private static JsonElement View(Home home, params string[] more) =>
        JsonDocument.Parse(home.Ok(["tray-view", .. more])).RootElement;

    // --- TrayView.Build, by state -------------------------------------

    private static readonly Config Ready = new() { Bucket = "b", Folder = "/tmp/b", Endpoint = "http://console" };

    /// <summary>
    /// The pid defaults to this test process, and the update time is now, so the agent counts as
    /// live. The last sync is three minutes ago, which is what the "Last synced" detail reports.
    /// </summary>
    private static Status Agent(string state = "idle", string error = "", bool paused = false, long free = -1, int pid = 0,
                                StatusProgress? progress = null, params StatusNote[] notes) =>
        new(Status.CurrentSchema, pid == 0 ? Environment.ProcessId : pid, true, 30, DateTimeOffset.UtcNow, state, "b", "/tmp/b",
            "http://console", "alice", "signin", paused, DateTimeOffset.UtcNow.AddMinutes(-3), 0, 0, 0, 0, 1, 1, notes, error,
            progress, 0, free, 0);

    /// <summary>
    /// The clock is fixed to now, and the remaining arguments are held constant, so only config,
    /// status and sign-in vary.
    /// </summary>
    private static TrayView Build(Config? cfg, Status? status, bool? signedIn = true) =>
        TrayView.Build(cfg, status, DateTimeOffset.UtcNow, signedIn, null, ProtectionLevel.Open, false);

    [Fact]
    public void SignedOutWhenNotSetUpOrSignedOut()
    {
        Assert.Equal("signed-out", Build(null, Agent()).Icon);
        Assert.Equal("signed-out", Build(new Config(), Agent()).Icon);
        // An expired sign-in uses a fixed headline, shows the stored reason as the detail, and
        // offers login.
        var expired = Build(Ready with { SignedOutKind = "expired", SignedOutReason = "renewal refused" }, Agent(), signedIn: false);
        Assert.Equal(("signed-out", "Your sign-in has expired", "renewal refused"), (expired.Icon, expired.Headline, expired.Detail));
        Assert.Contains(expired.Menu, m => m.Verb == "login");
        // A device holds no sign-in to lose.
        Assert.Equal("ok", Build(Ready, Agent(), signedIn: null).Icon);
    }

    [Fact]
    public void StoppedWithoutALiveAgent()
    {
        Assert.Equal("stopped", Build(Ready, null).Icon);
        // Either no process with this pid or an hour-old update is treated as a dead agent.
        Assert.Equal("stopped", Build(Ready, Agent(pid: int.MaxValue)).Icon);
        Assert.Equal("stopped", Build(Ready, Agent() with { UpdatedAt = DateTimeOffset.UtcNow.AddHours(-1) }).Icon);
        // With no agent running, sync and quit may appear in the menu but are never enabled.
        Assert.DoesNotContain(Build(Ready, null).Menu, m => m.Verb is "sync" or "quit" && m.Enabled);
    }

    [Fact]
    public void PausedSyncingAndAttention()
    {
        Assert.Equal("paused", Build(Ready, Agent(paused: true)).Icon);
        Assert.Equal("paused", Build(Ready, Agent("paused")).Icon);
        // The progress entry for item 1 of 3, going up, becomes the detail "Uploading a.txt (1 of
        // 3)".
        var syncing = Build(Ready, Agent("syncing", progress: new StatusProgress("a.txt", "up", 1, 3, 10, 30)));
        Assert.Equal(("syncing", "Uploading a.txt (1 of 3)"), (syncing.Icon, syncing.Detail));
        Assert.Equal("syncing", Build(Ready, Agent("updating", "installing 9.9.9")).Icon);
        var error = Build(Ready, Agent("error", "the network looks down"));
        Assert.Equal(("attention", "the network looks down"), (error.Icon, error.Detail));
        // One skipped note is enough for attention, and it is listed as the view's only line.
        var skipped = Build(Ready, Agent(notes: new StatusNote("x.txt", "skipped", "locked")));
        Assert.Equal("attention", skipped.Icon);
        Assert.Equal("x.txt", Assert.Single(skipped.Lines).Path);
    }

    [Fact]
    public void FullWhenFilesWaitForRoom()
    {
        Assert.Equal("full", Build(Ready, Agent(notes: new StatusNote("big.bin", "quota", "waiting for room"))).Icon);
        // Zero free space shows full even without a quota note, while 10 free stays ok.
        Assert.Equal("full", Build(Ready, Agent(free: 0)).Icon);
        var ok = Build(Ready, Agent(free: 10));
        Assert.Equal(("ok", "Last synced 3 minute(s) ago."), (ok.Icon, ok.Detail));
    }
}
