namespace Outcrop.Tests;

/// <summary>The jobs that need no network: version, help, status, add, whereis, show, open, purge,
/// purge-on-signout and notify. A device set up against the stand-in gives them a drive.</summary>
public sealed class BuildJobTests : IDisposable
{
    private readonly Strata strata = new();
    public void Dispose() => strata.Dispose();

    [Fact]
    public void VersionAndHelp()
    {
        using var home = new Home();
        Assert.Equal("1.0.0", home.Ok("version").Trim());
        Assert.Contains("outcrop login", home.Ok());
        Assert.Contains("outcrop tray-view", home.Ok("help"));
        var (code, output, _) = home.Run("frobnicate");
        Assert.Equal(1, code);
        Assert.Contains("outcrop sync", output);
    }

    [Fact]
    public void StatusSaysWhatIsConfigured()
    {
        using var home = new Home();
        var (code, _, error) = home.Run("status");
        Assert.Equal(1, code);
        Assert.Contains("not configured yet", error);

        home.Setup(strata);
        home.Write("a.txt", "a");
        home.Ok("sync");
        var status = home.Ok("status");
        Assert.Contains("Bucket   alice-drive", status);
        Assert.Contains("Cursor   0  (1 file(s) tracked)", status);
        Assert.Contains("Sign-in  a device key", status);
    }

    [Fact]
    public void AddCopiesIntoTheDrive()
    {
        using var home = new Home();
        home.Setup(strata);
        var outside = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(outside, "note.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(outside, "photos", "2026"));
        File.WriteAllText(Path.Combine(outside, "photos", "2026", "a.jpg"), "jpg");

        Assert.Contains("Added 1 file(s)", home.Ok("add", Path.Combine(outside, "note.txt")));
        home.Ok("add", Path.Combine(outside, "note.txt"));
        Assert.True(File.Exists(Path.Combine(home.Folder, "note (2).txt")));
        Assert.Contains("Added 1 file(s)", home.Ok("add", Path.Combine(outside, "photos")));
        Assert.Equal("jpg", File.ReadAllText(Path.Combine(home.Folder, "photos", "2026", "a.jpg")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(home.Data, "commands"), "*.cmd"));

        Assert.Contains("already in your drive", home.Ok("add", Path.Combine(home.Folder, "note.txt")));
        Assert.Contains("already in your drive", home.Ok("add", home.Folder));
        var (code, output, _) = home.Run("add", Path.Combine(outside, "missing.txt"));
        Assert.Equal(1, code);
        Assert.Contains("No file or folder was given", output);
        (code, output, _) = home.Run("add", home.Dir);
        Assert.Equal(1, code);
        Assert.Contains("holds your drive folder", output);
        Assert.False(Directory.Exists(Path.Combine(home.Folder, "Drive")));
    }

    [Fact]
    public void WhereisTellsWhereAFileIs()
    {
        using var home = new Home();
        home.Setup(strata);
        var synced = home.Write("synced.txt", "one");
        home.Ok("sync");
        Assert.Contains("Synced.", home.Ok("whereis", synced));
        File.AppendAllText(synced, " and two");
        Assert.Contains("Edited since it was last synced", home.Ok("whereis", synced));
        Assert.Contains("Not uploaded yet", home.Ok("whereis", home.Write("new.txt", "new")));
        var (code, output, _) = home.Run("whereis", "/etc/hostname");
        Assert.Equal(1, code);
        Assert.Contains("is not in your Outcrop folder", output);
    }

    [Fact]
    public void ShowPointsAtTheConsolePage()
    {
        using var home = new Home();
        home.Setup(strata);
        var output = home.Ok("show", home.Write("docs/a b.txt", "x"));
        // With no browser on this machine the address is printed instead.
        Assert.Contains(strata.Url + "/b/alice-drive/object?key=docs%2Fa%20b.txt", output);
    }

    [Fact]
    public void OpenSignsInFirstWhenNothingIsSetUp()
    {
        using var home = new Home();
        var (code, _, error) = home.Run("open");
        Assert.Equal(1, code);
        Assert.Contains("which console?", error);
    }

    [Fact]
    public void PurgeKeepsWhatIsNotSafelyInTheDrive()
    {
        using var home = new Home();
        home.Setup(strata);
        var safe = home.Write("safe/a.txt", "a");
        var edited = home.Write("edited.txt", "b");
        home.Ok("sync");
        File.AppendAllText(edited, "more");
        home.Write("new.txt", "c");

        var output = home.Ok("purge");
        Assert.Contains("Removed 1 file(s). 2 were KEPT", output);
        Assert.Contains("kept  new.txt", output);
        Assert.False(File.Exists(safe));
        Assert.False(Directory.Exists(Path.GetDirectoryName(safe)));
        Assert.True(File.Exists(edited));
    }

    [Fact]
    public void PurgeOnSignoutIsRemembered()
    {
        using var home = new Home();
        home.Setup(strata);
        var config = Path.Combine(home.Data, "config.json");
        Assert.Contains("will remove local files", home.Ok("purge-on-signout"));
        Assert.Contains("\"PurgeOnSignOut\": true", File.ReadAllText(config));
        Assert.Contains("leave your local files alone", home.Ok("purge-on-signout", "--off"));
        Assert.Contains("\"PurgeOnSignOut\": false", File.ReadAllText(config));
    }

    [Fact]
    public void NotifyPostsANoticeForTheTray()
    {
        using var home = new Home();
        Assert.Contains("No tray is running", home.Ok("notify", "--title", "Hi", "--text", "There", "--kind", "warning"));
        var view = home.Ok("tray-view");
        Assert.Contains("\"title\": \"Hi\"", view);
        Assert.Contains("\"kind\": \"warning\"", view);
    }
}
