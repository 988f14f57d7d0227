/*
 * Reads pending teammate replies over RPC and turns them into counts and short status words.
 * ListAsync sends the list request, scoped to one profile when one is given, and builds rows from
 * the reply. An older core that lacks the method gives an empty, Unsupported result instead of
 * throwing. TeammateWaitsSummary.From counts those rows once, and the string properties rank the
 * states in a fixed order: waiting, then failed, then all cancelled, then a plain count.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Activity;

/// <summary>Counts for the coordinator dashboard strip. Computed from the authoritative delivery list.</summary>
public sealed record TeammateWaitsSummary(int Total, int WaitingCount, int FailedCount, int CancelledCount, int WorkingCount)
{
    public static TeammateWaitsSummary From(IEnumerable<BotDeliveryRow> rows)
    {
        // Rows is read four times by the Count calls below, so a one-shot sequence is copied into
        // a list first.
        var list = rows as IReadOnlyList<BotDeliveryRow> ?? rows.ToList();
        return new TeammateWaitsSummary(
            Total: list.Count,
            WaitingCount: list.Count(r => r.IsWaitingOnYou),
            FailedCount: list.Count(r => r.IsFailed),
            CancelledCount: list.Count(r => r.IsCancelled),
            WorkingCount: list.Count(r => r.IsWorking));
    }

    /// <summary>True when something needs the teammate right now.</summary>
    public bool NeedsAttention => WaitingCount > 0 || FailedCount > 0;
    /// <summary>True when teammates are actively working.</summary>
    public bool IsWorking => WorkingCount > 0;

    /// <summary>The pill's words; colour comes from the caller.</summary>
    public string PillWords
    {
        get
        {
            // Waiting beats failed, so 2 waiting and 1 failed reads "2 teammates need you".
            if (WaitingCount > 0)
            {
                return WaitingCount == 1
                    ? "Teammate needs you"
                    : $"{WaitingCount} teammates need you";
            }
            if (FailedCount > 0)
            {
                return FailedCount == 1
                    ? "Teammate failed"
                    : $"{FailedCount} teammates failed";
            }
            // Total > 0 keeps an empty list (0 == 0) from reading "0 teammates cancelled"; it
            // falls through to "0 teammates" instead.
            if (Total > 0 && CancelledCount == Total)
            {
                return Total == 1 ? "Teammate cancelled" : $"{Total} teammates cancelled";
            }
            return $"{Total} " + (Total == 1 ? "teammate" : "teammates");
        }
    }

    /// <summary>Compact words for the glance card's "Waiting" cell.</summary>
    public string OverviewValue
    {
        get
        {
            if (WaitingCount > 0)
            {
                return WaitingCount == 1 ? "1 needs you" : $"{WaitingCount} need you";
            }
            if (FailedCount > 0)
            {
                return $"{FailedCount} failed";
            }
            if (Total > 0 && CancelledCount == Total)
            {
                return $"{Total} cancelled";
            }
            // With 3 rows and none working or flagged, this gives "3 waiting".
            return WorkingCount > 0 ? $"{WorkingCount} working" : $"{Total} waiting";
        }
    }

    /// <summary>
    /// The pill's words are reused only for attention or all-cancelled states; otherwise an empty
    /// list reads "Waiting on 0 teammates".
    /// </summary>
    public string AccessibilityWords => NeedsAttention || (Total > 0 && CancelledCount == Total)
        ? PillWords
        : $"Waiting on {Total} " + (Total == 1 ? "teammate" : "teammates");
}

/// <summary>Result of reading the teammate waits. <see cref="Unsupported"/> when the core predates bot_delivery.*.</summary>
public sealed record TeammateWaitsResult(IReadOnlyList<BotDeliveryRow> Rows, bool Unsupported = false);

public static class TeammateWaitsApi
{
    /// <summary>
    /// <c>bot_delivery.list</c>, the authoritative source for teammate replies. The row carries
    /// <c>profile</c>; pass it to scope the list to one teammate. An older core answers -32601, which
    /// reads as <see cref="TeammateWaitsResult.Unsupported"/> rather than a failure.
    /// </summary>
    public static async Task<TeammateWaitsResult> ListAsync(
        Func<string, JsonObject?, TimeSpan, CancellationToken, Task<JsonNode?>> call,
        string profile, CancellationToken ct = default)
    {
        var p = new JsonObject();
        // A null or blank profile sends no profile key, so the list is not scoped.
        var scoped = profile?.Trim() ?? "";
        if (scoped.Length > 0)
        {
            p["profile"] = scoped;
        }
        try
        {
            // A null reply falls back to an empty array, so Rows is never null.
            var arr = J.Arr(await call("bot_delivery.list", p, TimeSpan.FromSeconds(10), ct), "deliveries")
                      ?? new JsonArray();
            // OfType drops rows that From maps to null.
            return new TeammateWaitsResult(arr.Select(BotDeliveryRow.From).OfType<BotDeliveryRow>().ToList());
        }
        catch (GatewayException ex) when (ex.Code == "rpc" && ex.RpcCode == -32601)
        {
            // Only JSON-RPC method-not-found marks the result Unsupported; any other error still
            // throws.
            return new TeammateWaitsResult([], Unsupported: true);
        }
    }

    /// <summary>
    /// Wraps the connection as the delegate, so the overload above can also run against a stub
    /// call.
    /// </summary>
    public static Task<TeammateWaitsResult> ListAsync(RpcConnection rpc, string profile, CancellationToken ct = default)
        => ListAsync((m, p, t, c) => rpc.RequestAsync(m, p, t, c), profile, ct);
}
