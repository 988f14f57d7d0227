namespace Taltedex.Core.Briefs;

/// <summary>
/// One job's portion of the Cron-briefs dock mode: its entries, the collapsed
/// rows, the latest timestamp and the unread count. A record, so snapshots
/// compare by value.
/// </summary>
public sealed record BriefJobGroup(
    string JobName,
    IReadOnlyList<BriefEntry> Entries,
    IReadOnlyList<BriefRow> Rows,
    DateTimeOffset LatestTimestamp,
    int UnreadCount);
