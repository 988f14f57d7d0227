using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Insights;

/// <summary>One window's trips to each running subagent's delegation snapshot, and the last snapshot they came back with. All
/// the profiles are read at once; one answer is enough to show a list.</summary>
public sealed class SpawnTreeLoader
{
    public enum Load { Loading, Ready, Failed, Older }

    public Load State { get; private set; } = Load.Loading;
    public SpawnTree Tree { get; private set; } = new();
    public string Reason { get; private set; } = "";
    /// <summary>
    /// Unix seconds with a millisecond fraction, so 1,500 ms reads as 1.5. It only moves on a
    /// successful round.
    /// </summary>
    public double Now { get; private set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public bool RefreshFailed { get; private set; }
    public bool LastFailed { get; private set; }

    /// <summary>Back to the cold-open state, for showing this window again.</summary>
    public void Reset() { State = Load.Loading; RefreshFailed = false; }

    /// <summary>Fold one round of answers in. Returns whether showing it again is worth it: new rows, a state change, a
    /// surfaced error, or live rows.</summary>
    public bool Apply(IReadOnlyList<string> profiles,
                      IReadOnlyDictionary<string, (DelegationStatus? status, Exception? error)> answers,
                      IReadOnlyDictionary<string, SpawnTree.Session> sessions, double now)
    {
        // Only profiles that returned a status count, in the order of profiles. A profile that is
        // absent or answered only with an error is dropped.
        var pairs = profiles.Where(p => answers.TryGetValue(p, out var a) && a.status is not null)
            .Select(p => (p, answers[p].status!)).ToList();

        if (pairs.Count == 0)
        {
            // The first error in profile order decides the message. This is null if no profile
            // reported one.
            var error = profiles.Select(p => answers.TryGetValue(p, out var a) ? a.error : null).FirstOrDefault(e => e is not null);
            LastFailed = true;
            if (error is not null && InsightsWire.IsMissingRoute(error))
            {
                // Clears the tree so no stale rows sit under the notice.
                State = Load.Older;                      // an older gateway: a message, not the error screen
                Tree = new SpawnTree();
                return true;
            }
            // Keeps the shown list, and Reason is left as it was.
            if (State == Load.Ready)
            {
                var failedAgain = !RefreshFailed;        // surface it once, not every round over a dead connection
                RefreshFailed = true;
                return failedAgain;
            }
            State = Load.Failed;
            Reason = error is null ? "The gateway couldn’t do that." : InsightsWire.Reason(error);
            return true;
        }

        LastFailed = false;
        // Captured before they are overwritten, so recovering from Loading, Failed, Older or a
        // refresh failure redraws even when the rows are identical.
        var priorState = State; var priorRefreshFailed = RefreshFailed;
        RefreshFailed = false;
        var next = SpawnTree.Build(pairs, sessions);
        var signatureChanged = next.Signature != Tree.Signature;
        Tree = next; Now = now; State = Load.Ready;

        var changed = signatureChanged || priorState != Load.Ready || priorRefreshFailed;
        // Running rows redraw every round so their elapsed times keep advancing.
        var hasLive = next.Records.Any(r => r.Status == SpawnStatus.Running);
        return changed || hasLive;
    }

    /// <summary>Read every running profile once: the gateway's live subagents, merged with each one's session. Profiles that
    /// answered keep their snapshot; ones that didn't fold in as failures, so <see cref="Apply"/> decides what to show.</summary>
    public async Task<bool> ReadAsync(TaltedexClient client, IReadOnlyList<string> profiles,
                                       IReadOnlyDictionary<string, SpawnTree.Session> sessions, CancellationToken ct)
    {
        // An empty list still makes one request, to the "default" profile.
        if (profiles.Count == 0) profiles = new[] { "default" };
        var results = await Task.WhenAll(profiles.Select(async p =>
        {
            try { return (p, status: (DelegationStatus?)await SpawnTreeApi.StatusAsync(client, p, ct), error: (Exception?)null); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return (p, status: null, error: e); }
        }));
        // A cancel that lands while the reads finish still wins, so no results are applied.
        ct.ThrowIfCancellationRequested();
        // A duplicate profile name makes ToDictionary throw.
        var answers = results.ToDictionary(r => r.p, r => (r.status, r.error));
        return Apply(profiles, answers, sessions, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
    }

    /// <summary>The session index a worker row is merged with, from the sidebar snapshot every window already loads. Recents win
    /// over the cron and messaging bundles; first entry wins on a duplicate id.</summary>
    public static Dictionary<string, SpawnTree.Session> Sessions(Model.Sidebar sidebar)
    {
        var dict = new Dictionary<string, SpawnTree.Session>();
        // Concatenation order sets precedence, because TryAdd keeps the first id it sees.
        foreach (var row in sidebar.Recents.Rows.Concat(sidebar.Cron.Rows).Concat(sidebar.Messaging.Rows))
            dict.TryAdd(row.Id, new(row.Profile, row.Title));
        return dict;
    }
}
