/*
 * Holds one provider's usage entry: its id, optional title and account, gauges and notes.
 */
namespace Taltedex.Core.Composer;

public sealed record UsageBlock(
    string Id,
    string Provider,
    string? Title,
    string? Account,
    bool Current,
    IReadOnlyList<UsageGauge> Gauges,
    IReadOnlyList<string> Notes);
