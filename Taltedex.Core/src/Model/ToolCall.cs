namespace Taltedex.Core.Model;

/// <summary>
/// A tool invocation as rendered in the conversation, with its raw
/// input/output. The headline is derived as <c>Name · {first line of args}</c>.
/// </summary>
public sealed record ToolCall(
    string Id,
    string Name,
    string ArgsText,
    string Summary,
    ToolState State,
    double? DurationSeconds = null,
    string? ArgsJson = null,
    string? ResultText = null)
{
    /// <summary>
    /// First-line preview (≤80 char) used by the collapsed header.
    /// Falls back to <see cref="Name"/> when args are empty.
    /// </summary>
    public string Title =>
        string.IsNullOrEmpty(ArgsText) ? Name
        : Name + " · " + FirstLine(ArgsText, 80);

    /// <summary>Truncates a multi-line string to its first line, capped at <paramref name="max"/> characters.</summary>
    internal static string FirstLine(string s, int max)
    {
        // Only '\n' splits lines; Trim drops a trailing '\r' and edge spaces. Whitespace-only args
        // leave an empty preview after the separator.
        var nl = s.Split('\n', 2)[0].Trim();
        // Keeps the result at most max characters: a 100-char line with max 80 gives 79 characters
        // plus "…". max must be at least 1.
        return nl.Length <= max ? nl : nl[..(max - 1)] + "…";
    }
}
