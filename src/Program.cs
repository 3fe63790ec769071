/*
 * Turns the command line into one action on a synced folder: signing in or out, installing,
 * copying files into the drive folder, answering where a file stands, running one sync pass or the
 * long-running watch loop, and printing the tray or settings models as JSON. Main switches on the
 * first argument, and its local functions share `argv`. Commands that run briefly talk to a
 * running agent only through `Commands.Send` and the published `Status`. The watch loop drains
 * those commands between passes and publishes its own state for the tray and settings to read.
 * Errors travel up to three catch blocks at the bottom of Main. Each of them appends to a crash
 * log and, where this process owns its window, shows a message.
 */
using System.Text.Json;

namespace Outcrop;

class Program
{
    // What the installer returns when the machine still has to be signed in.
    const int SignInNeeded = 2;

    /// <summary>
    /// Printed by the default case for an unknown or missing command, and by `setup` when it has no
    /// arguments.
    /// </summary>
    const string HelpText =
        "Outcrop — sync a folder with your team's storage.\n" +
        "  outcrop version    which build this is\n" +
        "\n" +
        "  outcrop login      [--endpoint <console-url>] [--folder <path>] [--bucket <name>]\n" +
        "                     sign in with your normal account, in a browser. Nothing to\n" +
        "                     copy and no keys to keep: storage credentials are issued for\n" +
        "                     an hour at a time and never written to disk.\n" +
        "                     --device   for a machine with no browser (a code to type)\n" +
        "  outcrop logout     revoke this machine's sign-in at the identity provider\n" +
        "  outcrop setup      --code <setup-code>          [--folder <path>]\n" +
        "                     the one line the Devices page gives you. Or, by hand:\n" +
        "                     --endpoint <console-url> --wire <s3-host> --bucket <name>\n" +
        "                     --token <device-token> --access-key <id> --secret-key <secret>\n" +
        "                     [--region <site>] [--folder <path>]\n" +
        "  outcrop install    install into your profile and run at logon\n" +
        "  outcrop autostart  register the logon task again\n" +
        "  outcrop sync       one pass: pull what changed, then push what you changed\n" +
        "  outcrop watch      [--interval <seconds>]   keep syncing (default 30). THIS IS\n" +
        "                     the agent: the tray reads what it publishes and never syncs\n" +
        "                     on its own, so closing the tray never stops your sync.\n" +
        "  outcrop tray       the Windows tray icon (Windows only)\n" +
        "  outcrop tray-view  print what the tray would show, as JSON\n" +
        "                     [--announced <state>]  which state has already been announced\n" +
        "  outcrop notify     [--title T] [--text T] [--kind info|warning|error]\n" +
        "                     post a tray balloon, as a right-click action does\n" +
        "  outcrop settings   open Outcrop's settings: your drive, your computers, your\n" +
        "                     shared links. Served on this computer only.\n" +
        "  outcrop settings-view\n" +
        "                     print what the settings window would show, as JSON\n" +
        "  outcrop status     what it is configured to do, and where it got to\n" +
        "\n" +
        "`login` is the ordinary way in. `setup` is for a server that nobody signs in\n" +
        "at: enrol a device at <console-url>/devices to get its token and keys, which\n" +
        "are shown once.";

    /// <summary>
    /// Returns the process exit code. Most commands return 0 on success and 1 on a refusal. `sync`
    /// returns 2 when files were skipped, and the installer's code is passed through unchanged
    /// unless it asks for a sign-in.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // A list, so that `Contains` and `IndexOf` work and the local functions `Arg`, `Login` and
        // `OnFailure` can all read the same arguments.
        var argv = args.ToList();
        try
        {
            // Started with no arguments on Windows: install, and sign in if that
            // is still needed.
            if (argv.Count == 0 && OperatingSystem.IsWindows())
            {
                // The same call `install` makes when `--no-login` is absent.
                int done = Installer.Run(true);
                // When the installer reports that a sign-in is still needed, the browser sign-in
                // runs and then the installer's pause. Any other result becomes the exit code.
                return done == SignInNeeded ? await LoginThenPause() : done;
            }

            // With no arguments outside Windows this is null, which falls to the default case:
            // help is printed and the exit code is 0.
            switch (argv.FirstOrDefault())
            {
                case "login":
                    return await Login();
                case "logout":
                {
                    // The stored sign-in settings are used when an authority was saved. Otherwise
                    // they are fetched from the saved endpoint. With no config at all, or no
                    // endpoint in it, the command refuses.
                    var cfg = Config.Load();
                    using var http = Api.Http(TimeSpan.FromSeconds(30));
                    var signin = cfg is not null && !string.IsNullOrEmpty(cfg.Authority)
                        ? new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire)
                        : await Signin.FetchAsync(http, cfg?.Endpoint ?? throw new OutcropException("nothing is configured here"));
                    var auth = new Auth(http, signin, Secrets.Open());
                    Console.WriteLine(await auth.LogoutAsync());
                    // Local files are removed only when this computer opted in with
                    // `purge-on-signout`. At most ten kept paths are listed, followed by a count
                    // of the rest; for example, 13 kept paths print ten lines and "... and 3
                    // more".
                    if (cfg is not null && cfg.PurgeOnSignOut)
                    {
                        var purged = Purge.Run(cfg);
                        Console.WriteLine(purged.Say);
                        foreach (var k in purged.KeptPaths.Take(10)) Console.WriteLine("  kept  " + k);
                        if (purged.KeptPaths.Count > 10)
                            Console.WriteLine($"  ... and {purged.KeptPaths.Count - 10} more");
                    }
                    return 0;
                }
                case "install":
                {
                    var done = Installer.Run(!argv.Contains("--no-login"));
                    return done == SignInNeeded ? await LoginThenPause() : done;
                }
                case "version" or "--version" or "-v":
                    Console.WriteLine(BuildInfo.Version);
                    return 0;
                case "add":
                {
                    // Hidden only when this process owns its console window, so a shell-menu
                    // launch does not flash a console.
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();
                    var cfg = Config.Load();
                    // The first value not starting with "--" is the path.
                    var source = argv.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
                    if (cfg is null || !cfg.IsReady)
                    {
                        Announce(BuildInfo.Product + " is not set up on this machine yet. Run `outcrop login`.", NoticeKind.Warning);
                        return 1;
                    }
                    if (string.IsNullOrWhiteSpace(source) || (!File.Exists(source) && !Directory.Exists(source)))
                    {
                        Announce("No file or folder was given.", NoticeKind.Warning);
                        return 1;
                    }
                    // Full paths let a relative argument resolve against the current directory,
                    // and they make the two comparisons below work on like strings.
                    string fRoot = Path.GetFullPath(cfg.Folder), fSrc = Path.GetFullPath(source);
                    // A source already under the drive folder, or the folder itself, is not copied,
                    // which also keeps a folder from being copied into itself recursively.
                    if (PathInside(fRoot, fSrc) || Path.GetRelativePath(fRoot, fSrc) == ".")
                    {
                        Announce(Path.GetFileName(fSrc) + "\n\nThis is already in your drive.", NoticeKind.Info);
                        return 0;
                    }
                    // Nor is a folder that holds the drive folder, which would be copied into itself.
                    if (PathInside(fSrc, fRoot))
                    {
                        Announce(Path.GetFileName(fSrc) + "\n\nThis holds your drive folder, so it cannot be added to it.", NoticeKind.Warning);
                        return 1;
                    }
                    try
                    {
                        // Creating the folder first means a drive folder that was deleted still
                        // receives the copy.
                        Directory.CreateDirectory(fRoot);
                        int copied = 0; long bytes = 0;
                        if (Directory.Exists(fSrc))
                        {
                            // A folder keeps its own name as the top level. For example, `D:\Trip`
                            // holding `a\b.jpg` lands at `<drive>\Trip\a\b.jpg`.
                            var top = new DirectoryInfo(fSrc).Name;
                            foreach (var file in Directory.EnumerateFiles(fSrc, "*", SearchOption.AllDirectories))
                            {
                                var rel = Path.Combine(top, Path.GetRelativePath(fSrc, file));
                                // Free names are chosen file by file. A same-named folder that
                                // already exists in the drive is merged into, and only colliding
                                // files get a " (2)" style name.
                                var dest = NextFree(Path.Combine(fRoot, rel));
                                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                                File.Copy(file, dest);
                                copied++;
                                bytes += new FileInfo(dest).Length;
                            }
                        }
                        else
                        {
                            // A single file goes straight into the drive folder's top level under
                            // its own name, or under the next free one.
                            var dest = NextFree(Path.Combine(fRoot, Path.GetFileName(fSrc)));
                            File.Copy(fSrc, dest);
                            copied = 1; bytes = new FileInfo(dest).Length;
                        }
                        // Queues a request that a running watch loop picks up within about a
                        // second and answers with an immediate pass. With no agent running, the
                        // request waits in the queue.
                        Commands.Send("sync");
                        // Whether an agent is alive decides only the wording of the message. The
                        // copy has already happened either way.
                        var status = Status.Load();
                        Announce($"Added {copied} file(s) to your drive.\n\n{fRoot}\n\n" +
                            (status is not null && status.Alive ? BuildInfo.Product + " is syncing them now."
                                                                : "They will upload when " + BuildInfo.Product + " next runs."), NoticeKind.Info);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        Announce("Could not add it to your drive.\n\n" + ex.Message, NoticeKind.Error);
                        return 1;
                    }
                }
                case "whereis" or "show":
                {
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();
                    var cfg = Config.Load();
                    // The first argument after the command that is not an option is taken as the
                    // file path, as `add` does.
                    var source = argv.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
                    if (cfg is null || !cfg.IsReady)
                    {
                        Announce(BuildInfo.Product + " is not set up on this machine yet. Run `outcrop login`.", NoticeKind.Warning);
                        return 1;
                    }
                    if (string.IsNullOrWhiteSpace(source))
                    {
                        Announce("No file was given.", NoticeKind.Warning);
                        return 1;
                    }
                    // `PathInside` is false for the root itself, so the drive folder is refused
                    // here along with anything outside it.
                    string src = Path.GetFullPath(source), root = Path.GetFullPath(cfg.Folder);
                    if (!PathInside(root, src))
                    {
                        Announce($"{Path.GetFileName(src)} is not in your {BuildInfo.Product} folder yet.\n\n" +
                                 $"Only files under\n{root}\nare synced.\n\n" +
                                 $"Right-click it and choose {BuildInfo.Product} → Add to my drive.", NoticeKind.Warning);
                        return 1;
                    }
                    // Keys use forward slashes whatever the platform. For example,
                    // `<root>\Photos\x.jpg` becomes "Photos/x.jpg", which is the form used to look
                    // up `State` entries and `Status` notes and to build the web link below.
                    string rel = Path.GetRelativePath(root, src).Replace(Path.DirectorySeparatorChar, '/');
                    if (argv[0] == "show")
                    {
                        // The endpoint loses any trailing slash, and the bucket and key are
                        // escaped separately, so "Photos/x.jpg" is sent as "Photos%2Fx.jpg" in the
                        // query.
                        OpenUrl(cfg.Endpoint.TrimEnd('/') + "/b/" + Uri.EscapeDataString(cfg.Bucket) +
                                "/object?key=" + Uri.EscapeDataString(rel));
                        return 0;
                    }
                    // The state kept for this bucket is looked up by that key. No entry means the
                    // file was never recorded as synced.
                    var rec = State.Load(cfg.Bucket);
                    var entry = rec.Files.TryGetValue(rel, out var e) ? e : null;
                    var s = Status.Load();
                    // A refusal is a fact about the file, not a backlog, so it is
                    // the first thing to ask.
                    var refused = s?.Notes.FirstOrDefault(n => n.Path == rel);
                    // The checks go in order: refused by the server, never recorded, missing from
                    // disk, size changed, and otherwise synced. The size is the only thing
                    // compared with the recorded entry.
                    if (refused is not null)
                        Announce(rel + "\n\nNOT SYNCED — " + refused.Say, NoticeKind.Warning);
                    else if (entry is null)
                        Announce(rel + "\n\nNot uploaded yet. It will go up on the next pass" +
                            (s is not null && s.Alive ? "." : ", once " + BuildInfo.Product + " is running."), NoticeKind.Info);
                    else if (!File.Exists(src))
                        Announce(rel + "\n\nThis file is no longer on this machine.", NoticeKind.Warning);
                    else if (new FileInfo(src).Length != entry.Size)
                        Announce(rel + "\n\nEdited since it was last synced. The change will go up on the next pass.", NoticeKind.Info);
                    else
                        Announce(rel + "\n\nSynced. This copy is in your Strata drive.", NoticeKind.Info);
                    return 0;
                }
                case "open":
                {
                    // Straight to disk: a machine that is set up opens its folder
                    // without a network round trip.
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();
                    // The config is read from disk only; `Login` is reached only when the computer
                    // was never set up.
                    var cfg = Config.Load();

                    // Never set up here.  Only now do we go find out who this is.
                    if (cfg is null || !cfg.IsReady)
                        return await Login();

                    // Opening the folder also brings back a tray that is not running, so the user
                    // sees sync state next to the folder.
                    if (OperatingSystem.IsWindows() && !Notice.TrayIsRunning())
                        Installer.StartTray();
                    try
                    {
                        // The folder is created first so that the shell has something to open even
                        // if it was deleted.
                        Directory.CreateDirectory(cfg.Folder);
                        // Shell execution hands a folder path to the system's file manager rather
                        // than trying to run it.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cfg.Folder) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Announce("Could not open your folder.\n\n" + ex.Message, NoticeKind.Error);
                        return 1;
                    }
                    return 0;
                }
                case "purge-on-signout":
                {
                    var cfg = Runtime.Need();
                    // Turning the option on is the default; only `--off` turns it off. The new
                    // setting is saved as a copy of the loaded config.
                    bool on = !argv.Contains("--off");
                    (cfg with { PurgeOnSignOut = on }).Save();
                    Console.WriteLine(on
                        ? "Signing out will remove local files that are safely in your drive. Anything not yet uploaded is kept."
                        : "Signing out will leave your local files alone.");
                    return 0;
                }
                case "purge":
                {
                    // Always available, whether or not you have signed out.
                    var purged = Purge.Run(Runtime.Need());
                    Console.WriteLine(purged.Say);
                    foreach (var k in purged.KeptPaths.Take(20)) Console.WriteLine("  kept  " + k);
                    return 0;
                }
                case "protect":
                {
                    var cfg = Runtime.Need();
                    bool off = argv.Contains("--off");
                    // `--off` relaxes the folder's protection and anything else applies it. Both
                    // calls return the level reached and a sentence explaining it.
                    var (p, why) = off ? FolderProtection.Relax(cfg.Folder) : FolderProtection.Protect(cfg.Folder);

                    // Record the intent rather than echo the result: a declined
                    // protect is not a reason to drop protection you already have.
                    (cfg with { FolderProtected = !off }).Save();

                    Console.WriteLine(why);
                    Console.WriteLine("Protection: " + p.ToString().ToLowerInvariant());
                    // Only an unknown protection level counts as failure in the exit code.
                    return p == ProtectionLevel.Unknown ? 1 : 0;
                }
                case "shell-menu":
                {
                    if (argv.Contains("--remove"))
                    {
                        ShellMenu.Unregister();
                        Console.WriteLine("Explorer entries removed.");
                        return 0;
                    }
                    // The exit code follows whether registering the installed executable with the
                    // shell succeeded.
                    return ShellMenu.Register(Installer.InstalledPath) ? 0 : 1;
                }
                case "autostart":
                    return Installer.AutoStartOnly();
                case "setup":
                {
                    // The short way in: one line from the console's Devices page,
                    // the configuration as base64-encoded JSON.
                    var code = Arg("code");
                    if (code is { Length: > 0 })
                    {
                        Config? decoded;
                        try
                        {
                            // The code is decoded in three steps: base64, then UTF-8 text, then a
                            // `Config` in JSON. Bad base64 raises `FormatException`, which becomes
                            // the message below; a decoding failure of any other kind reaches
                            // Main's outer handlers.
                            decoded = JsonSerializer.Deserialize<Config>(
                                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(code.Trim())));
                            if (decoded is null) throw new OutcropException("that setup code is empty");
                        }
                        catch (FormatException)
                        {
                            throw new OutcropException("that setup code is not readable — copy the whole line from the Devices page, including the part after --code");
                        }
                        // The folder is chosen in order: `--folder`, then the folder in the code,
                        // then "Outcrop" under the user profile. It is stored as a full path.
                        var folder = Arg("folder") ?? decoded.Folder;
                        if (string.IsNullOrWhiteSpace(folder))
                            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Outcrop");
                        decoded = decoded with { Folder = Path.GetFullPath(folder) };
                        Directory.CreateDirectory(decoded.Folder);
                        // The config is saved before the server is contacted, so it stays on disk
                        // even if the check below throws.
                        decoded.Save();
                        var built = await Runtime.Build(decoded);
                        // Asking for one change from cursor 0 confirms that the server answers for
                        // this bucket with these credentials. The answer itself is not used.
                        await built.Feed.ChangesAsync(decoded.Bucket, 0, 1);
                        Console.WriteLine($"Ready. {decoded.Bucket} syncs into {decoded.Folder}.");
                        Console.WriteLine("Run `outcrop sync` now, or `outcrop watch` to keep going.");
                        return 0;
                    }
                    // Bare `setup` prints help and exits 1, because nothing could be configured.
                    if (argv.Count == 1)
                        { Console.WriteLine(HelpText); Console.WriteLine();
                          Console.WriteLine("The short way: open the console, go to Devices, enrol this");
                          Console.WriteLine("computer, and copy the one-line `outcrop setup --code ...`");
                          Console.WriteLine("it shows you. Nothing else needs typing.");
                          return 1; }
                    // Every value except the region is required. The initializer runs in order, so
                    // the first missing option is the one reported.
                    var cfg = new Config
                    {
                        Endpoint = Arg("endpoint") ?? throw new OutcropException("--endpoint is required"),
                        Wire = Arg("wire") ?? throw new OutcropException("--wire is required"),
                        Bucket = Arg("bucket") ?? throw new OutcropException("--bucket is required"),
                        Folder = Path.GetFullPath(Arg("folder") ?? throw new OutcropException("--folder is required")),
                        DeviceToken = Arg("token") ?? throw new OutcropException("--token is required"),
                        AccessKey = Arg("access-key") ?? throw new OutcropException("--access-key is required"),
                        SecretKey = Arg("secret-key") ?? throw new OutcropException("--secret-key is required"),
                        Region = Arg("region") ?? "site-1",
                    };
                    Directory.CreateDirectory(cfg.Folder);
                    cfg.Save();

                    var b = await Runtime.Build(cfg);
                    // The page's cursor is reported as the bucket's length of change history. It
                    // is 0 when no page came back.
                    var page = await b.Feed.ChangesAsync(cfg.Bucket, 0, 1);
                    Console.WriteLine($"Configured. The server recognises this device and {cfg.Bucket} has {page?.Cursor ?? 0} change(s) of history.");
                    Console.WriteLine("Folder:  " + cfg.Folder);
                    Console.WriteLine("Config:  " + Config.Path_);
                    Console.WriteLine("Run `outcrop sync` to bring them into agreement.");
                    return 0;
                }
                case "sync":
                {
                    var cfg = Runtime.Need();
                    var b = await Runtime.Build(cfg);
                    // One pass with no cancellation and no progress reporting. The result is
                    // printed and published as idle, with the agent flag false, so that a tray can
                    // tell a single pass from a running agent.
                    var result = await new Engine(cfg, b.S3, b.Feed).SyncAsync();
                    Runtime.Report(result);
                    Runtime.Publish(cfg, b, result, "idle", null, false, 0);
                    // An exit code of 2 tells scripts that the pass finished but some files were
                    // skipped.
                    return result.Skipped.Count == 0 ? 0 : 2;
                }
                case "watch":
                {
                    // The agent.
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();

                    var cfg = Runtime.Need();
                    var b = await Runtime.Build(cfg);
                    // The interval defaults to 30 seconds and is never below 5. For example,
                    // `--interval 2` gives 5, and a value that is not a number gives 30.
                    int every = int.TryParse(Arg("interval"), out var n) ? Math.Max(5, n) : 30;
                    var engine = new Engine(cfg, b.S3, b.Feed);
                    // Cancelled by Ctrl-C, by a "quit" command, or indirectly through the updater,
                    // and passed into each pass so that it ends mid-transfer.
                    using var stop = new CancellationTokenSource();
                    // Setting `e.Cancel` keeps the runtime from killing the process, so the loop
                    // gets to publish "stopped" on its way out.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

                    Console.WriteLine($"Watching {cfg.Folder} every {every}s. Ctrl-C to stop.");
                    // The latest pass result, shared by the loop, the progress callback and
                    // `UpdateIfDueAsync` so that every publish carries the last known totals.
                    Engine.Result? last = null;

                    // Publish at once, so every surface can see this agent before the first
                    // network call.
                    Runtime.Publish(cfg, b, null, Status.IsPaused ? "paused" : "idle", null, true, every);

                    // Say something if an install was the reason this agent restarted.
                    var was = Updater.AfterStart();
                    if (was is not null) Notice.Post(BuildInfo.Product, "Updated to " + BuildInfo.Version + " (was " + was + ").", NoticeKind.Info);

                    var nextUpdateCheck = DateTime.UtcNow.AddMinutes(2); // not the moment we started, which is when people are watching

                    // Checks for an update when asked or when one is due, and installs
                    // it.  True when the agent is restarting into the new build.
                    async Task<bool> UpdateIfDueAsync(bool requested)
                    {
                        // A user request skips both the auto-update setting and the timer. A
                        // timer-driven check needs both to allow it.
                        if (!requested && (!cfg.AutoUpdate || DateTime.UtcNow < nextUpdateCheck)) return false;

                        // Rescheduled before the other checks, so a disabled updater or an unknown
                        // console is not looked at again for six hours.
                        nextUpdateCheck = DateTime.UtcNow.AddHours(6);
                        if (!Updater.Enabled || !cfg.KnowsConsole) return false;
                        try
                        {
                            var (found, reason) = await Updater.CheckAsync(cfg.Endpoint, stop.Token);
                            Console.WriteLine("  update check: " + reason);
                            if (found is null)
                            {
                                // Quiet when the timer asks. A tray posting "you are up to date"
                                // on a schedule is what people turn notifications off for.
                                if (requested) Notice.Post(BuildInfo.Product, "No update: " + reason + ".", NoticeKind.Info);
                                return false;
                            }
                            // Publishing before and after the install lets the tray show
                            // "updating" and then "stopped" while the agent hands over to the new
                            // build.
                            Runtime.Publish(cfg, b, last, "updating", "installing " + found.Manifest.Version, true, every);
                            var at = await Updater.InstallAsync(found, stop.Token);
                            Runtime.Publish(cfg, b, last, "stopped", "restarting as " + found.Manifest.Version, true, every);
                            Updater.Restart(at);
                            // True makes the loop return 0 at once, ending this process after the
                            // restart was started.
                            return true;
                        }
                        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                            or TaskCanceledException or UnauthorizedAccessException or JsonException)
                        {
                            // The agent must never be taken down by this: say so, and
                            // carry on syncing.
                            Console.Error.WriteLine("  update failed: " + e.Message);
                            if (requested) Notice.Post(BuildInfo.Product, "The update did not install: " + e.Message, NoticeKind.Warning);
                            return false;
                        }
                    }

                    // Carries an "update" command from the waiting loop into the next iteration.
                    bool asked = false;
                    while (!stop.IsCancellationRequested)
                    {
                        // Copied and cleared before the check, so each request is acted on once,
                        // even if the check fails.
                        var wanted = asked;
                        asked = false;
                        if (await UpdateIfDueAsync(wanted)) return 0;
                        // While paused, no pass runs, but the wait below still drains commands, so
                        // "resume" and "quit" are still heard.
                        if (!Status.IsPaused)
                        {
                            try
                            {
                                Runtime.Publish(cfg, b, last, "syncing", null, true, every);
                                // Limits progress publishing to one write every 500 ms. For
                                // example, progress reports at 0, 200 and 600 ms publish only at 0
                                // and 600.
                                var lastPublish = DateTime.MinValue;
                                last = await engine.SyncAsync(stop.Token, p =>
                                {
                                    // A big listing reports a thousand steps; the status file does not need them all.
                                    if ((DateTime.UtcNow - lastPublish).TotalMilliseconds < 500) return;
                                    lastPublish = DateTime.UtcNow;
                                    // A status write that fails is ignored, so it cannot abort the
                                    // pass that is reporting progress.
                                    try { Runtime.Publish(cfg, b, last, "syncing", null, true, every, p); } catch { }
                                }, Runtime.RoomProbe(cfg, b));
                                await Runtime.ReportBlockedAsync(cfg, b, last, stop.Token);
                                // Only passes that moved, deleted, conflicted or skipped something
                                // are printed, so an idle agent's console stays quiet.
                                if (last.Downloaded + last.Uploaded + last.DeletedLocal + last.Conflicts > 0 || last.Skipped.Count > 0)
                                    Runtime.Report(last);
                                Runtime.Publish(cfg, b, last, "idle", null, true, every);
                            }
                            catch (OperationCanceledException) when (stop.IsCancellationRequested)
                            {
                                // Ctrl-C landed mid-pass: goodbye, not an error and not a traceback.
                                break;
                            }
                            catch (SessionExpiredException e)
                            {
                                // Retrying cannot help: the credential is gone.
                                Console.Error.WriteLine("outcrop: " + e.Message);
                                // The error is published so the tray can show it. The stored
                                // session is deleted and the reason saved on a freshly loaded
                                // config, so that other settings changed since startup are kept.
                                // Leaving the loop then publishes "stopped".
                                Runtime.Publish(cfg, b, last, "error", e.Message, true, every);
                                try { Secrets.Open().Delete(Auth.SessionKey); } catch { }
                                try { var c2 = Config.Load(); if (c2 is not null) (c2 with { SignedOutReason = e.Message, SignedOutKind = "expired" }).Save(); } catch { }
                                break;
                            }
                            catch (UnlinkedException e)
                            {
                                // Retrying will never work.
                                Console.Error.WriteLine("outcrop: " + e.Message);
                                // Handled as an expired session is, except that the recorded kind
                                // is "unlinked".
                                Runtime.Publish(cfg, b, last, "error", e.Message, true, every);
                                try { Secrets.Open().Delete(Auth.SessionKey); } catch { }
                                try { var c2 = Config.Load(); if (c2 is not null) (c2 with { SignedOutReason = e.Message, SignedOutKind = "unlinked" }).Save(); } catch { }
                                break;
                            }
                            catch (Exception e)
                            {
                                // A transient failure (network, a listing) is not a reason to die.
                                var why = Api.Plain(e);
                                Console.Error.WriteLine("  pass failed: " + why);
                                Runtime.Publish(cfg, b, last, "error", why, true, every);
                            }
                        }

                        // The wait is split into one-second steps so that queued commands are seen
                        // within about a second instead of after the whole interval.
                        var deadline = DateTime.UtcNow.AddSeconds(every);
                        bool bell = false;
                        while (DateTime.UtcNow < deadline && !stop.IsCancellationRequested)
                        {
                            // Every queued command is handled before deciding whether to cut the
                            // wait short. "pause" does not cut it short; "sync", "resume" and
                            // "update" do, and "quit" stops the loop.
                            foreach (var cmd in Commands.Drain())
                                switch (cmd)
                                {
                                    case "sync": bell = true; break;
                                    case "pause":
                                        Status.SetPaused(true);
                                        Runtime.Publish(cfg, b, last, "paused", null, true, every);
                                        break;
                                    case "resume": Status.SetPaused(false); bell = true; break;
                                    case "quit": stop.Cancel(); break;
                                    // Sets the flag that the next iteration passes to
                                    // `UpdateIfDueAsync` as a user request.
                                    case "update": asked = true; bell = true; break;
                                }
                            if (bell || stop.IsCancellationRequested) break;
                            try { await Task.Delay(TimeSpan.FromSeconds(1), stop.Token); }
                            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                        }
                    }
                    // Reached after a break or a cancellation, so the last state the agent
                    // publishes is "stopped".
                    Runtime.Publish(cfg, b, last, "stopped", null, true, every);
                    Console.WriteLine("Stopped.");
                    return 0;
                }
                case "tray-view":
                {
                    if (argv.Contains("--self-check"))
                    {
                        // Checks every tray state's icon. Each state is printed with its colour as
                        // six lowercase hex digits, for example (255, 128, 0) as "ff8000", and
                        // with the image's byte length and three header fields read at fixed
                        // offsets.
                        Console.WriteLine(JsonSerializer.Serialize(
                            new[] { "ok", "syncing", "full", "attention", "paused", "stopped", "signed-out" }.Select(state =>
                            {
                                var (r, g, bl) = TrayIcons.ColourFor(state);
                                var image = TrayIcons.Image(state);
                                return new
                                {
                                    state,
                                    colour = $"{r:x2}{g:x2}{bl:x2}",
                                    bytes = image.Length,
                                    width = BitConverter.ToInt32(image, 4),
                                    height = BitConverter.ToInt32(image, 8),
                                    bits = BitConverter.ToInt16(image, 14),
                                };
                            }),
                            new JsonSerializerOptions { WriteIndented = true }));
                        return 0;
                    }
                    var view = TrayView.Now();
                    // `--announced` names the state the caller has already shown a balloon for;
                    // when it is absent, an empty string is passed. The balloon is added to the
                    // view's JSON, and it is null when nothing should be shown.
                    var balloon = TrayBalloon.Decide(view, Notice.Peek(), Arg("announced") ?? "");
                    var node = JsonSerializer.SerializeToNode(view)!.AsObject();
                    node["balloon"] = balloon is null ? null : JsonSerializer.SerializeToNode(balloon);
                    Console.WriteLine(node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    return 0;
                }
                case "notify":
                {
                    var kindName = (Arg("kind") ?? "info").ToLowerInvariant();
                    // Any kind other than "error" or "warning" posts as info, but the name printed
                    // below is the lowercased text as given.
                    var kind = kindName switch
                    {
                        "error" => NoticeKind.Error,
                        "warning" => NoticeKind.Warning,
                        _ => NoticeKind.Info,
                    };
                    Notice.Post(Arg("title") ?? BuildInfo.Product, Arg("text") ?? "Test notification.", kind);
                    Console.WriteLine("Posted a " + kindName + " notice." +
                        (Notice.TrayIsRunning() ? " The tray will show it within two seconds." : " ⚠ No tray is running, so nobody will see it."));
                    return 0;
                }
                case "settings":
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();
                    // `args` holds the same values as `argv`. `--no-open` serves settings without
                    // opening them.
                    return await Settings.RunAsync(!args.Contains("--no-open"));

                case "settings-view":
                    // Camel-case names here, whereas `tray-view` keeps the property names as
                    // declared.
                    Console.WriteLine(JsonSerializer.Serialize(
                        await Settings.ModelAsync(),
                        new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
                    return 0;

                case "tray":
                    if (OperatingSystem.IsWindows()) ConsoleWindow.HideIfOwned();
                    if (!OperatingSystem.IsWindows())
                    {
                        Console.Error.WriteLine("outcrop: the tray is Windows-only for now. `outcrop watch` syncs, and `outcrop tray-view` prints what the tray would show.");
                        return 1;
                    }
                    return WindowsTray.Run();
                case "update":
                {
                    if (!Updater.Enabled) { Console.WriteLine("This build does not update itself."); return 1; }
                    // The version check always runs in this short-lived process, whether or not an
                    // agent is running.
                    var (found, reason) = await Updater.CheckAsync(Runtime.Need().Endpoint, CancellationToken.None);
                    Console.WriteLine($"{BuildInfo.Product} {BuildInfo.Version}: {reason}.");
                    if (found is null) return 0;
                    var live = Status.Load();
                    // A live agent is asked to install through its command queue; it treats
                    // "update" as a request, which bypasses the auto-update setting. Only without
                    // a running agent does this process install the update itself.
                    if (live is not null && live.Agent && live.Alive) { Commands.Send("update"); Console.WriteLine("The running agent will install it now."); return 0; }
                    var at = await Updater.InstallAsync(found, CancellationToken.None);
                    Console.WriteLine($"Installed {found.Manifest.Version} at {at}.");
                    return 0;
                }
                case "status":
                {
                    var cfg = Runtime.Need();
                    var rec = State.Load(cfg.Bucket);
                    Console.WriteLine("Version  " + BuildInfo.Version);
                    Console.WriteLine("Bucket   " + cfg.Bucket);
                    Console.WriteLine("Folder   " + cfg.Folder);
                    Console.WriteLine("Server   " + cfg.Endpoint);
                    Console.WriteLine("Wire     " + cfg.Wire);
                    // The cursor is where this computer's sync has got to in the bucket's change
                    // history, shown with the number of files recorded for it.
                    Console.WriteLine($"Cursor   {rec.Cursor}  ({rec.Files.Count} file(s) tracked)");
                    Console.WriteLine("Config   " + Config.Path_);
                    if (cfg.UsesDevice)
                    {
                        Console.WriteLine("Sign-in  a device key, from `outcrop setup`");
                        Console.WriteLine("         stored in " + Config.Path_ + ", revocable from the console");
                    }
                    else
                    {
                        var secrets = Secrets.Open();
                        // Reads the stored session without contacting the network; null means
                        // nobody is signed in here.
                        var s = new Auth(Api.Http(), new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire), secrets).Load();
                        Console.WriteLine("Sign-in  " + (s is not null ? (s.Username ?? s.Subject) : "NOT SIGNED IN — run `outcrop login`"));
                        Console.WriteLine("         kept in " + secrets.Describe);
                        if (s is not null)
                        {
                            // The time left is shown as hours and minutes; for example, 47 minutes
                            // left prints "00:47".
                            var left = s.ExpiresAt - DateTimeOffset.UtcNow;
                            Console.WriteLine("         access token " + (left > TimeSpan.Zero ? $"valid for {left:hh\\:mm}" : "expired") +
                                              (s.RefreshToken is null ? ", with NO refresh token" : ", renewed automatically"));
                        }
                        // In "presigned" mode the server signs each transfer; in any other mode,
                        // storage keys are issued for the session.
                        Console.WriteLine(cfg.Mode == "presigned"
                            ? "Storage  signed by the server one file at a time; this computer holds no storage key"
                            : "Storage  brokered per session, an hour at a time, never written to disk");
                    }
                    return 0;
                }
                default:
                    Console.WriteLine(HelpText);
                    // Exit 0 for no arguments or one of the help spellings, and 1 for an unknown
                    // command, so that scripts notice a typo.
                    return argv.Count == 0 || argv[0] is "--help" or "-h" or "help" or "/?" ? 0 : 1;
            }
        }
        catch (UnlinkedException e)
        {
            // The account, not just this machine, has been signed out: forget the
            // session and record why.  Checked first because UnlinkedException is
            // an OutcropException.
            Console.Error.WriteLine("outcrop: " + e.Message);
            try { Secrets.Open().Delete(Auth.SessionKey); } catch { }
            try { var c2 = Config.Load(); if (c2 is not null) (c2 with { SignedOutReason = e.Message, SignedOutKind = "unlinked" }).Save(); } catch { }
            // Marked as expected, so any window shows just the message, without the exception's
            // type name.
            OnFailure(e, expected: true);
            return 1;
        }
        catch (OutcropException e)
        {
            // A refusal with a message meant for people.
            Console.Error.WriteLine("outcrop: " + e.Message);
            OnFailure(e, expected: true);
            return 1;
        }
        catch (Exception e)
        {
            // Nothing labelled this failure, so it is logged and shown as it is.
            Console.Error.WriteLine("outcrop: unexpected failure: " + e.Message);
            // Marked as unexpected, so any window shows the exception's type name in front of the
            // message.
            OnFailure(e, expected: false);
            return 1;
        }

        // Returns the value after the first "--name". It is null when the option is absent or is
        // the last argument. For example, `login --folder D:\X` gives "D:\X" for `Arg("folder")`.
        string Arg(string name) =>
            argv.IndexOf("--" + name) is var i && i >= 0 && i + 1 < argv.Count ? argv[i + 1] : null;

        async Task<int> LoginThenPause()
        {
            var code = await Login();
            // Reached only when `Login` returns, so a failed sign-in goes straight to the outer
            // handlers without pausing.
            Installer.Pause();
            return code;
        }

        async Task<int> Login()
        {
            var before = Config.Load();
            // `--endpoint` wins, and otherwise the endpoint saved by an earlier sign-in is used.
            var endpoint = Arg("endpoint") ?? before?.Endpoint;
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new OutcropException("which console? Run `outcrop login --endpoint https://strata.example.com`.");

            using var http = Api.Http(TimeSpan.FromMinutes(2));
            var proposed = await Signin.FetchAsync(http, endpoint);
            var auth = new Auth(http, proposed, Secrets.Open());

            // `--device` uses the code-entry flow for a computer without a browser; otherwise the
            // browser flow runs.
            var session = argv.Contains("--device") ? await auth.LoginDeviceAsync() : await auth.LoginAsync();
            Console.WriteLine("Signed in as " + (session.Username ?? session.Subject) + ".");
            Console.WriteLine("Sign-in kept in: " + auth.StoreDescription);

            var bucket = Arg("bucket");
            // When `--bucket` is given, the drive lookup is skipped, so the region and quota come
            // from the previous config, or are empty and 0.
            var region = before?.Region ?? "";
            var wire = proposed.Wire;
            long quota = before?.QuotaBytes ?? 0;

            if (string.IsNullOrWhiteSpace(bucket))
            {
                var d = await Drive.FetchAsync(http, endpoint, session.AccessToken);
                // A server that signs transfers and names no bucket gets "personal". The quota is
                // printed in MiB; for example, 5368709120 bytes prints 5120 MiB.
                bucket = string.IsNullOrEmpty(d.Bucket) && proposed.Mode == "presigned" ? "personal" : d.Bucket;
                region = d.Region ?? region;
                quota = d.QuotaBytes;
                Console.WriteLine($"Your drive: {bucket} ({d.QuotaBytes / (1024 * 1024)} MiB)");
            }

            var folder = Arg("folder") ?? before?.Folder;
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Outcrop");

            // Rebuilt from the sign-in rather than edited, so the device-key fields are blanked
            // and any earlier sign-out reason is cleared. The machine id, purge, protection and
            // auto-update choices are carried over from the previous config.
            var cfg = new Config
            {
                Endpoint = endpoint.TrimEnd('/'),
                Wire = wire,
                Bucket = bucket!,
                Folder = Path.GetFullPath(folder),
                Region = region,
                QuotaBytes = quota,
                Authority = proposed.Authority,
                ClientId = proposed.ClientId,
                Scopes = proposed.Scopes,
                Mode = proposed.Mode ?? "",
                DeviceToken = "",
                AccessKey = "",
                SecretKey = "",
                MachineId = before?.MachineId is { Length: > 0 } m ? m : Config.NewMachineId(),
                PurgeOnSignOut = before?.PurgeOnSignOut ?? false,   // choices made on this computer stay
                FolderProtected = before?.FolderProtected ?? false,
                AutoUpdate = before?.AutoUpdate ?? true,
                SignedOutReason = "",                        // signing in again clears the reason
            };

            Directory.CreateDirectory(cfg.Folder);
            cfg.Save();

            // The config is already saved when the storage route is checked, so a failure here
            // leaves the new sign-in recorded.
            var built = await Runtime.Build(cfg);
            if (built.Presigned)
            {
                await built.Feed.ChangesAsync(cfg.Bucket, 0, 1);
                Console.WriteLine("Sync service reached. Each transfer is signed by the server; this computer holds no storage key.");
            }
            else
            {
                // Credentials are requested before the change feed is asked, so a refusal to issue
                // them shows up first. Their expiry is printed in UTC.
                var creds = await built.Credentials.GetAsync();
                await built.Feed.ChangesAsync(cfg.Bucket, 0, 1);
                Console.WriteLine($"Storage credentials issued, valid until {creds.Expires:HH:mm} UTC.");
            }

            Console.WriteLine("Folder: " + cfg.Folder);
            // On Windows, the autostart registration's exit code picks the message; elsewhere the
            // user is told to run `watch`.
            if (OperatingSystem.IsWindows())
                Console.WriteLine(Installer.AutoStartOnly() == 0
                    ? "Syncing now, and at every logon. The tray icon should appear shortly."
                    : "Signed in, but autostart could not be registered — run `outcrop watch`.");
            else
                Console.WriteLine("Run `outcrop watch` to keep syncing.");
            return 0;
        }

        // Appends the failure to the crash log and, where this process owns its
        // window, shows it.
        void OnFailure(Exception e, bool expected)
        {
            // The value after any option that carries a secret is masked, so `setup --code abc` is
            // logged as `setup --code ***`.
            var shown = argv.Select((a, i) =>
                i > 0 && argv[i - 1] is "--token" or "--access-key" or "--secret-key" or "--code" ? "***" : a);
            // Each entry holds a UTC timestamp in round-trip format, the version, the masked
            // arguments and the full exception text, followed by a blank line.
            var entry = $"{DateTimeOffset.UtcNow:O}  outcrop {BuildInfo.Version}  {string.Join(" ", shown)}\n{e}\n\n";
            string? logPath = null;
            // A crash log that cannot be written is ignored, so the failure handler itself never
            // throws.
            try
            {
                Directory.CreateDirectory(Config.Dir);
                logPath = Path.Combine(Config.Dir, "crash.log");
                File.AppendAllText(logPath, entry);
            }
            catch { }
            // A dialog appears only on Windows and only when this process owns its console window,
            // for example when launched from the shell menu. Otherwise the console message already
            // printed is all the user sees.
            if (!OperatingSystem.IsWindows() || !ConsoleWindow.IsOwned()) return;
            var said = expected ? e.Message : e.GetType().Name + ": " + e.Message;
            WindowsTray.Say($"{BuildInfo.Product} {BuildInfo.Version} could not continue.\n\n{said}" +
                (logPath is null ? "" : "\n\nDetails were written to:\n" + logPath), NoticeKind.Error);
        }
    }

    internal static void Announce(string text, NoticeKind kind = NoticeKind.Info)
    {
        // A running tray is where a short-lived command's message is seen, so post
        // it there and show nothing of our own.
        if (OperatingSystem.IsWindows() && Notice.TrayIsRunning())
        {
            // Empty lines are dropped. The first line becomes the balloon title and the rest is
            // joined with spaces. For example, "Added 3 file(s) to your drive.\n\nC:\X\n\n…" gives
            // that first line as the title and "C:\X …" as the text.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Notice.Post(lines.FirstOrDefault() ?? BuildInfo.Product, string.Join(" ", lines.Skip(1)).Trim(), kind);
            return;
        }

        // When the window cannot be shown, or this process has no window of its own, the text goes
        // to the console.
        if (OperatingSystem.IsWindows() && ConsoleWindow.IsOwned() && WindowsTray.Say(text, kind)) return;
        Console.WriteLine(text);
    }

    // A name that is not yet taken, so ingest never overwrites: "name (2)", the
    // way Explorer does it.
    internal static string NextFree(string path)
    {
        // A name that is free is returned unchanged, so nothing is renamed without need.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Tries " (2)" through " (9999)" before the extension. For example, "archive.tar.gz"
        // becomes "archive.tar (2).gz", and if "report.pdf" and "report (2).pdf" exist the result
        // is "report (3).pdf".
        for (int n = 2; n < 10_000; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        // After 9,998 taken names, a GUID of 32 hex digits is used instead of a counter.
        return Path.Combine(dir, stem + " (" + Guid.NewGuid().ToString("N") + ")" + ext);
    }

    // Whether `path` lies under `root`. `..\root-sibling\x` starts with the root
    // as text and is not inside it; `a/../b` is inside it although it contains "..".
    internal static bool PathInside(string root, string path)
    {
        // Examples with root `C:\A`: `C:\A\b\c` gives "b\c" and is inside. `C:\AB\x` gives
        // "..\AB\x" and is not. A path on another drive comes back rooted and is not inside
        // either. The root itself gives "." and is rejected.
        var rel = Path.GetRelativePath(root, path);
        return rel != "." && !rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel);
    }

    // Opens a URL in the default browser, or prints it where that fails.
    internal static void OpenUrl(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler. If starting it
            // throws, the URL is printed so it can be copied by hand.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { Console.WriteLine(url); }
    }
}
