namespace Outcrop;

/// <summary>Where the sign-in is kept, and finding programs on PATH.</summary>
public static class Secrets
{
    public static ISecretStore Open() => new FileSecrets(Config.Dir);

    /// <summary>The full path of an executable on PATH, or null.</summary>
    public static string? Which(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>One file a secret in the data directory, readable by the owner only outside Windows.</summary>
    private sealed class FileSecrets(string dir) : ISecretStore
    {
        public string Describe => OperatingSystem.IsWindows()
            ? dir + ", in your profile"
            : dir + ", readable only by your account";

        private string PathOf(string key) => Path.Combine(dir, key + ".secret");

        public string? Get(string key) => File.Exists(PathOf(key)) ? File.ReadAllText(PathOf(key)) : null;

        public void Set(string key, string value)
        {
            Directory.CreateDirectory(dir);
            var tmp = PathOf(key) + ".tmp";
            File.WriteAllText(tmp, "");
            // Narrowed before the secret is written, so it is never readable by others.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(tmp, value);
            File.Move(tmp, PathOf(key), overwrite: true);
        }

        public void Delete(string key) => File.Delete(PathOf(key));
    }
}
