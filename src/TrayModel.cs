using System.Text.Json.Serialization;

namespace Outcrop;

public sealed record TrayLine(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("say")]  string Say);

public sealed record TrayMenuItem(
    [property: JsonPropertyName("label")]   string  Label,
    [property: JsonPropertyName("verb")]    string  Verb,
    [property: JsonPropertyName("enabled")] bool    Enabled,
    [property: JsonPropertyName("checked")] bool?   Checked = null)
{
    public static TrayMenuItem Separator => new("-", "-", false);

    [JsonIgnore]
    public bool IsSeparator => Verb == "-";
}

/// <summary>A balloon a client may raise.</summary>
public sealed record TrayBalloon(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("text")]  string Text,
    [property: JsonPropertyName("kind")]  string Kind)
{
    public const string Info    = "info";
    public const string Warning = "warning";
    public const string Error   = "error";

    /// <summary>Whether this frame may announce anything, and what. A notice from
    /// the edge always speaks. Otherwise only a newly entered full, signed-out or
    /// stopped state raises a warning; any other frame stays silent.</summary>
    public static TrayBalloon? Decide(TrayView view, Notice? note, string? announced)
    {
        // A notice takes precedence, so a state change arriving in the same frame raises no
        // warning of its own.
        if (note is not null)
            return new TrayBalloon(note.Title, note.Text, KindOf(note.Kind));

        // A warning fires only when the icon differs from the last announced one, so staying full,
        // signed-out or stopped repeats nothing. A null announced value warns on the first broken
        // icon.
        bool newlyBroken = view.Icon != announced
            && view.Icon is "full" or "signed-out" or "stopped";

        return newlyBroken ? new TrayBalloon(view.Headline, view.Detail, Warning) : null;
    }

    /// <summary>
    /// Any kind other than Warning or Error falls back to Info.
    /// </summary>
    public static string KindOf(NoticeKind k) => k switch
    {
        NoticeKind.Warning => Warning,
        NoticeKind.Error   => Error,
        _                  => Info,
    };
}
