namespace Taltedex.Core.Coding;

/// <summary>
/// What one changed file's body is, for the review screen.
/// </summary>
public enum PullRequestFileBodyKind
{
    /// <summary>A normal diff to render.</summary>
    Text,

    /// <summary>A binary file — no body; the stats column shows "Binary".</summary>
    Binary,

    /// <summary>The diff was too long to send, so no body came with it.</summary>
    PatchCut,

    /// <summary>No diff came with the file.</summary>
    NoPatch,
}

/// <summary>
/// One changed file in the review screen's file navigator.
/// </summary>
public sealed record PullRequestFileRow(
    string Path,
    string FileName,
    string Directory,
    int Additions,
    int Deletions,
    PullRequestFileBodyKind BodyKind,
    string Patch,
    bool PatchCut,
    int CommentCount)
{
    /// <summary>"+12 −4", or "Binary" for a binary file.</summary>
    public string StatsLabel => Binary ? "Binary" : $"+{Additions} −{Deletions}";

    /// <summary>
    /// Derived from BodyKind rather than stored, so the two never disagree. StatsLabel keys off
    /// this, so a binary row shows "Binary" whatever Additions and Deletions hold, and CanOpenDiff
    /// stays false for it even when Patch is non-empty.
    /// </summary>
    public bool Binary => BodyKind == PullRequestFileBodyKind.Binary;

    /// <summary>True when the diff for this file can be opened.</summary>
    public bool CanOpenDiff => BodyKind == PullRequestFileBodyKind.Text && !string.IsNullOrEmpty(Patch);
}

/// <summary>
/// One sibling sub-task PR's read-only summary, shown below the file navigator on the review screen.
/// </summary>
public sealed record PullRequestSiblingRow(
    int Index,
    string Label,
    string Title,
    SessionPRState State,
    PRVerdict Verdict);
