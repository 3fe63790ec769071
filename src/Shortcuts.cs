using System;
using System.Diagnostics;
using System.IO;

namespace Outcrop;

/// <summary>
/// The Start Menu + desktop shortcuts — the door an end user walks through. Written by driving
/// PowerShell/WScript.Shell, which keeps the whole operation a short, auditable one-liner.
/// </summary>
public static class Shortcuts
{
    /// <summary>Create the shortcuts. Returns how many were written.</summary>
    public static int Create(string exe, string iconPath)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        int n = 0;
        var startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs");
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // Each folder is tried on its own, so a missing or unwritable folder only lowers the
        // count. The result is 0, 1 or 2.
        foreach (var dir in new[] { startMenu, desktop })
        {
            if (string.IsNullOrEmpty(dir)) continue;
            try { Directory.CreateDirectory(dir); } catch { continue; }
            if (Write(Path.Combine(dir, "Outcrop.lnk"), exe, iconPath)) n++;
        }
        return n;
    }

    /// <summary>Remove the shortcuts (the uninstall path).</summary>
    public static void Remove()
    {
        if (!OperatingSystem.IsWindows()) return;
        var startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs");
        foreach (var dir in new[] { startMenu, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
        {
            // The deletes are best effort. File.Delete does not throw when the file is absent, and
            // any other failure is swallowed, so Remove can run repeatedly.
            try { File.Delete(Path.Combine(dir, "Outcrop.lnk")); } catch { }
        }
    }

    /// <summary>
    /// Returns true only when PowerShell exits with code 0 and the .lnk file exists afterwards. Any
    /// exception, including powershell.exe failing to start, yields false.
    /// </summary>
    private static bool Write(string lnk, string exe, string iconPath)
    {
        // Single-quoted literals throughout — there is no shell metacharacter hazard and no
        // interpolation, only a doubling rule for an embedded apostrophe.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        // Q wraps each path so that a path containing an apostrophe, such as O'Brien, reaches
        // PowerShell as 'O''Brien'. When exe has no directory part, the working directory falls
        // back to ".".
        var script =
            $"$s = (New-Object -ComObject WScript.Shell).CreateShortcut({Q(lnk)}); " +
            $"$s.TargetPath = {Q(exe)}; " +
            // The shortcut launches the "open" subcommand.
            $"$s.Arguments = 'open'; $s.WorkingDirectory = {Q(Path.GetDirectoryName(exe) ?? ".")}; " +
            $"$s.IconLocation = {Q(iconPath)}; $s.Description = 'Outcrop — your Strata drive'; $s.Save()";
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
            };
            // ArgumentList passes the script as one argument and quotes it for the process, so
            // spaces in it cannot split it.
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                psi.ArgumentList.Add(a);
            using var proc = Process.Start(psi)!;
            // Both redirected streams are drained before WaitForExit. Otherwise a full pipe buffer
            // could block the child process while this thread waits on it.
            proc.StandardOutput.ReadToEnd();
            proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            return proc.ExitCode == 0 && File.Exists(lnk);
        }
        catch { return false; }
    }
}
