using System.Runtime.InteropServices;

namespace Outcrop;

/// <summary>
/// The console window Windows gives a program started from Explorer or a shortcut. A program run
/// from a terminal shares that terminal's window and never owns it.
/// </summary>
public static class ConsoleWindow
{
    /// <summary>True only on Windows, when this process is the only one attached to its console.</summary>
    public static bool IsOwned()
    {
        if (!OperatingSystem.IsWindows() || GetConsoleWindow() == IntPtr.Zero) return false;
        var ids = new uint[2];
        return GetConsoleProcessList(ids, (uint)ids.Length) == 1;
    }

    public static void HideIfOwned()
    {
        if (IsOwned()) ShowWindow(GetConsoleWindow(), 0);
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll")]
    private static extern uint GetConsoleProcessList(uint[] ids, uint count);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int show);
}
