namespace Taltedex.Core.Sessions;

/// One row in the sidebar's session list, i.e. one Taltedex session.
public sealed record SessionSummary
{
    /// <summary>
    /// Record equality compares every stored property; Key is computed on each read and takes no
    /// part in it.
    /// </summary>
    public required string          Id        { get; init; }
    public required string          Profile   { get; init; }
    public required string          Title     { get; init; }
    public string                   Preview   { get; init; }
    public DateTimeOffset?          LastActive { get; init; }
    public DateTimeOffset?          StartedAt  { get; init; }
    public string?                  Source     { get; init; }
    public bool                     Unread     { get; init; }
    public bool                     IsRunning  { get; init; }
    public bool                     Pinned     { get; init; }
    /// Pinned within its project group.
    public bool                     ProjectPinned { get; init; }
    public bool                     Archived   { get; init; }
    /// The session lives outside the usual session store.
    public bool                     Outside   { get; init; }
    /// <summary>
    /// Usage totals start at zero for rows that report none.
    /// </summary>
    public long                     Tokens     { get; init; }
    public double                   Cost       { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string                   Metadata   { get; init; } = "";
    public string?                  Branch     { get; init; }
    /// <summary>
    /// A row built without a state reads as Idle with nothing pending.
    /// </summary>
    public SessionStatus            Status     { get; init; } = SessionStatus.Idle;
    public string?                  Cwd        { get; init; }
    public string?                  Step       { get; init; }
    public string?                  Model      { get; init; }
    /// <summary>
    /// Nullable, so an unknown count stays apart from zero.
    /// </summary>
    public long?                    MessageCount { get; init; }
    public string?                  Owner      { get; init; }
    public SessionPending           Pending    { get; init; } = SessionPending.None;

    /// The project subgroup this session lands in, as computed by the
    /// session list pipeline.
    public string?                  Key        => SessionListPipeline.Key(this);
}
