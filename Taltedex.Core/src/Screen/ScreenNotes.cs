namespace Taltedex.Core.Screen;

public sealed record ScreenNoteLine(string Text, string Id, bool Warning = false);

/// <summary>The device screen's notes strip, beside the picture.</summary>
public sealed record ScreenNotesModel
{
    public string? Error { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<ScreenNoteLine> Lines { get; init; } = Array.Empty<ScreenNoteLine>();

    public bool EnableControl { get; init; }
}
