namespace Taltedex.Core.Coding;

using Taltedex.Core.Sessions;

/// <summary>The banner over a project's pipeline when its PR tracking is not whole: what is
/// wrong, what would help, and the button that helps ("Retry" refreshes; any other label opens the
/// project's repository).</summary>
public sealed record CodingHealth(string Title, string? Detail, string? ActionLabel);

/// <summary>The pipeline's lookups over the Coding store's cache.</summary>
public static class CodingPipelineEngine
{
    /// <summary>The PR status a session shows: the store's cached one under its
    /// "profile:sessionId" key (the form <see cref="CodingStore"/> files them under), else the one
    /// the session row carried.</summary>
    public static SessionPRStatus? ResolvePR(SessionSummary session, IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey)
        => prBySessionKey is not null && prBySessionKey.TryGetValue($"{session.Profile}:{session.Id}", out var cached)
            ? cached
            : session.PullRequest;

    public static string SortLabel(ProjectPageSort sort) => sort switch
    {
        ProjectPageSort.DateCreated => "Date Created",
        ProjectPageSort.Alphabetically => "Alphabetically",
        _ => "Last Active",
    };

    /// <summary>Per-bucket counts of the sessions the bot filter and search leave, every bucket
    /// present even at zero.</summary>
    public static Dictionary<CodingPipelineBucket, int> ComputeBucketCounts(
        IEnumerable<SessionSummary> sessions,
        IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey,
        string? bot, string? search, Func<SessionSummary, bool>? isHiddenSession)
        => CodingPipeline.Counts(Visible(sessions, prBySessionKey, bot, search, isHiddenSession), prBySessionKey);

    /// <summary>The list's sections: one per non-empty bucket in board order, rows ranked by
    /// <see cref="CodingPipeline.SubRank"/> then the chosen sort. A selected bucket shows alone and
    /// open; otherwise Shipped starts folded.</summary>
    public static List<CodingBucketSection> BuildBucketSections(
        IEnumerable<SessionSummary> sessions,
        IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey,
        ProjectPageSort sort,
        CodingPipelineFilter filter,
        Func<SessionSummary, bool>? isHiddenSession)
    {
        var rows = Visible(sessions, prBySessionKey, filter.FilterByBot, filter.SearchQuery, isHiddenSession)
            .Select(s =>
            {
                var pr = ResolvePR(s, prBySessionKey);
                var moment = (sort == ProjectPageSort.DateCreated ? s.StartedAt ?? s.LastActive : s.LastActive ?? s.StartedAt)
                    ?? DateTimeOffset.MinValue;
                return new CodingBucketRow(s, pr, CodingPipeline.BucketFor(s, pr),
                    (pr is null ? null : PRVerdict.From(pr))!, pr?.Branch ?? s.Branch, moment);
            })
            .Where(r => filter.SelectedPRState is not { } state || r.PrStatus?.State == state)
            .ToList();

        var sections = new List<CodingBucketSection>();
        foreach (var bucket in CodingPipeline.AllBuckets)
        {
            if (filter.SelectedBucket is { } picked && picked != bucket) continue;
            var inBucket = rows.Where(r => r.Bucket == bucket)
                .OrderBy(r => CodingPipeline.SubRank(r.Session, bucket, r.PrStatus));
            var ordered = (sort == ProjectPageSort.Alphabetically
                    ? inBucket.ThenBy(r => r.PrStatus?.Title ?? r.Session.Title, StringComparer.OrdinalIgnoreCase)
                    : inBucket.ThenByDescending(r => r.SortMoment))
                .ToList();
            if (ordered.Count == 0) continue;
            sections.Add(new CodingBucketSection(bucket.SectionId(), bucket.SectionTitle(), bucket, ordered,
                filter.SelectedBucket is null && bucket.CollapsedByDefault()));
        }
        return sections;
    }

    /// <summary>What stands between the project and whole PR tracking, worst first; null when the
    /// project isn't a coding project or nothing is wrong.</summary>
    public static CodingHealth? Health(bool codingProject, SessionPRRepo? repo, SessionPRReposState reposState,
        bool autoLinkFailed, bool prRouteUnsupported, IEnumerable<SessionPRStatus?> statuses)
    {
        if (!codingProject) return null;
        if (prRouteUnsupported)
            return new("Pull requests aren’t tracked on this Taltedex",
                "Its IxdaZo add-on has no pull-request status. Updating the add-on adds it.", null);
        if (reposState == SessionPRReposState.Failed && repo is null)
            return new("Couldn’t load linked repositories", "The gateway didn’t answer for this project’s repository.", "Retry");
        if (repo is null && reposState == SessionPRReposState.Ready)
            return autoLinkFailed
                ? new("Link a git repository to track pull requests",
                    "This project’s own folder isn’t a git repository on the computer running Taltedex.", "Link Repository…")
                : new("No repository linked", "Link this project’s git repository to track branches, CI checks and reviews.", "Link Repository…");
        var unknown = statuses.Where(s => s?.State == SessionPRState.Unknown).Select(s => s!.UnknownReason).ToList();
        if (unknown.Contains(SessionPRUnknownReason.Unreachable))
            return new("Couldn’t check pull requests", "The gateway couldn’t be reached for some chats.", "Retry");
        if (unknown.Contains(SessionPRUnknownReason.Unavailable))
            return new("Couldn’t reach GitHub", "Some pull requests couldn’t be checked.", "Retry");
        if (unknown.Contains(SessionPRUnknownReason.Unmatched))
            return new("Some branches aren’t linked", "Their chats work outside this project’s linked repository.", "Repository…");
        return null;
    }

    /// <summary>The sessions a bot filter and a search keep, tile chats left out by the caller's
    /// test. The search matches the chat's and PR's title, branch, repository, bot and "#number".</summary>
    static IEnumerable<SessionSummary> Visible(IEnumerable<SessionSummary> sessions,
        IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey,
        string? bot, string? search, Func<SessionSummary, bool>? isHiddenSession)
    {
        var words = (search ?? "").Trim();
        foreach (var s in sessions)
        {
            if (isHiddenSession?.Invoke(s) == true) continue;
            if (bot is not null && !string.Equals(s.Profile, bot, StringComparison.OrdinalIgnoreCase)) continue;
            if (words.Length > 0)
            {
                var pr = ResolvePR(s, prBySessionKey);
                var fields = new[] { s.Title, s.Branch, s.Profile, pr?.Title, pr?.Branch, pr?.Repo,
                    pr?.Number is { } n ? "#" + n : null };
                if (!fields.Any(f => f?.Contains(words, StringComparison.OrdinalIgnoreCase) == true)) continue;
            }
            yield return s;
        }
    }
}
