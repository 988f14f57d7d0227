using System;
using System.Collections.Generic;

namespace Taltedex.Core.Coding
{
    /// <summary>
    /// One PR / MR a Pulse session has emitted, in chronological (oldest-first) list order.
    /// A session may emit several PRs over its life; each carries its own url + lifecycle
    /// state so every PR can be shown and acted on independently.
    /// </summary>
    public sealed record SessionPRItem(
        SessionPRSource Source,
        SessionPRState State,
        string Repo,
        string Branch,
        int? Number,
        string Url,
        SessionPRSize? Size = null,
        SessionPRChecks? Checks = null,
        PRReviewVerdict ReviewVerdict = PRReviewVerdict.None,
        int CommentsCount = 0,
        string? Title = null,
        string? Base = null,
        IReadOnlyList<SessionPRFile>? Files = null)
    {
        /// <summary>Short label for a muted column: <c>#12</c>, else the branch, else the word.</summary>
        public string Label => Number is int n ? $"#{n}"
            : string.IsNullOrWhiteSpace(Branch) ? State.LabelWord()
            : Branch;

        /// <summary>
        /// Builds a status holding only this PR as its single list entry. An Unknown state always
        /// gets the Unavailable reason, and any other state gets none. Null Files become an empty
        /// array, so the status never carries null files. The manual flag is passed through and
        /// defaults to false.
        /// </summary>
        public SessionPRStatus ToStatus(bool manual = false) =>
            new SessionPRStatus(
                State,
                State == SessionPRState.Unknown ? SessionPRUnknownReason.Unavailable : null,
                Repo,
                Branch,
                Number,
                Url,
                manual,
                [this],
                Size,
                Checks,
                ReviewVerdict,
                CommentsCount,
                Title,
                Base,
                Files ?? Array.Empty<SessionPRFile>());
    }
}
