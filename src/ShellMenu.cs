using Microsoft.Win32;

namespace Outcrop;

/// <summary>
/// Outcrop's entries in the Explorer right-click menu, written for this user only under
/// HKCU\Software\Classes, so no administrator is needed.
/// </summary>
public static class ShellMenu
{
    /// <summary>Key under HKCU, label, and the verb the entry runs; "%1" is the clicked item.</summary>
    private static readonly (string Key, string Label, string Verb)[] Entries =
    [
        (@"Software\Classes\*\shell\Outcrop.Add", "Add to my drive", "add"),
        (@"Software\Classes\*\shell\Outcrop.Whereis", "Where is this in my drive?", "whereis"),
        (@"Software\Classes\*\shell\Outcrop.Show", "Show in Strata", "show"),
        (@"Software\Classes\Directory\shell\Outcrop.Add", "Add to my drive", "add"),
    ];

    /// <summary>Adds the entries, each running <paramref name="exe"/>. True when they were added.</summary>
    public static bool Register(string exe)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("The right-click entries are Windows-only for now.");
            return false;
        }
        try
        {
            foreach (var (path, label, verb) in Entries)
            {
                using var key = Registry.CurrentUser.CreateSubKey(path);
                key.SetValue("", label);
                key.SetValue("Icon", exe);
                using var command = key.CreateSubKey("command");
                command.SetValue("", $"\"{exe}\" {verb} \"%1\"");
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Console.WriteLine("Could not add Outcrop to the Explorer right-click menu: " + e.Message);
            return false;
        }
        Console.WriteLine("Added Outcrop to the Explorer right-click menu.");
        return true;
    }

    /// <summary>Removes the entries; ones already gone are no trouble.</summary>
    public static void Unregister()
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var (path, _, _) in Entries)
            Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
    }
}
