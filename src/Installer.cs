using System.Diagnostics;
using Microsoft.Win32;

namespace Outcrop;

/// <summary>
/// Puts this build where the rest of Outcrop expects it, and on Windows wires it into the
/// profile: shortcuts, the Explorer entries, and a start at every logon.
/// </summary>
public static class Installer
{
    /// <summary>What <see cref="Run"/> returns when the machine still has to be signed in.</summary>
    private const int SignInNeeded = 2;

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AgentValue = "Outcrop";
    private const string TrayValue = "Outcrop Tray";

    private const UnixFileMode Executable =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>Where the installed file lives; `shell-menu` points Explorer at it too.</summary>
    internal static string InstalledPath => OperatingSystem.IsWindows()
        ? Path.Combine(Config.Home, "Outcrop", "outcrop.exe")
        : Path.Combine(Config.Home, ".local", "bin", "outcrop");

    /// <summary>True when this process is the installed file.</summary>
    internal static bool RunsInstalled => Environment.ProcessPath is { } self && string.Equals(
        Path.GetFullPath(self), Path.GetFullPath(InstalledPath),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The `install` command. Returns <see cref="SignInNeeded"/> when <paramref name="login"/> is
    /// set and no drive is set up yet, so the caller can go straight on to sign-in.
    /// </summary>
    public static int Run(bool login)
    {
        var exe = InstalledPath;
        if (RunsInstalled)
            Console.WriteLine($"{BuildInfo.Product} {BuildInfo.Version} is installed at {exe}.");
        else
        {
            var self = Environment.ProcessPath
                ?? throw new OutcropException("cannot tell which file this program is running from, so there is nothing to copy");
            // Only the single-file build stands on its own; a build that keeps its code in
            // outcrop.dll beside it would be copied without it.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "outcrop.dll")))
                throw new OutcropException("this build is not a single file, so it cannot be installed by copying it. Install the published outcrop file instead");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            // Copied beside the target first and then moved over it, so a running copy of the
            // installed file is never written into.
            var fresh = exe + "." + Guid.NewGuid().ToString("n") + ".new";
            try { File.Copy(self, fresh); }
            catch
            {
                try { File.Delete(fresh); } catch { }
                throw;
            }
            PutInPlace(fresh);
            Console.WriteLine($"Installed {BuildInfo.Product} {BuildInfo.Version} at {exe}.");
        }

        if (OperatingSystem.IsWindows())
        {
            var links = Shortcuts.Create(exe, exe);
            Console.WriteLine(links > 0 ? "Added Outcrop to the Start menu and the desktop."
                                        : "Could not add the Start menu and desktop shortcuts.");
            ShellMenu.Register(exe);
            AutoStartOnly();
        }

        // On Windows AutoStartOnly has started the agent and the tray for a drive that is set up.
        if (Config.Load() is { IsReady: true } cfg)
        {
            if (!OperatingSystem.IsWindows())
                Console.WriteLine("Run `outcrop watch` to keep syncing " + cfg.Folder + ".");
            return 0;
        }

        if (login) return SignInNeeded;
        Console.WriteLine("Run `outcrop login` to sign in.");
        return 0;
    }

    /// <summary>Keeps a window this process owns open until it has been read.</summary>
    public static void Pause()
    {
        if (!ConsoleWindow.IsOwned()) return;
        Console.WriteLine("Press Enter to close this window.");
        Console.ReadLine();
    }

    /// <summary>
    /// Registers the agent and the tray to start at logon, then, for a drive that is set up,
    /// starts whichever of them is not running yet. 0 when the registration was done.
    /// </summary>
    public static int AutoStartOnly()
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("Starting at logon is Windows-only for now. Run `outcrop watch` from your session's startup instead.");
            return 1;
        }
        var exe = Exe();
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(AgentValue, $"\"{exe}\" watch");
            key.SetValue(TrayValue, $"\"{exe}\" tray");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Console.WriteLine("Could not set Outcrop to start at logon: " + e.Message);
            return 1;
        }
        Console.WriteLine("Outcrop and its tray icon will start every time you sign in to Windows.");
        if (Config.Load() is { IsReady: true } cfg)
        {
            if (Status.Load() is { Alive: true, Agent: true })
                Console.WriteLine("Outcrop is already syncing " + cfg.Folder + ".");
            else
            {
                Start(exe, "watch");
                Console.WriteLine("Started syncing " + cfg.Folder + ".");
            }
            if (Notice.TrayIsRunning())
                Console.WriteLine("The tray icon is already running.");
            else
            {
                StartTray();
                Console.WriteLine("Started the tray icon.");
            }
        }
        return 0;
    }

    /// <summary>Whether the agent is registered to start at logon.</summary>
    public static bool AutoStartEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(AgentValue) is not null;
    }

    /// <summary>Stops the agent and the tray from starting at logon.</summary>
    public static void DisableAutoStart()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(AgentValue, throwOnMissingValue: false);
        key?.DeleteValue(TrayValue, throwOnMissingValue: false);
    }

    /// <summary>Starts the tray icon in the background.</summary>
    public static void StartTray()
    {
        if (OperatingSystem.IsWindows()) Start(Exe(), "tray");
    }

    /// <summary>Starts <paramref name="exe"/> with one verb, without a window of its own.</summary>
    internal static void Start(string exe, string verb)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, verb) { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Moves <paramref name="fresh"/>, a file in the install folder, over the installed file.
    /// Windows will not overwrite a running program but will rename it, so there the old file is
    /// moved aside to outcrop.exe.old first.
    /// </summary>
    internal static void PutInPlace(string fresh)
    {
        var exe = InstalledPath;
        string? aside = null;
        try
        {
            if (OperatingSystem.IsWindows() && File.Exists(exe))
            {
                // Earlier ones are removed where they have stopped running; one still running
                // keeps its place, and this one gets a name of its own.
                foreach (var stale in Directory.GetFiles(Path.GetDirectoryName(exe)!, "outcrop.exe*.old"))
                    try { File.Delete(stale); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                aside = exe + ".old";
                if (File.Exists(aside)) aside = exe + "." + Guid.NewGuid().ToString("n") + ".old";
                File.Move(exe, aside);
            }
            File.Move(fresh, exe, overwrite: true);
        }
        catch
        {
            // Whatever happened, the folder is left with an installed file and no half-done one.
            try { File.Delete(fresh); } catch { }
            if (aside is not null && !File.Exists(exe)) try { File.Move(aside, exe); } catch { }
            throw;
        }
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, Executable);
    }

    /// <summary>The installed file when there is one, else the file this process runs from.</summary>
    private static string Exe() =>
        File.Exists(InstalledPath) ? InstalledPath : Environment.ProcessPath ?? InstalledPath;
}
