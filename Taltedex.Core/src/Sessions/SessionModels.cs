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
    public string? Cwd { get; set; }
    /// <summary>
    /// A row built without a state reads as Idle with nothing pending.
    /// </summary>
    public SessionStatus Status { get; set; } = SessionStatus.Idle;
    public bool Locked { get; init; }
    public bool Hidden { get; init; }
    public bool Archived { get; set; }
    public bool Pinned { get; set; }
    /// Pinned within its project group.
    public bool ProjectPinned { get; init; }
    public required string Title { get; init; }
    public string? Model { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastActive { get; set; }
    public string Preview { get; set; } = "";
    public bool Unread { get; set; }
    public string? LatestReply { get; init; }
    public string? Branch { get; set; }
    public int ParentCount { get; init; }
    public bool IsRunning { get; set; }
    public string? DisplayProfile { get; init; }
    /// <summary>
    /// Usage totals start at zero for rows that report none.
    /// </summary>
    public long Tokens { get; set; }
    public double Cost { get; set; }
    public string? Source { get; set; }
    /// The session lives outside the usual session store.
    public bool Outside { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Metadata { get; set; } = "";
    public string? Step { get; set; }
    /// <summary>
    /// Nullable, so an unknown count stays apart from zero.
    /// </summary>
    public long? MessageCount { get; set; }
    public string? Owner { get; set; }
    public SessionPending? Pending { get; set; }
    /// The pull request status carried with the row, when the caller already has one.
    public Taltedex.Core.Coding.SessionPRStatus? PullRequest { get; init; }

    /// The project subgroup this session lands in, as computed by the
    /// session list pipeline.
    public string? Key => SessionListPipeline.Key(this);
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
/// One turn of a loaded session's transcript: who spoke ("user", "assistant" ...) and what.
public sealed record SessionTurn(string Role, string Text);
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
