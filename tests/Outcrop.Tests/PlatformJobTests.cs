namespace Outcrop.Tests;

/// <summary>install, autostart, update, protect and shell-menu, as they run off Windows.</summary>
public sealed class PlatformJobTests
{
    private static string Installed(Home home) => Path.Combine(home.Dir, ".local", "bin", "outcrop");

    [Fact]
    public void InstallPutsTheProgramInPlace()
    {
        using var strata = new Strata();
        using var home = new Home();
        var (code, output, error) = home.Run("install");
        // Nothing is set up, so the installer goes on to sign in, which needs a console.
        Assert.Equal(1, code);
        Assert.Contains("which console?", error);
        Assert.True(File.Exists(Installed(home)));
        Assert.Contains("Run `outcrop login`", home.Ok("install", "--no-login"));

        home.Setup(strata);
        home.Exe = Installed(home);
        home.Ok("install");
        Assert.Equal("1.0.0", home.Ok("version").Trim());
    }

    [Fact]
    public void AutostartAndShellMenuAreWindowsOnly()
    {
        using var home = new Home();
        var (code, output, _) = home.Run("autostart");
        Assert.Equal(1, code);
        Assert.Contains("Windows-only", output);
        (code, output, _) = home.Run("shell-menu");
        Assert.Equal(1, code);
        Assert.Contains("Windows-only", output);
        Assert.Contains("Explorer entries removed.", home.Ok("shell-menu", "--remove"));
    }

    [Fact]
    public void UpdateInstallsTheNewerBuild()
    {
        using var strata = new Strata("--update-file", Builds.Next, "--update-version", "9.9.9");
        using var home = new Home();
        home.Ok("install", "--no-login");
        home.Setup(strata);
        Assert.Contains("This build does not update itself.", home.Run("update").Out);

        home.Exe = Installed(home);
        var agent = home.Start("watch", "--interval", "5");
        Home.Until(() => SyncJobTests.Status(home) is { } s && s.GetProperty("state").GetString() == "idle", "the agent");
        Assert.Contains("The running agent will install it now.", home.Ok("update"));
        Assert.True(agent.WaitForExit(60_000));
        Home.Until(() => Directory.Exists(Path.Combine(home.Data, "notices")) &&
                         Directory.GetFiles(Path.Combine(home.Data, "notices"), "*.json")
                             .Any(f => File.ReadAllText(f).Contains("Updated to 9.9.9 (was 1.0.0)")), "the new agent's notice");
        Assert.Equal("9.9.9", home.Ok("version").Trim());
        home.Send("quit");
        Home.Until(() => SyncJobTests.Status(home)!.Value.GetProperty("state").GetString() == "stopped", "the new agent to stop");

        using var other = new Home();
        other.Ok("install", "--no-login");
        other.Setup(strata);
        other.Exe = Installed(other);
        Assert.Contains("Installed 9.9.9 at " + Installed(other), other.Ok("update"));
        Assert.Equal("9.9.9", other.Ok("version").Trim());
    }

    [Fact]
    public void ProtectChangesTheFolderAndSaysSo()
    {
        using var strata = new Strata();
        using var home = new Home();
        home.Setup(strata);
        Assert.Contains("Protection: private", home.Ok("protect"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(home.Folder));
        Assert.Contains("Only your account can open this folder", home.Ok("settings-view"));
        Assert.Contains(System.Text.Json.JsonDocument.Parse(home.Ok("tray-view")).RootElement.GetProperty("menu").EnumerateArray(),
            m => m.GetProperty("verb").GetString() == "protect" && m.GetProperty("checked").GetBoolean());

        Assert.Contains("Protection: open", home.Ok("protect", "--off"));
        Assert.Contains("Other people signed in on this computer can read these files", home.Ok("settings-view"));
    }
}
