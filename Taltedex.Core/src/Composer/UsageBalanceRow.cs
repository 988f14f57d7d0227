namespace Taltedex.Core.Composer;

/// <summary>
/// One balance read as the picker's row: the exact renderer skeleton, in truthful loading, value,
/// unlimited, offline, unavailable, and stale states.
/// </summary>
public sealed record UsageBalanceRow(string Provider, string Title, bool Current, UsageBalance Balance, string Note)
{
    /// <summary>How the row names itself, and marks the scope the reading actually covers.</summary>
    public string Label => !Current ? Title : Title + " · This Chat";

    /// <summary>
    /// Whether the wording stands down to the quiet palette: an unavailable balance, unless it
    /// carries the "Shows once this chat has started" note.
    /// </summary>
    public bool Quiet =>
        Balance is UsageBalance.Unavailable && Note != "Shows once this chat has started";

    /// <summary>
    /// The value text. Unlimited is a statement, and an absent balance is never shown as "0".
    /// </summary>
    public string Value => Balance switch
    {
        UsageBalance.Checking => "Checking…",
        UsageBalance.Amount amount => amount.Value,
        UsageBalance.Unlimited => "Unlimited",
        UsageBalance.Offline => "Offline",
        UsageBalance.Failed => "Couldn’t check",
        _ => "Balance not available",
    };
}
