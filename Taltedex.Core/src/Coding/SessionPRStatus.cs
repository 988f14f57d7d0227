using System.Text.Json.Nodes;

namespace Taltedex.Core.Coding;

/// <summary>
/// Every observable state of a session's <c>session/sessionPRStatus</c>. The extension
/// on <see cref="SessionPRState"/> (<see cref="SessionPRStateExtensions"/>) supplies the
/// <c>LabelWord</c>/<c>WireValue</c> for each state.
/// </summary>
public sealed record SessionPRStatus(
    SessionPRState State,
    SessionPRUnknownReason? UnknownReason = null,
    string? Repo = null,
    string? Branch = null,
    int? Number = null,
    string? Url = null,
    bool Manual = false,
    IReadOnlyList<SessionPRItem>? Items = null,
    SessionPRSize? Size = null,
    SessionPRChecks? Checks = null,
    PRReviewVerdict ReviewVerdict = PRReviewVerdict.None,
    int CommentsCount = 0,
    string? Title = null,
    string? Base = null,
    IReadOnlyList<SessionPRFile>? Files = null)
{
    /// <summary>
    /// The concrete PR list for this status. Empty only when the payload had no per-PR detail
    /// (an old add-on, or a state with no PR at all) — consumers can always read this rather
    /// than reaching for the collapsed single-PR fallback.
    /// </summary>
    public IReadOnlyList<SessionPRItem> AllItems => Items ?? Array.Empty<SessionPRItem>();

    /// <summary>
    /// Never null, so callers can enumerate it without a check, as with AllItems.
    /// </summary>
    public IReadOnlyList<SessionPRFile> AllFiles => Files ?? Array.Empty<SessionPRFile>();

    /// <summary>
    /// The add-on went over the wire but hasn't finished looking (first signal for this branch,
    /// before the triggered fetch lands). Distinct from <see cref="DrawsMark"/>'s notion of
    /// "there is a PR" — an in-flight check is not yet.
    /// </summary>
    public bool IsPendingCheck =>
        State == SessionPRState.Unknown && UnknownReason == SessionPRUnknownReason.Checking;

    /// <summary>
    /// Whether this status has something to draw: any state other than <c>none</c>, except an
    /// in-flight check. Callers that only care about "is there a PR pill" start here; the add-on
    /// protocol says no-PR/non-GitHub MUST render nothing, and an in-flight check must not
    /// flicker a pill in before the answer says otherwise.
    /// </summary>
    public bool DrawsMark => State is not SessionPRState.None
                            && !IsPendingCheck;

    /// <summary>
    /// Human-readable meaning of <see cref="State"/> <c>unknown</c>, keyed on
    /// <see cref="UnknownReason"/>. Null when there is no recognized reason — callers that tell
    /// an honest "couldn't check" apart from a verified "no PR" go through this instead of
    /// re-switching on the enum themselves.
    /// </summary>
    public string? UnknownExplanation => UnknownReason switch
    {
        SessionPRUnknownReason.Checking => "Checking pull request status…",
        SessionPRUnknownReason.Unavailable => "Couldn’t reach GitHub for this pull request.",
        SessionPRUnknownReason.Unsupported => "Pull request checks need a newer IxdaZo add-on.",
        SessionPRUnknownReason.Unmatched => "This chat’s branch isn’t linked to a repository yet.",
        _ => null
    };

    /// <summary>
    /// How many of this session's PRs are awaiting a verdict (draft/open).
    ///
    /// When <c>items</c> is present, this is how many entries are in one of those states
    /// (merged/closed work is done and counts as a settled item, not an Activity one). Without
    /// any per-PR detail at all, <c>state</c> is itself the session's whole PR situation, so
    /// open/draft counts as one waiting PR and anything else as none.
    /// </summary>
    public int WaitingCount => AllItems.Count > 0
        ? AllItems.Count(i => i.State is SessionPRState.Open or SessionPRState.Draft)
        : State is SessionPRState.Open or SessionPRState.Draft ? 1 : 0;

    /// <summary>
    /// Every distinct state represented in this payload — more than one only for a session with
    /// several PRs open across several repos — so Activity can count each one rather than just
    /// "how many PRs" overall.
    /// </summary>
    public IReadOnlySet<SessionPRState> CountedStates
    {
        get
        {
            // A new set is built on every read, so each access walks the items again.
            var states = new HashSet<SessionPRState>();
            // Per-item states take precedence whenever any item is present. The top-level State
            // counts only when there are no items at all.
            if (AllItems.Count > 0)
            {
                foreach (var item in AllItems)
                {
                    // Items in state None are skipped. A payload whose items are all None yields
                    // an empty set and does not fall back to the top-level State, because the list
                    // was not empty.
                    if (item.State is not SessionPRState.None)
                        states.Add(item.State);
                }
            }
            else if (State is not SessionPRState.None)
            {
                states.Add(State);
            }
            return states;
        }
    }

    /// <summary>
    /// A short display code for this PR relative to its repo: <c>#247</c>, or the branch when
    /// the add-on couldn't resolve a number. Never includes the repo itself — callers decide
    /// per-UI whether that's implied by context (a repo-scoped Pull Requests tab) or shown
    /// alongside.
    /// </summary>
    public string Label => Number is { } n
        ? $"#{n}"
        : !string.IsNullOrWhiteSpace(Branch) ? Branch : SessionPRStateExtensions.LabelWord(State);

    /// <summary>
    /// The single-PR collapsed form, kept for compatibility with code that predates
    /// <c>items</c> — e.g. the inline result-card PR area, which is about the one PR this
    /// step just produced rather than every PR the session owns. New per-PR surfaces (the
    /// card strip above the composer, the right-side PR panel) read <see cref="AllItems"/>
    /// directly instead.
    /// </summary>
    public string Summary
    {
        get
        {
            // None renders nothing, matching DrawsMark.
            if (State is SessionPRState.None) return "";
            // An in-flight check still yields its "Checking…" text here, even though DrawsMark is
            // false for it. An unknown state with no recognized reason gets the generic text.
            if (State is SessionPRState.Unknown) return UnknownExplanation ?? "Status unknown";
            // For example, Number 247 with State Open gives "PR #247 · Open". Without a number,
            // only the state word is shown.
            var head = Number is { } n ? $"PR #{n} · {SessionPRStateExtensions.LabelWord(State)}" : SessionPRStateExtensions.LabelWord(State);
            // Adds a count of the other items beyond the first. For example, three items give "
            // (+2)" and one item gives no suffix. The head before it still comes from the
            // top-level Number and State, not from any item.
            var extra = AllItems.Count > 1 ? $" (+{AllItems.Count - 1})" : "";
            return head + extra;
        }
    }

    /// <summary>Up to <paramref name="limit"/> short display tags, one per distinct PR label.</summary>
    public IReadOnlyList<string> Tags(int limit = 2)
    {
        // This guard is needed for the collapsed path below, which would otherwise return one tag
        // even when the limit is zero or negative.
        if (limit <= 0) return Array.Empty<string>();
        if (AllItems.Count > 0)
        {
            var tags = new List<string>();
            // Empty labels are dropped before Distinct, and Take comes after it, so the limit
            // counts distinct non-empty tags in first-seen order. If every label is empty, the
            // result is empty with no collapsed fallback.
            tags.AddRange(
                AllItems
                    .Select(i => i.Label)
                    .Where(l => l.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .Take(limit));
            return tags.AsReadOnly();
        }

        // No per-PR detail at all (an old add-on) — the single collapsed state stands in,
        // unless there is nothing to draw for it.
        if (!DrawsMark) return Array.Empty<string>();
        // The guard above ensures limit is at least one, so this single tag always fits.
        return [Label];
    }

    public static SessionPRStatus From(JsonNode? node) => PRFacts.ParseStatus(node);
}

/// <summary>
/// Any state not listed in a switch maps to the "none"/"No PR" form.
/// </summary>
public static class SessionPRStateExtensions
{
    /// <summary>The wire token for this state — the exact value the add-on sends for it.</summary>
    public static string WireValue(this SessionPRState state) => state switch
    {
        SessionPRState.Draft => "draft",
        SessionPRState.Open => "open",
        SessionPRState.Merged => "merged",
        SessionPRState.Closed => "closed",
        SessionPRState.Unknown => "unknown",
        _ => "none"
    };

    /// <summary>User-visible label for a state — what native surfaces show in place of the raw enum.</summary>
    public static string LabelWord(this SessionPRState state) => state switch
    {
        SessionPRState.Draft => "Draft",
        SessionPRState.Open => "Open",
        SessionPRState.Merged => "Merged",
        SessionPRState.Closed => "Closed",
        SessionPRState.Unknown => "Unknown",
        _ => "No PR"
    };

    /// <summary>
    /// Human label for a review verdict — the same native label vocabulary as
    /// <see cref="LabelWord(SessionPRState)"/> above. "" for no verdict at all.
    /// </summary>
    public static string LabelWord(this PRReviewVerdict verdict) => verdict switch
    {
        PRReviewVerdict.Approved => "Approved",
        PRReviewVerdict.ChangesRequested => "Changes requested",
        PRReviewVerdict.ReviewRequired => "Review required",
        PRReviewVerdict.Commented => "Commented",
        _ => ""
    };
}
