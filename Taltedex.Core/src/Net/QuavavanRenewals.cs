/*
 * Tracks renewal state for provider token pairs in one process-wide instance whose maps are all
 * guarded by a single lock. RenewAsync first follows recorded rotations to the newest pair. It
 * then returns that pair, joins a request already running for the same account, user and refresh
 * token, or starts a new one that RunFlightAsync completes. A rotated pair is offered to the
 * caller's keep delegate, then recorded in the supersession and spent-token maps that Latest,
 * IsSpent and IsSuperseded walk. A failed save is held per account until RetryUnsaved tries it
 * again, and ForgetSignedIn and Reset drop this history.
 */
using Taltedex.Core.Auth;

namespace Taltedex.Core.Net;

/// <summary>
/// Coalesces and prevents concurrent Quavavan refresh-token rotations.
/// </summary>
/// <remarks>
/// This class does not classify refusals or provider errors; callers own those policy decisions.
/// Entries are process-local and intentionally not bounded: tokens may remain until restart.
/// </remarks>
public sealed class QuavavanRenewals
{
    /// <summary>
    /// One shared instance lets every caller see the same flights and history, while a separately
    /// created instance would neither coalesce nor find rotations recorded here.
    /// </summary>
    public static QuavavanRenewals Shared { get; } = new();

    /// <summary>
    /// None of the dictionaries is a concurrent collection, so every read and write of them happens
    /// under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The Guid lets a finishing flight remove only its own entry and not a later flight stored
    /// under the same key.
    /// </summary>
    private readonly Dictionary<FlightKey, (Guid Id, Task<Outcome> Task)> _flights = new();
    /// <summary>
    /// Lets a lookup move on from a pair whose refresh token was consumed even when its access
    /// token differs from the pair that was sent.
    /// </summary>
    private readonly Dictionary<string, QuavavanTokens> _spentRefreshTokens = new();
    /// <summary>
    /// Keyed on the whole sent pair, so only an exact user, access token and refresh token match
    /// follows this link.
    /// </summary>
    private readonly Dictionary<PairKey, QuavavanTokens> _superseded = new();
    /// <summary>
    /// Holds at most one pending save per account, and a later failed save replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<string, UnsavedRotation> _unsaved = new();

    /// <summary>
    /// Result of a renewal request.
    /// </summary>
    public abstract record Outcome
    {
        /// <summary>
        /// A newly obtained token pair (rotated/superseded when it differs from the sent pair).
        /// </summary>
        public sealed record Tokens(QuavavanTokens Pair) : Outcome;

        /// <summary>
        /// Provider responded successfully, but returned the same pair.
        /// </summary>
        public sealed record Unchanged(QuavavanTokens Pair) : Outcome;

        /// <summary>
        /// Provider rejected this refresh token.
        /// </summary>
        public sealed record Refused : Outcome;

        /// <summary>
        /// Provider is temporarily unavailable (transport/status/throttling).
        /// </summary>
        public sealed record Unavailable(int Status, TimeSpan? RetryAfter = null, bool Pending = false) : Outcome;

        /// <summary>
        /// Refresh failed unexpectedly (the request threw).
        /// </summary>
        public sealed record Failed(Exception Error) : Outcome;
    }

    /// <summary>
    /// Whether a renewal returned the sent pair without a later expiry.
    /// </summary>
    public static bool IsUnchanged(QuavavanTokens sent, QuavavanTokens renewed)
    {
        // A later expiry alone makes the result a change: the same tokens sent with expiry 10:00
        // and returned with 10:30 are not unchanged and still go through keep.
        return renewed.SamePair(sent) && renewed.ExpiresAt <= sent.ExpiresAt;
    }

    /// <summary>
    /// Returns the newest living pair descending from <paramref name="tokens"/> through recorded supersessions.
    /// </summary>
    public QuavavanTokens Latest(QuavavanTokens tokens)
    {
        lock (_gate)
        {
            return LatestLocked(tokens);
        }
    }

    private QuavavanTokens LatestLocked(QuavavanTokens tokens)
    {
        var latest = tokens;
        // The visited set stops the walk on cycles: with A superseded by B and B by A, the walk
        // moves to B, finds A already seen and returns B.
        var seen = new HashSet<PairKey> { new(latest) };

        for (;;)
        {
            QuavavanTokens? next = null;
            // An exact pair record is tried before the spent refresh token, so it wins when both
            // exist.
            if (_superseded.TryGetValue(new PairKey(latest), out var superseded))
            {
                next = superseded;
            }
            else if (!string.IsNullOrEmpty(latest.RefreshToken) &&
                     _spentRefreshTokens.TryGetValue(latest.RefreshToken, out var spent))
            {
                // This refresh token was already consumed by a recorded rotation; follow it to its successor.
                next = spent;
            }

            if (next is null || !seen.Add(new PairKey(next)))
            {
                break;
            }

            latest = next;
        }

        return latest;
    }

    /// <summary>
    /// Whether this refresh token was spent by a recorded rotation.
    /// </summary>
    public bool IsSpent(QuavavanTokens tokens)
    {
        lock (_gate)
        {
            return IsSpentLocked(tokens);
        }
    }

    private bool IsSpentLocked(QuavavanTokens tokens)
    {
        // A null or empty refresh token is never treated as spent.
        return !string.IsNullOrEmpty(tokens.RefreshToken) && _spentRefreshTokens.ContainsKey(tokens.RefreshToken);
    }

    /// <summary>
    /// Whether recorded supersession history maps <paramref name="tokens"/> to a newer pair.
    /// </summary>
    public bool IsSuperseded(QuavavanTokens tokens)
    {
        lock (_gate)
        {
            var latest = LatestLocked(tokens);
            // A pair with no records, or one whose walk returns to itself, is reported as not
            // superseded.
            return !latest.SamePair(tokens);
        }
    }

    /// <summary>
    /// Evicts the in-memory unsaved rotation tracker for an account.
    /// </summary>
    public void ForgetUnsaved(string accountKey)
    {
        lock (_gate)
        {
            _unsaved.Remove(accountKey);
        }
    }

    /// <summary>
    /// Evicts the account's unsaved rotation tracker and the rotation records keyed to <paramref name="tokens"/>.
    /// </summary>
    public void ForgetSignedIn(string accountKey, QuavavanTokens? tokens = null)
    {
        lock (_gate)
        {
            // The tracker is dropped even when no tokens are given, in which case the history is
            // left as it is.
            _unsaved.Remove(accountKey);
            if (tokens is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(tokens.RefreshToken))
            {
                _spentRefreshTokens.Remove(tokens.RefreshToken);
            }

            // Only the record keyed to these tokens goes; records from older pairs that point to
            // them remain.
            _superseded.Remove(new PairKey(tokens));
        }
    }

    /// <summary>
    /// Synchronously retries each stored tracker and evicts it on success.
    /// </summary>
    public void RetryUnsaved()
    {
        KeyValuePair<string, UnsavedRotation>[] entries;
        lock (_gate)
        {
            if (_unsaved.Count == 0)
            {
                return;
            }

            // The entries are copied so keep runs outside the lock, and a slow keep does not block
            // the other callers.
            entries = _unsaved.ToArray();
        }

        foreach (var (accountKey, tracker) in entries)
        {
            bool success;
            try
            {
                success = tracker.Keep(tracker.ExpectedInVault, tracker.Renewed);
            }
            catch (Exception)
            {
                success = false;
            }

            if (success)
            {
                lock (_gate)
                {
                    // A renewal that failed to save while keep ran stores a new tracker, and that
                    // newer tracker is left for the next retry.
                    if (_unsaved.TryGetValue(accountKey, out var current) && ReferenceEquals(current, tracker))
                    {
                        _unsaved.Remove(accountKey);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Renews a Quavavan refresh token, coalescing and serializing concurrent callers.
    /// </summary>
    public Task<Outcome> RenewAsync(
        string accountKey,
        QuavavanTokens tokens,
        Func<QuavavanTokens, Task<Outcome>> post,
        Func<QuavavanTokens, QuavavanTokens, bool> keep,
        Func<DateTimeOffset>? now = null)
    {
        var clock = now ?? (() => DateTimeOffset.UtcNow);
        FlightKey flightKey;
        Guid flightId;
        QuavavanTokens sent;
        QuavavanTokens? priorUnsaved;
        TaskCompletionSource<Outcome> tcs;

        lock (_gate)
        {
            var latest = LatestLocked(tokens);
            // A caller holding a stale pair gets the newer pair at once unless that pair is due,
            // in which case the renewal starts from the newest pair instead.
            if (!latest.SamePair(tokens))
            {
                if (!latest.IsDueOrExpired(clock()))
                {
                    return Task.FromResult<Outcome>(new Outcome.Tokens(latest));
                }

                tokens = latest;
            }

            // Built from the advanced tokens, so callers holding different stale pairs of one
            // chain land on the same flight.
            flightKey = new FlightKey(accountKey, tokens.UserId, tokens.RefreshToken);
            if (_flights.TryGetValue(flightKey, out var existing))
            {
                // A joining caller receives the first caller's task, and its own post and keep
                // delegates are not used.
                return existing.Task;
            }

            // Reached only when the walk stopped on a cycle before following this spent token's
            // successor; no request is sent.
            if (IsSpentLocked(tokens))
            {
                return Task.FromResult<Outcome>(new Outcome.Tokens(latest));
            }

            // When the account's last failed save came from rotating exactly this pair, storage
            // still holds the older pair, so keep will be told to expect that one.
            priorUnsaved = _unsaved.TryGetValue(accountKey, out var tracker) && tracker.Renewed.SamePair(tokens)
                ? tracker.ExpectedInVault
                : null;

            sent = tokens;
            flightId = Guid.NewGuid();
            // Continuations are kept off the thread that calls TrySetResult, so awaiting callers
            // do not run inside the flight.
            tcs = new TaskCompletionSource<Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The flight is registered before the lock is released, so a concurrent caller finds
            // and joins it.
            _flights[flightKey] = (flightId, tcs.Task);
        }

        // RunFlightAsync catches the exceptions from post and keep itself, so the discarded task
        // still ends by setting the result.
        _ = RunFlightAsync(accountKey, flightKey, flightId, sent, priorUnsaved, post, keep, tcs);
        return tcs.Task;
    }

    private async Task RunFlightAsync(
        string accountKey,
        FlightKey flightKey,
        Guid flightId,
        QuavavanTokens sent,
        QuavavanTokens? priorUnsaved,
        Func<QuavavanTokens, Task<Outcome>> post,
        Func<QuavavanTokens, QuavavanTokens, bool> keep,
        TaskCompletionSource<Outcome> tcs)
    {
        Outcome outcome;
        try
        {
            outcome = await post(sent).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            outcome = new Outcome.Failed(ex);
        }

        // A pair for a different user is passed back to callers without being saved or recorded.
        if (outcome is Outcome.Tokens { Pair: var renewed } && renewed.UserId == sent.UserId)
        {
            if (IsUnchanged(sent, renewed))
            {
                outcome = new Outcome.Unchanged(sent);
            }
            else
            {
                // The expected pair is what keep should find in storage before it writes the
                // renewed one.
                var expected = priorUnsaved ?? sent;
                bool saved;
                try
                {
                    saved = keep(expected, renewed);
                }
                catch (Exception)
                {
                    saved = false;
                }

                // A background retry may already have stored the sent pair in place of the older one.
                if (!saved && priorUnsaved is not null)
                {
                    try
                    {
                        saved = keep(sent, renewed);
                    }
                    catch (Exception)
                    {
                        saved = false;
                    }

                    if (saved)
                    {
                        expected = sent;
                    }
                }

                lock (_gate)
                {
                    // If only the expiry changed, the pair is saved but no supersession is
                    // recorded.
                    if (!renewed.SamePair(sent))
                    {
                        // Dropping any old link from the renewed pair stops later walks from
                        // running past it to an older successor.
                        _superseded.Remove(new PairKey(renewed));
                        _superseded[new PairKey(sent)] = renewed;
                    }

                    if (!string.IsNullOrEmpty(sent.RefreshToken) && renewed.RefreshToken != sent.RefreshToken)
                    {
                        _spentRefreshTokens[sent.RefreshToken] = renewed;
                        if (!string.IsNullOrEmpty(renewed.RefreshToken))
                        {
                            // Clears a stale spent record for the new refresh token, so IsSpent
                            // and the walk treat it as live.
                            _spentRefreshTokens.Remove(renewed.RefreshToken);
                        }
                    }

                    if (saved)
                    {
                        // A tracker is cleared only when it belongs to this chain; a tracker for
                        // another pair of the account stays.
                        if (_unsaved.TryGetValue(accountKey, out var tracker) &&
                            (tracker.ExpectedInVault.SamePair(expected) ||
                             tracker.Renewed.SamePair(sent)))
                        {
                            _unsaved.Remove(accountKey);
                        }
                    }
                    else
                    {
                        // Once the tracker for the sent pair is gone, storage holds the sent pair.
                        var pendingSent = _unsaved.TryGetValue(accountKey, out var pending) && pending.Renewed.SamePair(sent);
                        _unsaved[accountKey] = new UnsavedRotation(pendingSent ? expected : sent, renewed, keep);
                    }
                }
            }
        }

        lock (_gate)
        {
            // Reset clears this map, so a new flight can hold the same key by the time this one
            // finishes.
            if (_flights.TryGetValue(flightKey, out var current) && current.Id == flightId)
            {
                _flights.Remove(flightKey);
            }
        }

        // The entry is removed before the result is set, so a caller arriving afterwards starts
        // from the recorded history instead of joining a finished flight.
        tcs.TrySetResult(outcome);
    }

    /// <summary>
    /// The access token is left out, so pairs that share a refresh token share one flight.
    /// </summary>
    private readonly record struct FlightKey(string AccountKey, string UserId, string RefreshToken);

    private readonly record struct PairKey(string UserId, string AccessToken, string RefreshToken)
    {
        public PairKey(QuavavanTokens tokens) : this(tokens.UserId, tokens.AccessToken, tokens.RefreshToken)
        {
        }
    }

    /// <summary>
    /// The keep delegate is stored with the pairs so RetryUnsaved can save without the original
    /// caller.
    /// </summary>
    private sealed record UnsavedRotation(QuavavanTokens ExpectedInVault, QuavavanTokens Renewed, Func<QuavavanTokens, QuavavanTokens, bool> Keep);

    /// <summary>
    /// Flights still running keep their tasks and complete them, but they can record history again
    /// after the clear.
    /// </summary>
    internal void Reset()
    {
        lock (_gate)
        {
            _flights.Clear();
            _spentRefreshTokens.Clear();
            _superseded.Clear();
            _unsaved.Clear();
        }
    }
}
