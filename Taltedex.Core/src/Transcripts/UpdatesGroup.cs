namespace Taltedex.Core.Transcripts;

/// <summary>
/// A module's update group: a run of updates, shown as marked rows — mark,
/// title, elapsed-time column — collapsed to one summary line by default.
/// Opens expands the fold.
/// </summary>
public sealed record UpdatesGroup(
    IReadOnlyList<UpdateMark> Marks,
    string Tail,
    int Count,
    bool Opens,
    IReadOnlyList<string> Titles,
    bool HelperDetails = false);
