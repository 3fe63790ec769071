/*
 * Serves a settings page from a loopback-only HttpListener and carries out the page's buttons.
 * RunAsync makes a random 32-hex-character path prefix, binds the first free port in a small range
 * and optionally opens a browser. It then hands every accepted request to HandleAsync until the
 * caller cancels or an idle watchdog closes the listener; the two loops share the `last` timestamp
 * and one linked token. HandleAsync checks the Host header, the loopback source address and the
 * prefix. A GET of the root rebuilds the page through ModelAsync, Render and Shell; a POST runs
 * ActAsync and answers with a 303 redirect whose ok or err query value is shown once on the next
 * load. ModelAsync collects local facts from config, sync state and the secret store, then asks
 * the remote API for machines, shares and drive usage; a failure there becomes an error line
 * instead of a failed page.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace Outcrop;

/// <summary>
/// The settings window. A small HTTP server holding a local web page.
///
/// Everything it shows is read fresh, because nothing else is reliable:
/// the folder listing says what is on this computer, and the folder's
/// protection is read again on every load. The buttons post back to this
/// same server and nowhere else.
/// </summary>
public static class Settings
{
    /// <summary>
    /// How long the server may go without an incoming request before the watchdog shuts it down.
    /// The check runs every 15 seconds, so shutdown comes between 10 minutes and about 10 minutes
    /// 15 seconds after the last request.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns a process exit code. It is 1 when there is no config or no port could be bound, and
    /// 0 once the accept loop ends for any reason. With open false, the URL is only printed.
    /// </summary>
    public static async Task<int> RunAsync(bool open = true, CancellationToken ct = default)
    {
        // A null config means setup has not happened, so there is nothing to show; this is checked
        // before any port is bound.
        if (Config.Load() is null)
        {
            await Console.Error.WriteLineAsync(
                "outcrop: not set up yet — run `outcrop login` first.");
            return 1;
        }

        // A secret in the URL means another process on this computer has
        // to know it before it can ask. Port scanning is not private.
        // Guessing a 128-bit token is.
        var prefix = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Listen returns the started listener and its port, or (null, 0) after every port in its
        // range has failed.
        var (listener, port) = Listen();
        if (listener is null)
        {
            await Console.Error.WriteLineAsync(
                "outcrop: could not open a local window (no free port on 127.0.0.1).");
            return 1;
        }

        var url = $"http://127.0.0.1:{port}/{prefix}/";
        // The URL is always printed, so it can still be reached when Launch fails or open is
        // false.
        Console.WriteLine($"{BuildInfo.Product} settings: {url}");
        // Launch catches its own failures, so a missing browser never stops the server from
        // starting.
        if (open) Launch(url);

        // Time of the most recent accepted request. The accept loop writes it and the watchdog
        // reads it. It starts at launch, so a page that is never opened still shuts down after
        // Idle.
        var last = DateTimeOffset.UtcNow;
        // Cancelled only by the watchdog; it supplies the idle half of the linked token below.
        using var idle = new CancellationTokenSource();
        // The linked token ends when either the caller cancels or the idle source fires. The
        // accept loop, the watchdog and every request handler all watch it.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token);

        // Nothing else keeps this process alive, and a window somebody
        // closed has to stop listening without them having to know that.
        _ = Task.Run(async () =>
        {
            // The watchdog ends on the first tick after the link is cancelled, whether the
            // cancellation came from the caller or from its own idle cancel.
            while (!link.IsCancellationRequested)
            {
                // The delay is deliberately not cancellable. Outside cancellation only ends the
                // loop on the next tick; the main loop's wait ends with it at once and closes the
                // listener.
                await Task.Delay(TimeSpan.FromSeconds(15), CancellationToken.None);
                // Example: last request at 12:00:00 and a tick at 12:10:05 gives 10 minutes 5
                // seconds, which is over Idle, so the server is shut down.
                if (DateTimeOffset.UtcNow - last > Idle)
                {
                    // Cancelling idle cancels the link, which ends the accept loop's WaitAsync.
                    // Closing the listener also ends any pending GetContextAsync, so the wait ends
                    // either way.
                    idle.Cancel();
                    listener.Close();
                }
            }
        }, CancellationToken.None);

        // The accept loop. It runs until the link is cancelled or the wait for the next request
        // throws.
        while (!link.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // GetContextAsync takes no token, so WaitAsync ties the wait to the link instead. Any
            // exception, whether cancellation or a closed listener, ends the loop.
            try { ctx = await listener.GetContextAsync().WaitAsync(link.Token); }
            catch { break; }

            // Every accepted request resets the idle clock. This includes denied requests and the
            // GET that follows each 303.
            last = DateTimeOffset.UtcNow;
            // The handler is not awaited, so requests run concurrently and the loop goes straight
            // back to accepting. HandleAsync catches its own exceptions and closes its own
            // response.
            _ = HandleAsync(ctx, prefix, port, link.Token);
        }

        // The watchdog may already have closed the listener, in which case a second close is
        // ignored.
        try { listener.Close(); } catch { /* already closed */ }
        return 0;
    }

    private static (HttpListener?, int) Listen()
    {
        for (var port = 53690; port < 53710; port++)
        {
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            // Start throws HttpListenerException when the port is in use or cannot be reserved.
            // The failed listener is closed before the next port is tried.
            try { l.Start(); return (l, port); }
            catch (HttpListenerException) { l.Close(); }
        }
        // Reached only when all 20 ports have failed; RunAsync reports it and exits with 1.
        return (null, 0);
    }

    private static void Launch(string url)
    {
        // With UseShellExecute set, the operating system hands the URL to its default handler,
        // which is normally the browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* browser failed to open; printing the URL is the fallback */ }
    }

    // -- serving -----------------------------------------------------

    private static async Task HandleAsync(
        HttpListenerContext ctx, string prefix, int port, CancellationToken ct)
    {
        // Any exception below becomes a 500 response carrying the exception message, through the
        // catch at the end.
        try
        {
            var req = ctx.Request;

            // DNS rebinding defence: a hostile page can make the browser
            // call 127.0.0.1, but the Host header is whatever the page
            // chose. This server never answers to anything but its own name.
            var host = $"127.0.0.1:{port}";
            if (!string.Equals(req.UserHostName, host, StringComparison.OrdinalIgnoreCase))
            { await Deny(ctx, 421, "wrong host"); return; }

            // A request with no remote endpoint is also refused, because the pattern fails when
            // the address is null.
            if (req.RemoteEndPoint?.Address is not { } ip || !IPAddress.IsLoopback(ip))
            { await Deny(ctx, 403, "not local"); return; }

            var path = req.Url?.AbsolutePath ?? "/";
            // Any path outside the secret prefix gets the same 404 as an unknown verb.
            if (!path.StartsWith("/" + prefix, StringComparison.Ordinal))
            { await Deny(ctx, 404, "no"); return; }

            // Example: the path "/<prefix>/unlink" leaves "/unlink", and the path "/<prefix>"
            // leaves "", which becomes "/".
            var rest = path[(prefix.Length + 1)..];
            if (rest.Length == 0) rest = "/";

            // The message comes from the query string of the previous 303. If both keys are
            // present, the ok text is shown, but bad is still true because err exists.
            var flash = req.QueryString["ok"] ?? req.QueryString["err"];
            var bad = req.QueryString["err"] is not null;

            // Only a GET of the root renders the page. A GET of any other path falls through to
            // the POST check below and gets a 404.
            if (req.HttpMethod == "GET" && rest is "/" or "")
            {
                await Html(ctx, await PageAsync(prefix, flash, bad, ct));
                return;
            }

            // Every non-POST request that reached this point is refused, including GETs of verb
            // paths.
            if (req.HttpMethod != "POST")
            { await Deny(ctx, 404, "no"); return; }

            // Scripting off, the form posts urlencoded. That is the only
            // body this server accepts.
            var form = await ReadFormAsync(req);
            // The remaining path is the verb, for example "/protect"; ActAsync trims its slashes.
            var (message, failed) = await ActAsync(rest, form, ct);

            // 303 See Other makes the browser follow up with a GET of the page, so reloading
            // afterwards does not repeat the action. The message is escaped into the query, and
            // its key says whether it failed.
            ctx.Response.StatusCode = 303;
            ctx.Response.Headers["Location"] =
                $"/{prefix}/?{(failed ? "err" : "ok")}={Uri.EscapeDataString(message)}";
            // The redirect is closed with no body.
            ctx.Response.Close();
        }
        catch (Exception e)
        {
            // Deny can itself throw if the response has already been closed or the client has gone
            // away, so that failure is dropped.
            try { await Deny(ctx, 500, e.Message); } catch { /* response gone */ }
        }
    }

    /// <summary>
    /// Parses an application/x-www-form-urlencoded body by hand. The Content-Type header is not
    /// checked. Pairs without '=' are skipped, and a repeated key keeps its last value. '+' is
    /// turned into a space before percent-decoding, so an encoded "%2B" stays a plus. Example:
    /// "on=1&amp;id=ab%2Bc&amp;x" gives {on: "1", id: "ab+c"}.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadFormAsync(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        var body = await r.ReadToEndAsync();
        // Keys are case-sensitive, so ActAsync must ask for "on" and "id" exactly.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            if (i < 0) continue;
            d[Uri.UnescapeDataString(pair[..i].Replace('+', ' '))] =
                Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
        }
        return d;
    }

    /// <summary>
    /// Sends an HTML page and closes the response. no-store makes every load rebuild from fresh
    /// state. DENY stops other pages from framing this one, and no-referrer keeps the
    /// secret-prefixed URL out of Referer headers on outgoing links.
    /// </summary>
    private static async Task Html(HttpListenerContext ctx, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.Headers["X-Frame-Options"] = "DENY";
        ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
        // The length is set before the body is written, so the response is not chunked.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// A plain-text refusal: it sets the status, writes the reason as the body and closes the
    /// response. No content type is set.
    /// </summary>
    private static async Task Deny(HttpListenerContext ctx, int status, string why)
    {
        ctx.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(why);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Each GET rebuilds the model and renders it; nothing is cached between requests.
    /// </summary>
    private static async Task<string> PageAsync(
        string prefix, string? flash, bool bad, CancellationToken ct) =>
        Render(await ModelAsync(ct), prefix, flash, bad);

    // -- reading the state -------------------------------------------

    public sealed record Model(LocalFacts Local, Account? Account, string? AccountError);
    /// <summary>
    /// Facts gathered on this computer alone. SignedOutReason and SignedOutKind default to empty,
    /// and Render treats empty as "no reason given".
    /// </summary>
    public sealed record LocalFacts(
        string Version, string Folder, string Console, string Bucket,
        bool SignedIn, bool UsesDevice, bool AutoStart,
        bool FolderProtected, string ProtectionSay, bool PurgeOnSignOut,
        string MachineName, string MachineId, string SecretStore,
        string? SignedInAs, int TrackedFiles,
        string SignedOutReason = "", string SignedOutKind = "");
    /// <summary>
    /// Drive figures are in bytes. UsageComplete false means UsedBytes is a lower bound, and Render
    /// then says the figures are a floor.
    /// </summary>
    public sealed record Account(
        long UsedBytes, long QuotaBytes, long VersionBytes, bool UsageComplete,
        IReadOnlyList<MachineRow> Machines, IReadOnlyList<ShareRow> Shares);
    /// <summary>
    /// One computer as the remote API lists it. Id is the server's record id, posted back by the
    /// unlink button; MachineId is the client's own id, compared with config to spot this computer.
    /// LastSeenAt is treated as UTC by Ago.
    /// </summary>
    public sealed record MachineRow(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("platform")] string? Platform,
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("folder")] string? Folder,
        [property: JsonPropertyName("lastSeenAt")] DateTime LastSeenAt,
        [property: JsonPropertyName("linked")] bool Linked,
        [property: JsonPropertyName("online")] bool Online);
    /// <summary>
    /// One shared link. Only the last path segment of Key is shown, and a null MaxDownloads shows
    /// the download count with no limit.
    /// </summary>
    public sealed record ShareRow(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("prefix")] string Prefix,
        [property: JsonPropertyName("bucket")] string Bucket,
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("expiresAt")] DateTime ExpiresAt,
        [property: JsonPropertyName("downloads")] int Downloads,
        [property: JsonPropertyName("maxDownloads")] int? MaxDownloads,
        [property: JsonPropertyName("requireSignin")] bool RequireSignin,
        [property: JsonPropertyName("note")] string? Note);

    /// <summary>
    /// Options shared by the machine and share list reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Always returns a model. Local facts are always filled in, and Account or AccountError is set
    /// only when an account lookup was attempted.
    /// </summary>
    public static async Task<Model> ModelAsync(CancellationToken ct = default)
    {
        var cfg = Config.Load();
        // Sync state is loaded only when a config exists; without it the tracked-file count is 0.
        var state = cfg is null ? null : State.Load(cfg.Bucket);

        // Local facts first. They are true whether or not Strata answers.
        var signedIn = false;
        // Display name for the session, taken from Username and falling back to Subject.
        string? who = null;
        var storeName = "not available";
        // If the secret store cannot be opened or the session cannot be loaded, the computer is
        // reported as not signed in, and storeName stays "not available" when the store never
        // opened.
        try
        {
            var secrets = Secrets.Open();
            storeName = secrets.Describe;
            // A stored session is checked only for interactive sign-in configs with a non-empty
            // Authority. Device configs skip this check and never set signedIn here.
            if (cfg is not null && !cfg.UsesDevice && cfg.Authority is { Length: > 0 })
            {
                var signin = new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire);
                var session = new Auth(Api.Http(), signin, secrets).Load();
                signedIn = session is not null;
                who = session?.Username ?? session?.Subject;
            }
        }
        catch { /* reported as not signed in */ }

        // SignedIn is true for any device config, even though signedIn itself stays false for one.
        var local = new LocalFacts(
            BuildInfo.Version,
            cfg?.Folder ?? "",
            cfg?.Endpoint ?? "",
            cfg?.Bucket ?? "",
            signedIn || (cfg?.UsesDevice ?? false),
            cfg?.UsesDevice ?? false,
            OperatingSystem.IsWindows() && Installer.AutoStartEnabled(),
            cfg?.FolderProtected ?? false,
            ProtectionSay(cfg?.Folder),
            cfg?.PurgeOnSignOut ?? false,
            Config.MachineName(),
            cfg?.MachineId ?? "",
            storeName,
            who,
            state?.Files.Count ?? 0,
            cfg?.SignedOutReason ?? "",
            cfg?.SignedOutKind ?? "");

        // A device config also lands here, because signedIn is still false. With neither Account
        // nor AccountError set, Render shows no account section and no warning.
        if (cfg is null || !signedIn)
            return new Model(local, null, null);

        // A network or auth failure keeps the local facts and turns the exception into a message
        // through Plain.
        try { return new Model(local, await AccountAsync(cfg, ct), null); }
        catch (Exception e) { return new Model(local, null, Plain(e)); }
    }

    /// <summary>
    /// Signs a fresh 20-second client in with a bearer token, then records this machine, lists
    /// machines and shares, and reads drive usage. Failures in the two lists propagate to the
    /// caller; failures in the recording and drive steps are swallowed.
    /// </summary>
    private static async Task<Account> AccountAsync(Config cfg, CancellationToken ct)
    {
        using var http = Api.Http(TimeSpan.FromSeconds(20));
        var signin = new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire);
        var auth = new Auth(http, signin, Secrets.Open());
        var session = await auth.CurrentAsync(ct);
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        var root = cfg.Endpoint.TrimEnd('/');

        // Touching first keeps the list honest when the client has not
        // synced lately. A failure here is not worth showing on its own.
        try
        {
            // The response status is not inspected; only thrown exceptions are caught.
            await http.PostAsJsonAsync(root + "/api/outcrop/machines", new
            {
                machineId = cfg.MachineId,
                name = Config.MachineName(),
                platform = Config.PlatformName(),
                version = BuildInfo.Version,
                folder = cfg.Folder,
            }, ct);
        }
        catch { /* the listing itself is the part that matters */ }

        // A JSON null body becomes an empty list. HTTP or parse errors propagate to ModelAsync or
        // SelfIdAsync.
        var machines = await http.GetFromJsonAsync<List<MachineRow>>(
            root + "/api/outcrop/machines", Json, ct) ?? [];
        var shares = await http.GetFromJsonAsync<List<ShareRow>>(
            root + "/api/outcrop/shares", Json, ct) ?? [];

        // quota starts from config, so the config value is shown when the drive call fails or
        // returns no quotaBytes.
        long used = 0, quota = cfg.QuotaBytes, versions = 0;
        var complete = false;
        try
        {
            // The drive itself, not just the files sitting in the folder
            // right now — deleted files and older versions are using it
            // too, and nothing else here shows that.
            using var drive = JsonDocument.Parse(
                await http.GetStringAsync(root + "/api/outcrop/drive", ct));
            var r = drive.RootElement;
            // A missing property reads as 0. A value of the wrong type throws into the catch, and
            // any field read before it keeps its new value.
            used = r.TryGetProperty("usedBytes", out var u) ? u.GetInt64() : 0;
            quota = r.TryGetProperty("quotaBytes", out var q) ? q.GetInt64() : quota;
            versions = r.TryGetProperty("versionBytes", out var v) ? v.GetInt64() : 0;
            // complete becomes true only when usageComplete is present and true.
            complete = r.TryGetProperty("usageComplete", out var c) && c.GetBoolean();
        }
        catch { /* the meter is optional; the rest of the page still shows */ }

        // Machines and shares come back as the lists read above; the four usage figures fall back
        // as described when the drive call fails.
        return new Account(used, quota, versions, complete, machines, shares);
    }

    // -- acting -------------------------------------------------------

    /// <summary>
    /// Carries out one button. Returns what to say back and whether it
    /// failed, so the page can show it once and clear it on the next load.
    /// </summary>
    private static async Task<(string Message, bool Failed)> ActAsync(
        string verb, Dictionary<string, string> form, CancellationToken ct)
    {
        // Config is reloaded for every action, so a flag saved by one action is seen by the next.
        var cfg = Config.Load();
        if (cfg is null) return ("Outcrop is not set up on this computer.", true);

        // The verb arrives as "/protect" or "/protect/"; both become "protect".
        switch (verb.Trim('/'))
        {
            case "folder":
                // Open catches its own failures, so this success message is returned whether or
                // not anything opened.
                Open(cfg.Folder);
                return ("Opened your Outcrop folder.", false);

            case "console":
                // Opens the "/drive" page of the configured endpoint through the shell.
                Open(cfg.Endpoint.TrimEnd('/') + "/drive");
                return ("Opened Strata in your browser.", false);

            case "autostart":
                if (!OperatingSystem.IsWindows())
                    return ("That is not something this window can do.", true);
                // "on" is the wanted new state: Toggle posts "1" when the switch is currently off.
                // Anything but exactly "1", including a missing field, means off.
                var on = form.GetValueOrDefault("on") == "1";
                if (on) Installer.AutoStartOnly(); else Installer.DisableAutoStart();
                return (on ? "Outcrop will start when you sign in to this computer."
                           : "Outcrop will no longer start by itself.", false);

            case "protect":
                if (cfg.Folder.Length == 0)
                    return ("There is no folder to protect yet.", true);
                var want = form.GetValueOrDefault("on") == "1";
                // The first element of the result is discarded. The flag is saved as requested,
                // and the returned note is what the page shows.
                var (_, note) = want
                    ? FolderProtection.Protect(cfg.Folder)
                    : FolderProtection.Relax(cfg.Folder);
                (cfg with { FolderProtected = want }).Save();
                return (note, false);

            case "purge":
                // Only this flag in config changes; the sign-out code elsewhere reads it.
                var p = form.GetValueOrDefault("on") == "1";
                (cfg with { PurgeOnSignOut = p }).Save();
                return (p ? "Signing out will remove local files that are safely in your drive. Anything not yet uploaded is kept."
                          : "Signing out will leave your local files alone.", false);

            case "sync":
                // The command is handed to Commands.Send and the reply comes back at once, without
                // waiting for a sync to finish.
                Commands.Send("sync");
                return ("Checking for changes now.", false);

            case "unlink":
            {
                // Strata's own delete, not this machine's wishes. The client
                // notices within the hour; until then its folder sits as it is.
                var id = form.GetValueOrDefault("id") ?? "";
                // The server id of this computer is looked up before unlinking, so the reply can
                // say whether it was this computer. If the lookup fails, it is null and the
                // other-computer message is used.
                var self = await SelfIdAsync(cfg, ct);
                var isSelf = id == self;

                // On failure, the server's "error" text is shown, or else a generic message.
                var (ok, msg) = await PostAsync(cfg, $"/api/outcrop/machines/{id}/unlink", ct);
                if (!ok) return (msg ?? "That computer could not be unlinked.", true);

                return (isSelf
                    ? "This computer has been unlinked. It will stop syncing within the hour, and you can sign in again to reconnect it. Your files stay where they are."
                    : "That computer will stop syncing. Anything it has already downloaded stays on it — Outcrop cannot reach into a computer to delete files.",
                    false);
            }

            case "revoke":
            {
                // A missing id becomes empty, and the request still goes to the server, which
                // decides.
                var id = form.GetValueOrDefault("id") ?? "";
                // Same call shape as unlink: success, or the server's error text, or a generic
                // message.
                var (ok, msg) = await PostAsync(cfg, $"/api/outcrop/shares/{id}/revoke", ct);
                return ok ? ("That link will not open again.", false)
                          : (msg ?? "That link could not be revoked.", true);
            }

            default:
                return ("That is not something this window can do.", true);
        }
    }

    /// <summary>
    /// Runs the full AccountAsync, including the machine record, only to find this computer's
    /// server Id by matching MachineId from config. Any failure, or no matching row, gives null.
    /// </summary>
    private static async Task<string?> SelfIdAsync(Config cfg, CancellationToken ct)
    {
        try
        {
            var a = await AccountAsync(cfg, ct);
            return a.Machines.FirstOrDefault(x => x.MachineId == cfg.MachineId)?.Id;
        }
        catch { return null; }
    }

    /// <summary>
    /// Posts with no body, using a freshly signed-in 20-second client. Example: 404 with
    /// {"error":"not found"} gives (false, "not found"); 500 with an HTML body gives (false,
    /// "...refused that (500)."); a thrown exception goes through Plain.
    /// </summary>
    private static async Task<(bool, string?)> PostAsync(
        Config cfg, string path, CancellationToken ct)
    {
        try
        {
            using var http = Api.Http(TimeSpan.FromSeconds(20));
            var signin = new Signin(cfg.Authority, cfg.ClientId, cfg.Scopes, cfg.Wire);
            var auth = new Auth(http, signin, Secrets.Open());
            var session = await auth.CurrentAsync(ct);
            http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);

            var res = await http.PostAsync(cfg.Endpoint.TrimEnd('/') + path, null, ct);
            if (res.IsSuccessStatusCode) return (true, null);

            var body = await res.Content.ReadAsStringAsync(ct);
            return (false, Message(body) ?? $"Strata refused that ({(int)res.StatusCode}).");
        }
        catch (Exception e) { return (false, Plain(e)); }
    }

    /// <summary>
    /// Reads a top-level "error" string from a JSON body. A non-JSON body, a root that is not an
    /// object, or a non-string value all throw inside the try and give null.
    /// </summary>
    private static string? Message(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Says what a failure means, including the part people act on wrongly:
    /// an unreachable account is not an empty one.
    /// </summary>
    private static string Plain(Exception e)
    {
        // HttpClient timeouts surface as TaskCanceledException. That and HttpRequestException get
        // the extra sentence saying the local facts still hold.
        var text = Api.Plain(e);
        return e is HttpRequestException or TaskCanceledException
            ? text + " Everything below about this computer is still correct."
            : text;
    }

    /// <summary>
    /// Any failure to start a handler is swallowed.
    /// </summary>
    private static void Open(string what)
    {
        // UseShellExecute lets a folder path or a URL open in its default handler.
        try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
        catch { /* nothing to open it with */ }
    }

    /// <summary>
    /// Null becomes an empty string before HTML-encoding. Each value from config, state or the
    /// server is passed through this before going into the markup.
    /// </summary>
    private static string E(string? s) => HttpUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// A null or empty folder gets its own text without calling FolderProtection. The Private
    /// wording differs on Windows, and any other level falls to "cannot tell".
    /// </summary>
    private static string ProtectionSay(string? folder) => folder is null or ""
        ? "No folder yet."
        : FolderProtection.Current(folder) switch
        {
            ProtectionLevel.Encrypted =>
                "Encrypted with a key tied to your Windows account. Another person " +
                "signed in on this computer sees the names but cannot open the files.",
            ProtectionLevel.Private when OperatingSystem.IsWindows() =>
                "Only your Windows account can open this folder.",
            ProtectionLevel.Private =>
                "Only your account can open this folder. An administrator still can.",
            ProtectionLevel.Open =>
                "Other people signed in on this computer can read these files.",
            _ => "Cannot tell how this folder is protected.",
        };

    // -- rendering ----------------------------------------------------

    public static string Render(Model m, string prefix, string? flash = null, bool bad = false)
    {
        // Row HTML-encodes label and note but inserts value as raw HTML, so callers encode
        // anything inside it, as the Folder row does with E.
        string Row(string label, string value, string action, string? note = null) => $"""
            <div class="item">
              <div><strong>{E(label)}</strong><div class="fine">{value}{(note is null ? "" : "<br>" + E(note))}</div></div>
              {action}
            </div>
            """;

        // Example: Action("sync") gives "/<prefix>/sync", which HandleAsync turns back into the
        // verb "/sync".
        string Action(string verb) => "/" + prefix + "/" + verb;

        // The hidden field carries the opposite of the current state, so a switch shown On posts
        // "0". When not enabled, the form is dimmed with "off" and the button is disabled, so
        // nothing is posted.
        string Toggle(string action, string label, bool on, string note, bool enabled = true) => $"""
            <form method="post" action="{action}" class="item{(enabled ? "" : " off")}">
              <input type="hidden" name="on" value="{(on ? "0" : "1")}">
              <div>
                <strong>{E(label)}</strong>
                <div class="fine">{E(note)}</div>
              </div>
              <button type="submit" class="sw {(on ? "on" : "")}" {(enabled ? "" : "disabled")}
                      aria-pressed="{(on ? "true" : "false")}">
                <span class="knob"></span><span class="lbl">{(on ? "On" : "Off")}</span>
              </button>
            </form>
            """;

        // A plain form posting back to this window. It works with no
        // script at all, and the round trip — 303 to a GET — is the whole
        // reason this can be an ordinary web page.
        string Button(string action, string label, (string, string)[] fields,
            bool danger = false, bool quiet = false) => $"""
            <form method="post" action="{action}" style="display:inline">
              {string.Concat(fields.Select(f => $"<input type=\"hidden\" name=\"{E(f.Item1)}\" value=\"{E(f.Item2)}\">"))}
              <button type="submit" class="{(danger ? "danger" : quiet ? "quiet" : "")}">{E(label)}</button>
            </form>
            """;

        // Local facts feed both the signed-in and the signed-out layouts.
        var local = m.Local;
        // Built before the sign-in branch and reused by both. Only the first 8 characters of
        // MachineId are shown, and only when it has at least 8.
        var localSection = $$"""
            <section>
              <h2>This computer</h2>
              <div class="rows">
                {{Row("Folder", "<span class=\"mono\">" + E(local.Folder) + "</span>",
                    Button(Action("folder"), "Open", []))}}
                {{Row("Files here", $"{local.TrackedFiles} synced",
                    Button(Action("sync"), "Check now", []))}}
                {{Toggle(Action("autostart"), "Start Outcrop when I sign in",
                    local.AutoStart, OperatingSystem.IsWindows()
                        ? "Outcrop is not a service — it runs as you, and only while you are signed in."
                        : "Only available on Windows for now.",
                    OperatingSystem.IsWindows())}}
                {{Toggle(Action("protect"), "Protect this folder from others on this computer",
                    local.FolderProtected, local.ProtectionSay)}}
                {{Toggle(Action("purge"), "Remove synced files when I sign out",
                    local.PurgeOnSignOut,
                    "Only files Strata already has are removed. Anything not yet uploaded stays on this computer.")}}
              </div>
              <p class="fine">Outcrop {{E(local.Version)}} · {{E(local.MachineName)}}
                 {{(local.MachineId.Length >= 8 ? "· <span class=\"mono\">" + E(local.MachineId[..8]) + "</span>" : "")}}
                 <br>Your sign-in is kept in {{E(local.SecretStore)}}.</p>
            </section>
            """;

        // Assigned in each remaining branch; the signed-out branch returns without it.
        string accountSection;
        // Signed out returns early: a warning section sits above the local section, with no
        // account section. A kind of "unlinked" or "expired" picks the heading; otherwise the
        // heading depends on whether a reason was saved.
        if (!local.SignedIn)
        {
            // Not an error — sign-out is a normal thing to do, and kept
            // files are still there.
            var why = local.SignedOutKind switch
            {
                "unlinked" => "This computer was unlinked",
                "expired" => "Your sign-in has expired",
                _ => local.SignedOutReason.Length > 0 ? "Signed out" : "Not signed in",
            };
            // Shell wraps the body with the header, the one-time message banner and the footer.
            return Shell(local, flash, bad, $$"""
                <section class="warn">
                  <h2>{{why}}</h2>
                  <p>{{(local.SignedOutReason.Length > 0 ? E(local.SignedOutReason) : "Nothing is syncing.")}}
                  Your files are still on this computer and still in your drive — signing in
                  again picks up where it left off.</p>
                  <p class="fine">Sign in from the Outcrop icon in the notification area, or run
                  <span class="mono">outcrop login</span>.</p>
                </section>
                {{localSection}}
                """);
        }
        // Nothing was asked of Strata (a device login), so there is nothing to warn of.
        else if (m.Account is null && m.AccountError is null)
            accountSection = "";
        else if (m.Account is null)
            accountSection = $"""
                <section class="warn">
                  <h2>Your account</h2>
                  <p>{E(m.AccountError ?? "Strata could not be reached.")}</p>
                  <p class="fine">This is not the same as having nothing — your computers and your
                  share links are held by Strata and cannot be listed without it.</p>
                </section>
                """;
        else
        {
            // Reached only when the account lookup succeeded.
            var a = m.Account;
            // Example: 9.5 GB used of 10 GB gives 95, which also adds the "Nearly full" line. The
            // value is capped at 100, and a quota of zero or less gives 0.
            var pct = a.QuotaBytes <= 0 ? 0
                      : Math.Min(100, a.UsedBytes * 100.0 / a.QuotaBytes);
            // Measured against the whole quota, not against the used amount, and capped the same
            // way.
            var versionPct = a.VersionBytes <= 0 || a.QuotaBytes <= 0 ? 0
                             : Math.Min(100, a.VersionBytes * 100.0 / a.QuotaBytes);
            // Never negative. For example, 11 GB used of a 10 GB quota shows 0 bytes free.
            var free = Math.Max(0,
                a.QuotaBytes - a.UsedBytes);

            // Unlinked computers are dimmed and get no unlink button. The "syncing" tag appears
            // only when a computer is both linked and online.
            var machines = a.Machines.Count == 0
                ? "<p class=\"fine\">No computers recorded yet.</p>"
                : string.Concat(a.Machines.Select(x =>
                {
                    // Matches on the client's MachineId, not the server Id that the button posts.
                    var me = x.MachineId == local.MachineId;
                    return $"""
                        <div class="item{(x.Linked ? "" : " off")}">
                          <div>
                            <strong>{E(x.Name)}</strong>
                            {(me ? "<span class=\"tag now\">this computer</span>" : "")}
                            {(x.Linked ? (x.Online ? "<span class=\"tag ok\">syncing</span>" : "")
                                       : "<span class=\"tag off\">unlinked</span>")}
                            <div class="fine">{E(x.Platform ?? "unknown")}
                              {(x.Version is { Length: > 0 } v ? "· Outcrop " + E(x.Version) : "")}
                              · last seen {E(Ago(x.LastSeenAt))}
                              {(x.Folder is { Length: > 0 } ? "<br><span class=\"mono\">" + E(x.Folder) + "</span>" : "")}
                            </div>
                          </div>
                          {(x.Linked
                            ? Button(Action("unlink"), me ? "Unlink this computer" : "Unlink",
                                [("id", x.Id)], danger: true)
                            : "")}
                        </div>
                        """;
                }));

            // Each link shows the last segment of its key. Ago gives expiry phrases such as "in 3
            // days", and the count reads "2 of 5" only when a limit exists.
            var shares = a.Shares.Count == 0
                ? "<p class=\"fine\">You are not sharing anything right now.</p>"
                : string.Concat(a.Shares.Select(x => $"""
                    <div class="item">
                      <div>
                        <strong>{E(Leaf(x.Key))}</strong>
                        {(x.RequireSignin ? "<span class=\"tag\">sign-in required</span>" : "")}
                        <div class="fine">
                          {(x.Note is { Length: > 0 } ? E(x.Note) + " · " : "")}
                          expires {E(Ago(x.ExpiresAt))} ·
                          opened {x.Downloads}{(x.MaxDownloads is { } n ? $" of {n}" : "")} time(s)
                        </div>
                      </div>
                      {Button(Action("revoke"), "Revoke", [("id", x.Id)], danger: true)}
                    </div>
                    """));

            // Widths are formatted with the invariant culture so CSS always gets a '.' decimal,
            // such as 42.5% rather than 42,5%. The older-copies note appears only when versions
            // exceed 1 MiB and 5% of quota (times 20 over quota): with a 10 GB quota, 600 MB shows
            // it and 400 MB does not. The computers count shows only linked machines.
            accountSection = $$"""
                <section>
                  <h2>Your drive</h2>
                  <div class="meter">
                    <div style="width:{{pct.ToString("F1", CultureInfo.InvariantCulture)}}%"></div>
                    {{(a.VersionBytes > 0 && a.QuotaBytes > 0
                        ? $"<span style=\"width:{versionPct.ToString("F1", CultureInfo.InvariantCulture)}%\"></span>"
                        : "")}}
                  </div>
                  <p class="fine">{{Bytes(a.UsedBytes)}} used of {{Bytes(a.QuotaBytes)}} —
                     {{Bytes(free)}} free.
                     {{(a.VersionBytes > 1_048_576 && a.VersionBytes * 20 > a.QuotaBytes
                        ? "<br><span class=\"dot\"></span>" + Bytes(a.VersionBytes) +
                          " of it is\n<strong>older copies</strong> of files you have already saved. Every\n" +
                          "version counts against the drive. Strata keeps the last ten copies of\n" +
                          "each file and clears the rest within a day — deleting the file does not\nremove them."
                        : "")}}
                     {{(a.UsageComplete ? "" : "<br>These figures are a floor — Strata has not measured this drive\nrecently, so it may be holding more than this.")}}
                     {{(pct >= 90 ? "<strong>Nearly full.</strong> New files will wait for room — delete something, or ask whoever runs Strata for a bigger drive." : "")}}</p>
                </section>

                <section>
                  <h2>Your computers <span class="count">{{a.Machines.Count(x => x.Linked)}}</span></h2>
                  {{machines}}
                  <p class="fine"><strong>Unlinking stops Strata syncing to that computer.</strong>
                  It takes effect within the hour, and it does <em>not</em> delete what is already
                  there — no platform can reach into a computer it is not talking to. To clear a
                  lost laptop, unlink it and turn on <em>remove synced files when I sign out</em>
                  before you do.</p>
                </section>

                <section>
                  <h2>Shared links <span class="count">{{a.Shares.Count}}</span></h2>
                  {{shares}}
                  <p class="fine">Revoking stops a link on the next open. A download already
                  running in the last minute finishes.
                  {{Button(Action("console"), "Share something new", [], quiet: true)}}</p>
                </section>
                """;
        }

        // Signed in: the local section comes first, then the account section, which is empty for
        // device logins.
        return Shell(local, flash, bad, localSection + accountSection);
    }

    /// <summary>
    /// Binary units with at most one decimal place. Examples: 1023 gives "1023 bytes", 1536 gives
    /// "1.5 KB", 1048576 gives "1 MB", and 5368709120 gives "5 GB".
    /// </summary>
    internal static string Bytes(long b) =>
        b >= 1024L * 1024 * 1024 ? $"{b / (1024.0 * 1024 * 1024):0.#} GB"
      : b >= 1024L * 1024 ? $"{b / (1024.0 * 1024):0.#} MB"
      : b >= 1024 ? $"{b / 1024.0:0.#} KB"
      : $"{b} bytes";

    /// <summary>
    /// Describes a time relative to now, in the past or the future. Examples: 90 seconds gives
    /// "just now", 3 hours 20 minutes ago gives "3 hours ago", 45 days gives "45 days ago", 100
    /// days gives "3 months ago", and 2 days ahead gives "in 2 days".
    /// </summary>
    private static string Ago(DateTime t)
    {
        // The Kind is relabelled as UTC without converting the value, so the server's timestamps
        // are read as UTC.
        var d = DateTime.UtcNow - DateTime.SpecifyKind(t, DateTimeKind.Utc);
        var future = d < TimeSpan.Zero;
        // From here d is the absolute gap; future records which side of now it was on.
        d = d.Duration();
        var s = d < TimeSpan.FromMinutes(2) ? "a moment"
              : d < TimeSpan.FromHours(1) ? $"{(int)d.TotalMinutes} minutes"
              : d < TimeSpan.FromDays(1) ? $"{(int)d.TotalHours} hours"
              : d < TimeSpan.FromDays(60) ? $"{(int)d.TotalDays} days"
              : $"{(int)(d.TotalDays / 30)} months";
        // Under two minutes, the wording picked above is not used, because past and future each
        // have their own phrase.
        if (d < TimeSpan.FromMinutes(2)) return future ? "in a moment" : "just now";
        return future ? "in " + s : s + " ago";
    }

    // -- shell --------------------------------------------------------

    /// <summary>
    /// One self-contained page. No script, no stylesheet, no favicon fetch
    /// to the network — nothing here loads, links out, or runs.
    /// </summary>
    private static string Shell(LocalFacts l, string? flash, bool bad, string body)
    {
        // Scripting off still means a working page. The one control that
        // would have been a JavaScript checkbox is a plain submit button,
        // and a 303 after each post is what brings the page back fresh.
        return $$"""
        <!doctype html>
        <html lang="en"><head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Outcrop — Settings</title>
        <style>
          :root {
            --bg:#F7F5F2; --card:#FFFFFF; --fg:#1B1D21; --muted:#6B7280; --line:#E3DED6;
            --ochre:#C8863C; --verdigris:#2E7D7A; --danger:#A8452F; --basalt:#1B1D21;
          }
          @media (prefers-color-scheme: dark) {
            :root { --bg:#141619; --card:#1B1D21; --fg:#EDEAE4; --muted:#9AA1AC;
                    --line:#2C3037; --ochre:#D9974C; --verdigris:#3FA09C; --danger:#D0664E; }
          }
          * { box-sizing:border-box; }
          body { margin:0; background:var(--bg); color:var(--fg);
                 font:15px/1.5 -apple-system,BlinkMacSystemFont,"Segoe UI",Roboto,Ubuntu,sans-serif; }
          header { display:flex; align-items:center; gap:12px; padding:20px 24px 0; max-width:820px; margin:0 auto; }
          .bands { width:26px; height:26px; border-radius:6px; overflow:hidden; display:block; flex:none; }
          .bands i { display:block; height:20%; }
          h1 { font-size:19px; margin:0; letter-spacing:.02em; }
          main { max-width:820px; margin:0 auto; padding:18px 24px 56px; }
          section { background:var(--card); border:1px solid var(--line); border-radius:12px;
                    padding:18px 20px; margin:16px 0; }
          section.warn { border-color:var(--ochre); }
          h2 { font-size:14px; text-transform:uppercase; letter-spacing:.08em;
               color:var(--muted); margin:0 0 12px; font-weight:600; }
          .count { background:var(--line); color:var(--fg); border-radius:20px;
                   padding:1px 8px; font-size:12px; letter-spacing:0; margin-left:6px; }
          .item { display:flex; align-items:center; justify-content:space-between; gap:16px;
                  padding:12px 0; border-top:1px solid var(--line); margin:0; }
          .rows .item:first-child, section > .item:first-of-type { border-top:0; }
          .item.off { opacity:.55; }
          .fine { color:var(--muted); font-size:13px; margin:2px 0 0; }
          .mono { font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace; font-size:12px; }
          p { margin:10px 0 0; }
          button { font:inherit; font-weight:600; border:1px solid var(--line);
                   background:var(--card); color:var(--fg); padding:7px 14px;
                   border-radius:8px; cursor:pointer; white-space:nowrap; }
          button:hover { border-color:var(--muted); }
          button.danger { color:var(--danger); border-color:transparent; background:none;
                          text-decoration:underline; padding:7px 4px; }
          button.quiet { background:none; border:0; color:var(--verdigris);
                         text-decoration:underline; padding:0 0 0 4px; }
          button[disabled] { cursor:default; opacity:.5; }
          /* The switch is a button, so it works with no script at all. */
          button.sw { display:inline-flex; align-items:center; gap:8px; border:0;
                      background:none; padding:4px; }
          .knob { width:38px; height:22px; border-radius:22px; background:var(--line);
                  position:relative; transition:background .12s; flex:none; }
          .knob::after { content:""; position:absolute; top:3px; left:3px; width:16px; height:16px;
                         border-radius:50%; background:var(--card); box-shadow:0 1px 2px #0003;
                         transition:transform .12s; }
          .sw.on .knob { background:var(--verdigris); }
          .sw.on .knob::after { transform:translateX(16px); }
          .lbl { font-size:12px; color:var(--muted); width:22px; text-align:left; }
          .tag { font-size:11px; text-transform:uppercase; letter-spacing:.06em;
                 border:1px solid var(--line); border-radius:20px; padding:1px 7px;
                 margin-left:6px; color:var(--muted); }
          .tag.ok { color:var(--verdigris); border-color:var(--verdigris); }
          .tag.now { color:var(--ochre); border-color:var(--ochre); }
          .tag.off { color:var(--danger); border-color:var(--danger); }
          .meter { position:relative; height:9px; border-radius:9px; background:var(--line);
                   overflow:hidden; }
          .meter div { height:100%; background:var(--ochre); }
          /* Older versions, drawn INSIDE the used bar from the right, so the
             eye reads "this much of what is used is history" rather than
             "something extra is on top". */
          .meter span { position:absolute; top:0; right:auto; left:0; height:100%;
                        background:repeating-linear-gradient(45deg,
                          var(--basalt) 0 2px, transparent 2px 5px); opacity:.28; }
          .dot { display:inline-block; width:8px; height:8px; border-radius:2px; margin-right:6px;
                 background:repeating-linear-gradient(45deg, currentColor 0 2px, transparent 2px 4px); }
          .flash { border-radius:10px; padding:12px 16px; margin:16px 0 0;
                   border:1px solid var(--verdigris); background:var(--card); }
          .flash.bad { border-color:var(--danger); }
        </style></head><body>
        <header>
          <span class="bands" aria-hidden="true">
            <i style="background:#C8863C"></i><i style="background:#B8804A"></i>
            <i style="background:#7E7A5E"></i><i style="background:#4E7D74"></i>
            <i style="background:#2E7D7A"></i>
          </span>
          <h1>Outcrop</h1>
        </header>
        <main>
          {{(flash is not null ? $"<div class=\"flash{(bad ? " bad" : "")}\">{E(flash)}</div>" : "")}}
          {{body}}
          <p class="fine">This window is served by Outcrop on this computer alone. Closing it
          changes nothing; it stops listening by itself after a few minutes.</p>
        </main></body></html>
        """;
    }

    /// <summary>
    /// Returns the text after the last '/'. For example, "photos/trip/a.jpg" gives "a.jpg", a key
    /// with no slash is returned whole, and "dir/" gives an empty string.
    /// </summary>
    private static string Leaf(string key) =>
        key.Contains('/') ? key[(key.LastIndexOf('/') + 1)..] : key;
}
