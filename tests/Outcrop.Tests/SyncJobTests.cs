using System.Text.Json;
using System.Text.RegularExpressions;

namespace Outcrop.Tests;

/// <summary>setup, login, logout, sync, watch, settings and settings-view against the stand-in.</summary>
public sealed class SyncJobTests
{
    [Fact]
    public void SetupByCodeAndByHand()
    {
        using var strata = new Strata();
        using var one = new Home();
        Assert.Contains("Ready. alice-drive syncs into", one.Setup(strata));
        one.Write("a.txt", "a");
        one.Ok("sync");

        using var two = new Home();
        var line = Regex.Match(strata.Enrol(), "Or by hand: outcrop (.*) --folder").Groups[1].Value;
        var output = two.Ok([.. line.Split(' '), "--folder", two.Folder]);
        Assert.Contains("Configured. The server recognises this device and alice-drive has 1 change(s) of history.", output);

        var (code, help, _) = two.Run("setup");
        Assert.Equal(1, code);
        Assert.Contains("copy the one-line `outcrop setup --code ...`", help);
    }

    [Fact]
    public void LoginInABrowser()
    {
        using var strata = new Strata();
        using var home = new Home();
        var p = home.Start("login", "--endpoint", strata.Url, "--folder", home.Folder);
        string? line;
        while ((line = p.StandardOutput.ReadLine()) is not null && !line.Contains("/oidc/authorize")) { }
        // Another program opens the printed address, as a browser would.
        Assert.Contains("Signed in.", strata.Http.GetStringAsync(line!.Trim()).Result);
        var rest = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(30_000) && p.ExitCode == 0, rest + p.StandardError.ReadToEnd());
        Assert.Contains("Signed in as alice.", rest);
        Assert.Contains("Your drive: alice-drive", rest);
        Assert.Contains("Storage credentials issued", rest);
        Assert.Contains("Sign-in  alice", home.Ok("status"));
    }

    [Fact]
    public void LogoutRevokesAndPurgesWhenAsked()
    {
        using var strata = new Strata();
        using var home = new Home();
        home.Login(strata);
        var file = home.Write("a.txt", "a");
        home.Ok("sync");
        home.Ok("purge-on-signout");

        var output = home.Ok("logout");
        Assert.Contains("the refresh token was revoked at the identity provider", output);
        Assert.Contains("Removed 1 file(s)", output);
        Assert.False(File.Exists(file));
        Assert.Contains("NOT SIGNED IN", home.Ok("status"));
        Assert.Contains("was not signed in", home.Ok("logout"));
        home.Login(strata);
        Assert.Contains("\"PurgeOnSignOut\": true", File.ReadAllText(Path.Combine(home.Data, "config.json")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TwoComputersShareOneDrive(bool presigned)
    {
        using var strata = presigned ? new Strata("--presigned") : new Strata();
        using var one = new Home();
        using var two = new Home();
        Assert.Contains(presigned ? "Each transfer is signed by the server" : "Storage credentials issued", one.Login(strata));
        two.Login(strata);

        one.Write("docs/plan.txt", "v1");
        one.Write("a:b.txt", "colon");
        Assert.Contains("1 file(s) will not sync on Windows", one.Ok("sync"));
        Assert.Contains("2 down · 0 up", two.Ok("sync"));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(two.Folder, "docs", "plan.txt")));

        two.Write("docs/plan.txt", "v2");
        two.Ok("sync");
        Assert.Contains("1 down", one.Ok("sync"));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(one.Folder, "docs", "plan.txt")));

        // Edited on both sides: both are kept.
        one.Write("docs/plan.txt", "one's edit");
        two.Write("docs/plan.txt", "two's edit");
        one.Ok("sync");
        Assert.Contains("1 conflict(s)", two.Ok("sync"));
        var kept = Directory.GetFiles(Path.Combine(two.Folder, "docs")).Select(File.ReadAllText).Order().ToList();
        Assert.Equal(["one's edit", "two's edit"], kept);
        one.Ok("sync");
        Assert.Equal(2, Directory.GetFiles(Path.Combine(one.Folder, "docs")).Length);

        // Deleted here: stays in the drive. Deleted in the drive: goes here, unless edited here.
        File.Delete(Path.Combine(one.Folder, "a:b.txt"));
        one.Ok("sync");
        Assert.True(File.Exists(Path.Combine(two.Folder, "a:b.txt")));
        File.WriteAllText(Path.Combine(two.Folder, "docs", "plan.txt"), "edited before the delete");
        foreach (var key in new[] { "a%3Ab.txt", "docs%2Fplan.txt" })
        {
            var delete = new HttpRequestMessage(HttpMethod.Post, strata.Url + "/api/outcrop/alice-drive/delete?key=" + key);
            delete.Headers.Authorization = new("Bearer", Session(one).GetProperty("AccessToken").GetString());
            Assert.True(strata.Http.Send(delete).IsSuccessStatusCode);
        }
        Assert.Contains("0 down · 1 up · 1 removed", two.Ok("sync"));
        Assert.False(File.Exists(Path.Combine(two.Folder, "a:b.txt")));
        Assert.Equal("edited before the delete", File.ReadAllText(Path.Combine(two.Folder, "docs", "plan.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnUploadPastTheQuotaIsRefused(bool presigned)
    {
        using var strata = presigned ? new Strata("--presigned", "--quota-bytes", "3000") : new Strata("--quota-bytes", "3000");
        using var home = new Home();
        home.Login(strata);
        home.Write("small.txt", "fits");
        var big = home.Write("big.bin", new string('x', 4000));
        var (code, output, _) = home.Run("sync");
        Assert.Contains("0 down · 1 up", output);
        // The store refuses the file; in presigned mode the console refuses its grant first.
        Assert.Equal(presigned ? 0 : 2, code);
        Assert.Contains(presigned ? "YOUR DRIVE IS FULL — 1 file(s) are waiting for room."
            : "big.bin — the drive refused the upload of big.bin (403)", output);
        Assert.Contains("NOT SYNCED", home.Ok("whereis", big));
    }

    [Fact]
    public void WatchIsTheAgent()
    {
        using var strata = new Strata();
        using var home = new Home();
        home.Setup(strata);
        var agent = home.Start("watch", "--interval", "5");
        Home.Until(() => Status(home) is { } s && s.GetProperty("agent").GetBoolean(), "the agent's status");

        home.Write("a.txt", "a");
        home.Send("sync");
        Home.Until(() => Status(home)!.Value.GetProperty("tracked").GetInt32() == 1, "the upload");
        home.Send("pause");
        Home.Until(() => Status(home)!.Value.GetProperty("state").GetString() == "paused", "the pause");
        Assert.True(File.Exists(Path.Combine(home.Data, "paused")));
        home.Send("resume");
        Home.Until(() => !File.Exists(Path.Combine(home.Data, "paused")), "the resume");
        home.Send("quit");
        Assert.True(agent.WaitForExit(20_000));
        Assert.Equal(0, agent.ExitCode);
        Assert.Equal("stopped", Status(home)!.Value.GetProperty("state").GetString());
    }

    [Fact]
    public void WatchStopsWhenTheSignInCannotBeRenewed()
    {
        using var strata = new Strata("--token-seconds", "60");
        using var home = new Home();
        home.Login(strata);
        var refresh = Session(home).GetProperty("RefreshToken").GetString()!;
        strata.Http.PostAsync(strata.Url + "/oidc/revoke", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["token"] = refresh, ["client_id"] = "outcrop" })).Wait();

        var agent = home.Start("watch", "--interval", "5");
        Assert.True(agent.WaitForExit(30_000));
        Assert.Contains("your sign-in has expired", agent.StandardError.ReadToEnd());
        Assert.Contains("\"SignedOutKind\": \"expired\"", File.ReadAllText(Path.Combine(home.Data, "config.json")));
    }

    [Fact]
    public void SettingsButtonsActAndUnlinkStopsTheAgent()
    {
        using var strata = new Strata();
        using var home = new Home();
        home.Login(strata);
        home.Write("docs/plan.txt", "plan");
        home.Ok("sync");
        var share = new HttpRequestMessage(HttpMethod.Post, strata.Url + "/api/outcrop/shares")
            { Content = System.Net.Http.Json.JsonContent.Create(new { key = "docs/plan.txt" }) };
        share.Headers.Authorization = new("Bearer", Session(home).GetProperty("AccessToken").GetString());
        strata.Http.Send(share).EnsureSuccessStatusCode();

        var settings = home.Start("settings", "--no-open");
        var url = settings.StandardOutput.ReadLine()!.Split(": ")[1];
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        string Press(string verb, params (string, string)[] form) =>
            browser.PostAsync(url + verb, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Item1, f.Item2)))).Result
                .Content.ReadAsStringAsync().Result;

        var page = browser.GetStringAsync(url).Result;
        Assert.Contains("plan.txt", page);
        Assert.Contains("this computer", page);
        using var device = new Home();
        device.Setup(strata);
        var deviceUrl = device.Start("settings", "--no-open").StandardOutput.ReadLine()!.Split(": ")[1];
        Assert.DoesNotContain("could not be reached", browser.GetStringAsync(deviceUrl).Result);
        Assert.Contains("Opened your Outcrop folder.", Press("folder"));
        Assert.Contains("Opened Strata in your browser.", Press("console"));
        Assert.Contains("Only your account can open this folder", Press("protect", ("on", "1")));
        Assert.Contains("Signing out will remove local files", Press("purge", ("on", "1")));
        Assert.Contains("Checking for changes now.", Press("sync"));
        var shareId = Regex.Match(page, "revoke\".*?name=\"id\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.Contains("That link will not open again.", Press("revoke", ("id", shareId)));
        Assert.Contains("You are not sharing anything right now.", browser.GetStringAsync(url).Result);

        var agent = home.Start("watch", "--interval", "5");
        Home.Until(() => Status(home) is not null, "the agent");
        var machineId = Regex.Match(page, "unlink\".*?name=\"id\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.Contains("This computer has been unlinked.", Press("unlink", ("id", machineId)));
        Assert.True(agent.WaitForExit(30_000));
        Assert.Contains("unlinked", agent.StandardError.ReadToEnd());
        Assert.Contains("\"SignedOutKind\": \"unlinked\"", File.ReadAllText(Path.Combine(home.Data, "config.json")));
    }

    [Fact]
    public void SettingsViewShowsTheModel()
    {
        using var strata = new Strata("--quota-bytes", "5000000");
        using var home = new Home();
        home.Login(strata);
        home.Write("a.txt", "hello");
        home.Ok("sync");
        var model = JsonDocument.Parse(home.Ok("settings-view")).RootElement;
        Assert.True(model.GetProperty("local").GetProperty("signedIn").GetBoolean());
        Assert.Equal("alice", model.GetProperty("local").GetProperty("signedInAs").GetString());
        var account = model.GetProperty("account");
        Assert.Equal(5, account.GetProperty("usedBytes").GetInt64());
        Assert.Equal(5000000, account.GetProperty("quotaBytes").GetInt64());
        Assert.Single(account.GetProperty("machines").EnumerateArray());
        Assert.Empty(account.GetProperty("shares").EnumerateArray());
    }

    internal static JsonElement? Status(Home home)
    {
        try { return JsonDocument.Parse(File.ReadAllText(Path.Combine(home.Data, "status.json"))).RootElement; }
        catch { return null; }
    }

    private static JsonElement Session(Home home) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(home.Data, "session.secret"))).RootElement;
}
