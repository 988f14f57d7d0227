/*
 * Sorts coding sessions into four board buckets from their status, archive and unread flags and
 * pull-request state, then ranks them inside each bucket. BucketFor holds the rule order, Counts
 * and IsReadyToMerge call it, and SubRank and HasFailingChecks repeat some of its checks, so a
 * change to that order moves sessions in every view. A PR passed in as an override is used instead
 * of the one stored on the session.
 */
namespace Taltedex.Core.Coding;

using Taltedex.Core.Insights;
using Taltedex.Core.Sessions;

/// <summary>The four pipeline buckets, in display order.</summary>
public enum CodingPipelineBucket { Ready, NeedsYou, InFlight, Shipped }

public static class CodingPipelineBucketExtensions
{
    /// <summary>
    /// Any value outside the four named ones falls back to the in-flight text, here and in the two
    /// mappings below.
    /// </summary>
    public static string Label(this CodingPipelineBucket bucket) => bucket switch
    {
        CodingPipelineBucket.Ready => "Ready",
        CodingPipelineBucket.NeedsYou => "Needs You",
        CodingPipelineBucket.InFlight => "Active",
        CodingPipelineBucket.Shipped => "Shipped",
        _ => "Active",
    };

    public static string SectionTitle(this CodingPipelineBucket bucket) => bucket switch
    {
        CodingPipelineBucket.Ready => "Ready to Ship",
        CodingPipelineBucket.NeedsYou => "Needs You",
        CodingPipelineBucket.InFlight => "Active",
        CodingPipelineBucket.Shipped => "Shipped",
        _ => "Active",
    };

    /// <summary>The anchor id of the bucket's board section.</summary>
    public static string SectionId(this CodingPipelineBucket bucket) => bucket switch
    {
        CodingPipelineBucket.Ready => "pipeline-ready",
        CodingPipelineBucket.NeedsYou => "pipeline-needs",
        CodingPipelineBucket.InFlight => "pipeline-inflight",
        CodingPipelineBucket.Shipped => "pipeline-shipped",
        _ => "pipeline-inflight",
    };

    /// <summary>Only the terminal Shipped bucket folds away by default. Every other bucket
    /// opens expanded.</summary>
    public static bool CollapsedByDefault(this CodingPipelineBucket bucket) =>
        bucket == CodingPipelineBucket.Shipped;
}

/// <summary>Maps a session and its PR status onto a pipeline bucket and sorts sessions
/// inside each bucket.</summary>
public static class CodingPipeline
{
    /// <summary>Render order for the four sections.</summary>
    public static readonly IReadOnlyList<CodingPipelineBucket> AllBuckets =
    [
        CodingPipelineBucket.Ready,
        CodingPipelineBucket.NeedsYou,
        CodingPipelineBucket.InFlight,
        CodingPipelineBucket.Shipped,
    ];

    /// <summary>Classify a session, with its effective PR status, into one of the four render buckets.</summary>
    public static CodingPipelineBucket BucketFor(SessionSummary session, SessionPRStatus? prOverride = null, bool isDone = false)
    {
        // A session counts as running when its running flag is set or its status is Working.
        var running = session.IsRunning || session.Status == SessionStatus.Working;
        var needsInput = session.Status == SessionStatus.NeedsInput;
        var pr = prOverride ?? session.PullRequest;

        // Needing input outranks everything, including done and archived sessions.
        if (needsInput) return CodingPipelineBucket.NeedsYou;
        // Done sessions, and archived ones without a live agent, go to Shipped ahead of the
        // open-PR buckets.
        if (isDone || (session.Archived && !running)) return CodingPipelineBucket.Shipped;

        // Failed checks on an open or draft PR move the session to Needs You, even while an agent
        // is running.
        var prLive = pr is { State: SessionPRState.Open or SessionPRState.Draft };
        if (prLive && pr!.Checks?.State == SessionPRCheckState.Failed) return CodingPipelineBucket.NeedsYou;
        // Only open PRs, not drafts, can be Ready, and only when no agent runs and checks are not
        // still running. Missing checks qualify as well as passed ones.
        if (pr is { State: SessionPRState.Open } && !running
            && pr.Checks?.State != SessionPRCheckState.Running) return CodingPipelineBucket.Ready;
        // Unread is tested after Ready, so an idle session with an open PR stays Ready even when
        // unread.
        if (session.Unread && !running) return CodingPipelineBucket.NeedsYou;
        if (pr is { State: SessionPRState.Merged or SessionPRState.Closed } && !running)
            return CodingPipelineBucket.Shipped;

        // Example: a running session whose open PR has passed its checks lands here, because Ready
        // requires that no agent is running.
        return CodingPipelineBucket.InFlight;
    }

    /// <summary>Per-bucket counts. Each row's PR is resolved through <paramref name="prBySessionKey"/>; <paramref name="isDone"/> flags done sessions into the Shipped bucket.</summary>
    public static Dictionary<CodingPipelineBucket, int> Counts(
        IEnumerable<SessionSummary> rows,
        IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey = null,
        Func<SessionSummary, bool>? isDone = null)
    {
        // Every bucket starts at zero, so callers get all four keys even for an empty list.
        var counts = new Dictionary<CodingPipelineBucket, int>
        {
            [CodingPipelineBucket.Ready] = 0,
            [CodingPipelineBucket.NeedsYou] = 0,
            [CodingPipelineBucket.InFlight] = 0,
            [CodingPipelineBucket.Shipped] = 0,
        };
        foreach (var row in rows)
        {
            // The resolved PR is passed to BucketFor as the override, so it takes precedence over
            // the session's own PR.
            var pr = CodingPipelineEngine.ResolvePR(row, prBySessionKey);
            var done = isDone?.Invoke(row) == true;
            counts[BucketFor(row, pr, done)] += 1;
        }
        return counts;
    }

    /// <summary>True when the session sits in the Ready bucket with an open PR.</summary>
    public static bool IsReadyToMerge(SessionSummary session, SessionPRStatus? prOverride = null)
    {
        var pr = prOverride ?? session.PullRequest;
        return BucketFor(session, pr) == CodingPipelineBucket.Ready && pr?.State == SessionPRState.Open;
    }

    /// <summary>True when an open or draft PR of a non-archived session has failed checks.</summary>
    public static bool HasFailingChecks(SessionSummary session, SessionPRStatus? prOverride = null)
    {
        var pr = prOverride ?? session.PullRequest;
        // Archived sessions never report failing checks, even when the PR is still open.
        if (pr == null || session.Archived) return false;
        return pr.State is SessionPRState.Open or SessionPRState.Draft
            && pr.Checks?.State == SessionPRCheckState.Failed;
    }

    /// <summary>Intra-bucket sort key (smaller sorts higher). Pinned sessions and sessions of pinned projects sort ahead of the rest.</summary>
    public static int SubRank(SessionSummary session, CodingPipelineBucket bucket, SessionPRStatus? prOverride = null)
    {
        var pr = prOverride ?? session.PullRequest;
        // Pinning adds 0 and everything else adds 10. Every in-bucket offset is at most 3, so all
        // pinned sessions sort above all unpinned ones.
        var pinned = session.Pinned || session.ProjectPinned ? 0 : 10;

        // Needs You ranks sessions waiting for input first, then failing checks, then the rest. In
        // flight, an unpinned running session ranks 10. An unpinned idle session with an open PR
        // and no running checks ranks 12. A pinned idle session without a PR ranks 3.
        return bucket switch
        {
            CodingPipelineBucket.Ready => pinned + (pr?.Checks?.State == SessionPRCheckState.Passed ? 0 : 1),
            CodingPipelineBucket.NeedsYou => session.Status == SessionStatus.NeedsInput ? pinned : HasFailingChecks(session, pr) ? pinned + 1 : pinned + 2,
            CodingPipelineBucket.InFlight => session.IsRunning || session.Status == SessionStatus.Working
                ? pinned
                : (pr?.Checks?.State == SessionPRCheckState.Running ? pinned + 1
                    : pr?.State is SessionPRState.Open or SessionPRState.Draft ? pinned + 2 : pinned + 3),
            _ => pinned, // Shipped: pin only.
        };
    }
}
