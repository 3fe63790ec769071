using System.Reflection;

namespace Outcrop;

/// <summary>
/// Which build this is. The version comes from the project file, without the +commit suffix the
/// SDK appends to the informational version.
/// </summary>
public static class BuildInfo
{
    public const string Product = "Outcrop";

    public static string Version { get; } =
        (typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(BuildInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];
}

/// <summary>A failure whose message is meant for people.</summary>
public class OutcropException(string message) : Exception(message);

/// <summary>The console says this computer was unlinked from the account.</summary>
public sealed class UnlinkedException() : OutcropException(
    "this computer was unlinked from your account. Your files stay where they are; sign in again to reconnect it.");
