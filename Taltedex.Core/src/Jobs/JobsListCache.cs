/*
 * Caches job-list response bodies per key for each GatewaySession and merges concurrent reads of a
 * key into one fetch. Under _gate, ReadAsync joins the slot's running fetch, returns a body
 * younger than ListFresh, or installs a completion source and starts FetchAsync. FetchAsync stores
 * the body and time, completes the source for joiners, then clears InFlight so the next stale read
 * fetches again.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>Cache + in-flight dedupe for the Jobs list, no UI dependency.
/// One slot per request key, so one list never evicts another.</summary>
public sealed class JobsListCache
{
    /// <summary>How long a cached body is served without fetching again.</summary>
    public static readonly TimeSpan ListFresh = TimeSpan.FromSeconds(15);

    /// <summary>Keyed by the live session, so each connection gets exactly one cache.</summary>
    private static readonly ConditionalWeakTable<GatewaySession, JobsListCache> PerSession = new();

    /// <summary>
    /// Guards _slots and every Slot field.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);

    /// <summary>
    /// The table holds a cache only while its session object stays reachable; GetValue creates at
    /// most one per session.
    /// </summary>
    public static JobsListCache For(GatewaySession session) => PerSession.GetValue(session, _ => new JobsListCache());

    private sealed class Slot
    {
        public JsonNode? Body;
        public DateTimeOffset At;
        public Task<JsonNode>? InFlight;
    }

    /// <summary>Single-flight read-through. Joins an in-flight fetch, serves a body fresh under <see cref="ListFresh"/>,
    /// otherwise fetches once. A joining caller may give up early with
    /// <paramref name="ct"/>; that cancels only its own wait, never the shared fetch or what the other callers receive.</summary>
    public async Task<JsonNode> ReadAsync(string key, Func<Task<JsonNode>> fetch, CancellationToken ct = default)
    {
        Task<JsonNode> work;
        lock (_gate)
        {
            if (!_slots.TryGetValue(key, out var slot)) _slots[key] = slot = new Slot();
            // Joiners await the completion source's task, while the first caller awaits FetchAsync
            // itself; both end with the same body or exception.
            if (slot.InFlight is { IsCompleted: false } joined) { work = joined; }
            else
            {
                // A body is served only when no fetch is running. For example, a body stored 10
                // seconds ago is returned, and one stored 20 seconds ago is fetched again.
                if (slot.Body is not null && DateTimeOffset.UtcNow - slot.At < ListFresh)
                    return slot.Body;
                // Without this option, joiners' continuations could run inline on the fetching
                // thread during SetResult.
                var done = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Set before FetchAsync starts, inside the reentrant lock, so a fetch that
                // completes synchronously clears InFlight afterward instead of being overwritten.
                slot.InFlight = done.Task;
                work = FetchAsync(slot, done, fetch);
            }
        }
        return await work.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task<JsonNode> FetchAsync(Slot slot, TaskCompletionSource<JsonNode> done, Func<Task<JsonNode>> fetch)
    {
        try
        {
            var body = await fetch().ConfigureAwait(false);
            // A failed fetch leaves the previous body and time untouched, and failures are never
            // cached.
            lock (_gate) { slot.Body = body; slot.At = DateTimeOffset.UtcNow; }
            done.SetResult(body);
            return body;
        }
        catch (Exception ex)
        {
            done.SetException(ex);
            throw;
        }
        finally
        {
            lock (_gate) slot.InFlight = null;
        }
    }

    /// <summary>Forget the body for <paramref name="key"/>.</summary>
    public void Forget(string key) { lock (_gate) _slots.Remove(key); }
}
