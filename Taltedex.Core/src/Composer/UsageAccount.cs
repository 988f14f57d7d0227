/*
 * Turns one JSON account entry into a UsageAccount, reading its id, label, state, quota windows
 * and reset time through the J helpers.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>One account's quota, reported by a terminal that names it. A terminal
/// may report several.</summary>
public sealed record UsageAccount(
    string Id,
    string Label,
    IReadOnlyList<UsageWindow> Windows,
    UsageAccountState State,
    DateTimeOffset? ResetsAt)
{
    public static UsageAccount? Parse(JsonNode? json)
    {
        // An entry without an id string yields null, which ProviderUsage.Parse drops through
        // OfType.
        if (J.Str(json, "id") is not { } id) return null;

        // A missing or unrecognised state string becomes Unknown rather than rejecting the
        // account.
        var state = J.Str(json, "state") switch
        {
            "ready" => UsageAccountState.Ready,
            "limited" => UsageAccountState.Limited,
            "unavailable" => UsageAccountState.Unavailable,
            _ => UsageAccountState.Unknown,
        };

        // A missing label becomes empty, and windows that UsageWindow.Parse rejects are skipped,
        // so an absent windows array gives an empty list.
        return new UsageAccount(id, J.Str(json, "label") ?? "",
                                [.. (J.Arr(json, "windows") ?? []).Select(UsageWindow.Parse).OfType<UsageWindow>()],
                                state, UsageDates.Parse(J.Str(json, "resets_at")));
    }
}
