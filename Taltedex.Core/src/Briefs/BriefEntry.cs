using Taltedex.Core.Model;

namespace Taltedex.Core.Briefs;

/// <summary>
/// One cron delivery kept as a brief. <see cref="RowId"/> is the store's row
/// identity; <see cref="Id"/> is the entry's content key.
/// </summary>
public sealed record BriefEntry(
    string Id,
    string JobName,
    string Body,
    DateTimeOffset Timestamp,
    string Profile,
    string SessionId,
    long? RowId = null,
    long Sequence = 0);
