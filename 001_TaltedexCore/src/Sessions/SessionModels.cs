using System.Collections.Immutable;

namespace Taltedex.Core.Sessions;

/// <summary>
/// One chat as the list sees it. Two summaries are the same chat only when both Profile and Id
/// match, which is what SessionListPipeline.Key combines.
/// </summary>
public sealed record SessionSummary
{
    // The IMMUTABLE identity elements. `Profile` is part of them because session ids are
    // only unique *per profile* — do not compare the two above without it. `Cwd` belongs
    // here too: a session's cwd never changes once it exists.
    public required string Id { get; init; }
    public required string Profile { get; init; }
    public required string Cwd { get; init; }
    public required SessionStatus Status { get; init; }
    public bool Locked { get; init; }
    public bool Hidden { get; init; }
    public bool Archived { get; init; }
    public bool Pinned { get; init; }
    public bool ProjectPinned { get; init; }
    public string Title { get; init; } = "Untitled";
    public string? Model { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? LastActive { get; init; }
    public string? Preview { get; init; }
    public bool Unread { get; init; }
    public string? LatestReply { get; init; }
    public string? Branch { get; init; }
    public int ParentCount { get; init; }
    public bool IsRunning { get; init; }
    public string? DisplayProfile { get; init; }
    public long Tokens { get; init; }
    public double Cost { get; init; }
}

/// <summary>
/// A section of the list. Total and Unread are counted before any rows are hidden. Sessions can
/// hold fewer rows than Total: More is how many were cut, and a collapsed section keeps no rows or
/// only its working chats.
/// </summary>
public sealed record SessionGroup
{
    public required string Id { get; init; }
    public string Title { get; init; } = "";
    public List<SessionSummary> Sessions { get; init; } = [];
    public int Total { get; init; }
    public int Unread { get; init; }
    public bool Collapsed { get; init; }
    public int More { get; init; }
    public bool Expanded { get; init; }
    /// <summary>
    /// Newest, LatestTitle, Profiles and Working are filled only for project groups and the project
    /// page header.
    /// </summary>
    public DateTimeOffset? Newest { get; init; }
    public string? LatestTitle { get; init; }
    public bool Working { get; init; }
    public string? PageKey { get; init; }
    /// <summary>
    /// Needs, Ready and Busy are set only on the project page header.
    /// </summary>
    public int Needs { get; init; }
    public int Ready { get; init; }
    public int Busy { get; init; }
    public List<string> Profiles { get; init; } = [];
    public string? Branch { get; init; }
}

public sealed record SessionDetail(SessionTurn[] Transcript);
public sealed record SessionSettingResult(bool Ok, string? Error = null);
public sealed record SessionBranchResult(bool Ok, string? Id = null, string? Error = null);
public sealed record SessionDeleteResult(bool Deleted, bool Live);
public sealed record SessionProjectResult(bool Ok, string? Error = null, string? Conflict = null);
public sealed record SessionExportResult(bool Ok, string? Path = null, string? Error = null);
public sealed record SessionListResult(
    ImmutableList<SessionSummary> Sessions,
    int Total,
    bool FetchFailed,
    string? Cursor);
public sealed record SessionLoadResult(SessionSummary? Summary, SessionDetail? Detail, bool FetchFailed);
