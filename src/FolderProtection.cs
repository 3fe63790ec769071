using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Outcrop;

/// <summary>
/// Whether other people signed in on this computer can read the drive folder, and closing it to
/// them or opening it again. On Windows that is the folder's access list, plus EFS encryption
/// where Windows offers it; elsewhere it is the permission bits.
/// </summary>
public static class FolderProtection
{
    private const UnixFileMode Others =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private const UnixFileMode OpenFolder = OwnerOnly |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>How the folder is protected now. Unknown when it is missing or cannot be read.</summary>
    public static ProtectionLevel Current(string folder)
    {
        if (!Directory.Exists(folder)) return ProtectionLevel.Unknown;
        try
        {
            if (OperatingSystem.IsWindows()) return WindowsLevel(folder);
            return (File.GetUnixFileMode(folder) & Others) == 0 ? ProtectionLevel.Private : ProtectionLevel.Open;
        }
        catch { return ProtectionLevel.Unknown; }
    }

    /// <summary>Closes the folder to everyone but this account, creating it if needed. Returns the
    /// level reached and a sentence saying what that means.</summary>
    public static (ProtectionLevel, string) Protect(string folder)
    {
        // What kept the folder from being fully protected, in a sentence; null when nothing did.
        string? problem;
        try
        {
            problem = OperatingSystem.IsWindows() ? ProtectWindows(folder) : ProtectUnix(folder);
        }
        catch (Exception e) { problem = e.Message; }

        var now = Current(folder);
        return (now, now switch
        {
            ProtectionLevel.Encrypted =>
                "Only your Windows account can open this folder, and new files in it are encrypted " +
                "with a key tied to that account.",
            ProtectionLevel.Private when OperatingSystem.IsWindows() =>
                "Only your Windows account can open this folder." +
                (problem is null ? "" : " Windows would not also encrypt it: " + problem),
            ProtectionLevel.Private =>
                "Only your account can open this folder. An administrator still can." +
                (problem is null ? "" : " " + problem),
            ProtectionLevel.Open =>
                "Could not make this folder private: " + (problem ?? "its permissions did not change.") +
                " Other people signed in on this computer can read these files.",
            _ => "Could not make this folder private: " + (problem ?? "it cannot be read."),
        });
    }

    /// <summary>Opens the folder again the ordinary way. Returns the level reached and a sentence
    /// saying what that means.</summary>
    public static (ProtectionLevel, string) Relax(string folder)
    {
        if (!Directory.Exists(folder)) return (ProtectionLevel.Unknown, "There is no folder at " + folder + " yet.");
        string? problem;
        try
        {
            problem = OperatingSystem.IsWindows() ? RelaxWindows(folder) : RelaxUnix(folder);
        }
        catch (Exception e) { problem = e.Message; }

        var now = Current(folder);
        var could = problem is null ? "" : "Could not undo all of the protection: " + problem + " ";
        return (now, could + now switch
        {
            ProtectionLevel.Open =>
                "Other people signed in on this computer can read these files.",
            // Undone, but the folder it sits in is private, and it now takes after that one.
            ProtectionLevel.Private when OperatingSystem.IsWindows() && problem is null =>
                "This folder now takes its permissions from the folder it is in, which only your Windows account can open.",
            ProtectionLevel.Private =>
                "Only your account can still open this folder.",
            ProtectionLevel.Encrypted =>
                "The folder is still encrypted with a key tied to your Windows account.",
            _ => "Cannot tell how this folder is protected now.",
        });
    }

    // -- Windows ------------------------------------------------------

    /// <summary>EFS first; then private when no rule lets in anyone but this account, SYSTEM and
    /// Administrators, counting rules inherited from the folders above.</summary>
    [SupportedOSPlatform("windows")]
    private static ProtectionLevel WindowsLevel(string folder)
    {
        var dir = new DirectoryInfo(folder);
        if (dir.Attributes.HasFlag(FileAttributes.Encrypted)) return ProtectionLevel.Encrypted;
        using var identity = WindowsIdentity.GetCurrent();
        var me = identity.User;
        var rules = dir.GetAccessControl(AccessControlSections.Access).GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            var who = (SecurityIdentifier)rule.IdentityReference;
            // Creator Owner only ever names whoever made a file inside, which takes one of the others.
            if (who != me && !who.IsWellKnown(WellKnownSidType.LocalSystemSid)
                && !who.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                && !who.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
                return ProtectionLevel.Open;
        }
        return ProtectionLevel.Private;
    }

    /// <summary>Full control for this account, SYSTEM and Administrators, and nothing inherited;
    /// then EFS, best effort. Returns why encryption did not happen, or null.</summary>
    [SupportedOSPlatform("windows")]
    private static string? ProtectWindows(string folder)
    {
        var dir = Directory.CreateDirectory(folder);
        using var identity = WindowsIdentity.GetCurrent();
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var who in new[]
                 {
                     identity.User!,
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                 })
            acl.AddAccessRule(new FileSystemAccessRule(who, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // Only the access list is written; Windows passes it down to what is inside.
        dir.SetAccessControl(acl);

        if (dir.Attributes.HasFlag(FileAttributes.Encrypted)) return null;
        try
        {
            // On a folder this marks it, so what is written into it from now on is encrypted.
            File.Encrypt(folder);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Inheritance back, the explicit rules gone, and EFS off, best effort. Returns why
    /// decrypting did not happen, or null.</summary>
    [SupportedOSPlatform("windows")]
    private static string? RelaxWindows(string folder)
    {
        var dir = new DirectoryInfo(folder);
        var acl = dir.GetAccessControl(AccessControlSections.Access);
        acl.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            acl.RemoveAccessRuleSpecific(rule);
        dir.SetAccessControl(acl);

        if (!dir.Attributes.HasFlag(FileAttributes.Encrypted)) return null;
        try
        {
            File.Decrypt(folder);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    // -- elsewhere ----------------------------------------------------

    /// <summary>700 on the folder and every folder below; files lose their group and other bits.</summary>
    [UnsupportedOSPlatform("windows")]
    private static string? ProtectUnix(string folder)
    {
        Directory.CreateDirectory(folder);
        File.SetUnixFileMode(folder, OwnerOnly);
        return Walk(folder, OwnerOnly, mode => mode & ~Others);
    }

    /// <summary>755 on the folder and every folder below; files readable by all (644), and
    /// runnable by all where their owner can run them (755).</summary>
    [UnsupportedOSPlatform("windows")]
    private static string? RelaxUnix(string folder)
    {
        File.SetUnixFileMode(folder, OpenFolder);
        return Walk(folder, OpenFolder, mode => mode | UnixFileMode.GroupRead | UnixFileMode.OtherRead |
            (mode.HasFlag(UnixFileMode.UserExecute) ? UnixFileMode.GroupExecute | UnixFileMode.OtherExecute : 0));
    }

    /// <summary>Sets the modes of everything below the folder, not following links. Returns a
    /// sentence about what could not be changed, or null.</summary>
    [UnsupportedOSPlatform("windows")]
    private static string? Walk(string folder, UnixFileMode folders, Func<UnixFileMode, UnixFileMode> files)
    {
        int missed = 0;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
        {
            try { item.UnixFileMode = item is DirectoryInfo ? folders : files(item.UnixFileMode); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { missed++; }
        }
        return missed == 0 ? null : $"{missed} item(s) inside could not be changed and keep their own permissions.";
    }
}
