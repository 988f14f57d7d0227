/*
 * Turns a session summary and its pull-request status into one view-ready card record. Build picks
 * a focused item, or falls back to the status-level values, and from it derives the badge, the
 * checks row, per-file rows, sibling rows and an ordered list of quick actions. The public wording
 * helpers (merge words, confirmation texts, bot prompts, refreshed text) are called by the action
 * builder and can also be called on their own. Nothing is stored between calls: every value comes
 * from the arguments, and passing `now` makes the "Updated …" text deterministic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Coding;

/// <summary>
/// The fully computed render model for a session's pull-request card. Every visible word and every
/// command prompt is already resolved, so the view only lays this out.
/// </summary>
public sealed record PullRequestCardModel
{
    public required string SessionKey { get; init; }

    /// <summary>Profile the card's session lives under — the chat action pins to it.</summary>
    public required string Profile { get; init; }

    /// <summary>The session's own id — the "open chat" action targets this session.</summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Comes from the focused item when one is resolved, otherwise from the status as a whole.
    /// </summary>
    public required SessionPRState State { get; init; }
    /// <summary>
    /// Set only when State is Unknown; for any other state it is null even if the status carries a
    /// reason.
    /// </summary>
    public SessionPRUnknownReason? UnknownReason { get; init; }
    public string? UnknownExplanation { get; init; }
    /// <summary>
    /// Never blank: falls back from item title to status title to session title, then to "Pull
    /// Request".
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// For example "#18 · " followed by the state's label word, or just the label word when there
    /// is no number.
    /// </summary>
    public required string BadgeLabel { get; init; }
    public string? Repo { get; init; }
    public string? Branch { get; init; }
    public string? Base { get; init; }
    public int? Number { get; init; }
    public string? Url { get; init; }
    public bool Manual { get; init; }
    public PRReviewVerdict ReviewVerdict { get; init; }
    public int CommentsCount { get; init; }
    public SessionPRSize? Size { get; init; }
    public PRVerdict? Verdict { get; init; }
    public PullRequestChecksRow? Checks { get; init; }
    public string? ChangesLabel { get; init; }
    public IReadOnlyList<PullRequestFileRow> Files { get; init; } = [];
    /// <summary>
    /// Set only when the size reports more files than there are rows, e.g. "2 more files on
    /// GitHub".
    /// </summary>
    public string? MoreFilesWords { get; init; }
    public IReadOnlyList<PullRequestActionItem> Actions { get; init; } = [];
    /// <summary>
    /// Every item except the focused one, and only when the status has more than one item.
    /// </summary>
    public IReadOnlyList<PullRequestSiblingRow> Others { get; init; } = [];
    /// <summary>
    /// Null when no refresh instant was given.
    /// </summary>
    public string? RefreshedText { get; init; }

    /// <summary>"branch → base", or just the branch when the base is unknown.</summary>
    public string BranchRoute =>
        string.IsNullOrWhiteSpace(Branch) || string.IsNullOrWhiteSpace(Base)
            ? Branch ?? ""
            : Branch + " → " + Base;

    /// <summary>
    /// Build the card model for a session + its (possibly focused) status.
    /// <paramref name="fileCommentCounts"/> is the focused PR's inline-comment count per changed
    /// file path, for the per-file badge (omit it and the badges stay at zero).
    /// </summary>
    public static PullRequestCardModel Build(
        SessionSummary session,
        SessionPRStatus status,
        PullRequestCardFocus? focus = null,
        IReadOnlyDictionary<string, int>? fileCommentCounts = null,
        DateTimeOffset? refreshedAt = null,
        DateTimeOffset? now = null)
    {
        // A Lead focus leaves focusedItem null, so the card shows the status-level fields.
        focus ??= new PullRequestCardFocus.Lead();

        // Resolve the focused item (the one Checks/Files/Verdict tell about).
        SessionPRItem? focusedItem = null;
        // Index of the item left out of the sibling list; -1 means none is left out.
        int focusedIndex = -1;
        // An Item focus whose index is out of range is treated like Lead. For example, Index 5
        // with 3 items shows status-level fields and hides item 0 from the siblings.
        if (focus is PullRequestCardFocus.Item itemFocus && itemFocus.Index >= 0 && itemFocus.Index < status.AllItems.Count)
        {
            focusedItem = status.AllItems[itemFocus.Index];
            focusedIndex = itemFocus.Index;
        }
        else if (status.AllItems.Count > 0)
        {
            // With Lead focus (or an invalid index) and at least one item, item 0 is the one
            // hidden from the siblings.
            focusedIndex = 0;
        }

        // Each field prefers the focused item. For nullable fields, a focused item whose own value
        // is null still inherits the status value, because `??` also falls back on that null.
        var state = focusedItem?.State ?? status.State;
        var repo = focusedItem?.Repo ?? status.Repo;
        var branch = focusedItem?.Branch ?? status.Branch;
        var @base = focusedItem?.Base ?? status.Base;
        var number = focusedItem?.Number ?? status.Number;
        var url = focusedItem?.Url ?? status.Url;
        var size = focusedItem?.Size ?? status.Size;
        var checks = focusedItem?.Checks ?? status.Checks;
        var review = focusedItem?.ReviewVerdict ?? status.ReviewVerdict;
        var comments = focusedItem?.CommentsCount ?? status.CommentsCount;
        // The session title is a third fallback, used when both the item and the status lack one.
        var title = focusedItem?.Title ?? status.Title ?? session.Title;
        // A focused item's file list replaces the status-wide AllFiles rather than merging with
        // it.
        var files = focusedItem?.Files ?? status.AllFiles;

        // No checks means no checks row at all, not an empty one.
        var checksRow = checks is not null ? BuildChecksRow(checks) : null;

        var fileRows = files.Select(f => BuildFileRow(f, fileCommentCounts)).ToList();

        // Size wins over the row count. Size.Files = 3 gives "3 files · " plus the formatted
        // delta; without a size, 1 row gives "1 file"; with neither, the label stays null.
        string? changesLabel = null;
        if (size is not null)
            changesLabel = $"{size.Files} {(size.Files == 1 ? "file" : "files")} · {size.FormattedDelta}";
        else if (fileRows.Count > 0)
            changesLabel = $"{fileRows.Count} {(fileRows.Count == 1 ? "file" : "files")}";

        string? moreFiles = null;
        // Needs at least one row, so an empty file list never gets an overflow line. Example:
        // size.Files 12 with 10 rows gives overflow 2.
        if (size is not null && fileRows.Count > 0 && size.Files > fileRows.Count)
        {
            var overflow = size.Files - fileRows.Count;
            moreFiles = $"{overflow} more {(overflow == 1 ? "file" : "files")} on GitHub";
        }

        var siblings = new List<PullRequestSiblingRow>();
        // A single-item status produces no siblings, whichever item is focused.
        if (status.AllItems.Count > 1)
        {
            for (var i = 0; i < status.AllItems.Count; i++)
            {
                if (i == focusedIndex)
                    continue;
                var item = status.AllItems[i];
                // The row keeps i, the item's index in AllItems, not its position in the sibling
                // list.
                siblings.Add(new PullRequestSiblingRow(i, item.Label, item.Title, item.State, PRVerdict.From(item)));
            }
        }

        var badgeLabel = number is int badgeNumber
            ? $"#{badgeNumber} · {state.LabelWord()}"
            : state.LabelWord();

        // Built from the focused values, while the manual flag always comes from the status.
        var actions = BuildActions(state, number, repo, branch, url, checks, review, status.Manual);

        return new PullRequestCardModel
        {
            SessionKey = session.Key,
            Profile = session.Profile,
            SessionId = session.Id,
            State = state,
            UnknownReason = state == SessionPRState.Unknown ? status.UnknownReason : null,
            UnknownExplanation = state == SessionPRState.Unknown ? status.UnknownExplanation : null,
            Title = string.IsNullOrWhiteSpace(title) ? "Pull Request" : title!,
            BadgeLabel = badgeLabel,
            Repo = repo,
            Branch = branch,
            Base = @base,
            Number = number,
            Url = url,
            Manual = status.Manual,
            ReviewVerdict = review,
            CommentsCount = comments,
            Size = size,
            Verdict = PRVerdict.From(checks, size),
            Checks = checksRow,
            ChangesLabel = changesLabel,
            Files = fileRows,
            MoreFilesWords = moreFiles,
            Actions = actions,
            Others = siblings,
            RefreshedText = RefreshedWords(refreshedAt, now ?? DateTimeOffset.Now),
        };
    }

    /// <summary>"Merge #18" vs "Merge PR" vs "Merge Anyway…" — never a hollow "#?".</summary>
    public static string MergeWords(int? number, SessionPRChecks? checks, PRReviewVerdict review)
    {
        // Failing checks or changes requested turn the label into "Merge Anyway…"; running checks
        // still give "Merge #18".
        if (checks?.State == SessionPRCheckState.Failed || review == PRReviewVerdict.ChangesRequested)
            return "Merge Anyway…";
        return number is null ? "Merge PR" : $"Merge #{number.Value}";
    }

    /// <summary>Title + message of the merge confirmation dialog.</summary>
    public static (string Title, string Message) MergeConfirm(int? number, SessionPRChecks? checks, PRReviewVerdict review)
    {
        // Wording differs from FixChecksPrompt, which says "this PR" when the number is missing.
        var pr = number is int n ? $"PR #{n}" : "this pull request";
        // Checked first, so a PR with failing checks and changes requested gets the failing-checks
        // dialog.
        if (checks?.State == SessionPRCheckState.Failed)
        {
            // Clamped so a Failed state with a zero count still reads "1 check is".
            var failed = Math.Max(1, checks.Failed);
            var noun = failed == 1 ? "1 check is" : $"{failed} checks are";
            return ("Merge " + pr + " with Failing Checks?",
                $"{noun} currently failing. Ask your bot to merge {pr} anyway?");
        }

        // Running checks do not make the merge risky in BuildActions, but they still get their own
        // dialog text.
        if (checks?.State == SessionPRCheckState.Running)
        {
            return ("Merge " + pr + " While Checks Run?",
                $"Checks are still running on {pr}. Ask your bot to merge once ready or immediately?");
        }

        if (review == PRReviewVerdict.ChangesRequested)
        {
            return ("Merge " + pr + " with Changes Requested?",
                $"A reviewer requested changes on {pr}. Merge anyway?");
        }

        // Every path returns a title, so the merge action always carries a confirmation.
        return ("Merge " + pr + "?", $"Ask your bot to merge {pr} into its base branch.");
    }

    /// <summary>The visible "Ask Bot to Fix CI" prompt — names the failed checks.</summary>
    public static string FixChecksPrompt(int? number, SessionPRChecks checks)
    {
        // Names at most five failing runs, in the order of Runs. The caller must pass non-null
        // checks; BuildActions does so only when the state is Failed.
        var failed = checks.Runs.Where(r => r.State == SessionPRCheckState.Failed).Select(r => r.Name).Take(5).ToList();
        var pr = number is int n ? $"PR #{n}" : "this PR";
        // When no single run is marked Failed, the generic prompt without names is used.
        if (failed.Count > 0)
            return $"Fix the failing CI checks on {pr} ({string.Join(", ", failed)}) and push the fix.";
        return $"Investigate and fix the failing CI checks on {pr} and push the fix.";
    }

    /// <summary>The visible "Ask Bot to Fix Review" prompt — names the PR when known.</summary>
    public static string FixReviewPrompt(int? number)
    {
        // Without a number the prompt speaks of the branch instead of a PR.
        var pr = number is int n ? $"PR #{n}" : null;
        return pr is null
            ? "Address the review feedback on this branch and summarize what changed."
            : $"Address the review feedback on {pr}, update the branch, and summarize what changed.";
    }

    /// <summary>The visible "Checkout Branch" prompt — branch name when known, else the PR number.</summary>
    public static string CheckoutPrompt(string? branch, int? number)
    {
        // The branch name takes precedence over the PR number.
        if (!string.IsNullOrWhiteSpace(branch))
            return $"Check out branch `{branch}` locally and show git status.";
        return number is int n
            ? $"Check out PR #{n} locally and show git status."
            : "Check out this pull request branch locally.";
    }

    /// <summary>Relative "Updated …" words from a wall-clock instant, measured against <paramref name="now"/>.</summary>
    public static string? RefreshedWords(DateTimeOffset? refreshedAt, DateTimeOffset now)
    {
        if (refreshedAt is null)
            return null;
        // A refresh instant later than `now` gives a negative span, which falls under 45 seconds
        // and reads "just now".
        var span = now - refreshedAt.Value;
        if (span.TotalSeconds < 45)
            return "Updated just now";
        // Math.Round rounds half to even: 150 s is 2.5 minutes and gives "2m ago". A span of 59.6
        // minutes passes this check and rounds to "60m ago".
        if (span.TotalMinutes < 60)
            return $"Updated {(int)Math.Round(span.TotalMinutes)}m ago";
        // Likewise 23.7 hours shows "24h ago" instead of "1d ago".
        if (span.TotalHours < 24)
            return $"Updated {(int)Math.Round(span.TotalHours)}h ago";
        return $"Updated {(int)Math.Round(span.TotalDays)}d ago";
    }

    // === Construction internals ============================================================

    private static PullRequestChecksRow BuildChecksRow(SessionPRChecks checks)
    {
        // Failed with a count of 0 or 1 reads "1 check failing"; a zero Running or Passed count
        // falls back to the bare "Checks running" or "Checks passed"; any other state reads
        // "Checks".
        var label = checks.State switch
        {
            SessionPRCheckState.Failed => Math.Max(1, checks.Failed) == 1 ? "1 check failing" : $"{checks.Failed} checks failing",
            SessionPRCheckState.Running => checks.Running > 0
                ? $"{checks.Running} running · {checks.Passed} passed"
                : "Checks running",
            SessionPRCheckState.Passed => checks.Passed > 0 ? $"{checks.Passed} " + (checks.Passed == 1 ? "check" : "checks") + " passed" : "Checks passed",
            _ => "Checks",
        };
        // The individual runs are passed through unchanged for the view to list.
        return new PullRequestChecksRow(label, checks.State, checks.Runs);
    }

    // `commentCounts` is keyed by the changed file's path; a file without an entry gets zero.
    private static PullRequestFileRow BuildFileRow(SessionPRFile file, IReadOnlyDictionary<string, int>? commentCounts)
    {
        // "src/app/main.cs" gives filename "main.cs" and folder "src/app". "/readme" has its slash
        // at 0, so the folder is "" and the filename "readme". A path with no slash keeps itself
        // as the filename.
        var slash = file.Path.LastIndexOf('/');
        var filename = slash < 0 ? file.Path : file.Path[(slash + 1)..];
        var folder = slash > 0 ? file.Path[..slash] : "";
        // Order matters: Binary wins even when a patch exists, then a non-empty patch, then
        // PatchCut, and otherwise NoPatch.
        var body = file.Binary
            ? PullRequestFileBodyKind.Binary
            : !string.IsNullOrEmpty(file.Patch)
                ? PullRequestFileBodyKind.Text
                : file.PatchCut
                    ? PullRequestFileBodyKind.PatchCut
                    : PullRequestFileBodyKind.NoPatch;
        // Looks up the exact path under the dictionary's own comparer; a missing map or entry
        // gives 0.
        var comments = commentCounts is not null && commentCounts.TryGetValue(file.Path, out var n) ? n : 0;
        return new PullRequestFileRow(file.Path, filename, folder, file.Additions, file.Deletions, body, file.Patch, file.PatchCut, comments);
    }

    /// <summary>
    /// Actions come out in a fixed order: fix prompts, merge, approve, request changes (Open only),
    /// checkout, open on GitHub, open chat, then mark closed or reopen. In the Open state exactly
    /// one action is Primary, and a Draft gets a Primary only when CI is failing.
    /// </summary>
    private static IReadOnlyList<PullRequestActionItem> BuildActions(
        SessionPRState state,
        int? number,
        string? repo,
        string? branch,
        string? url,
        SessionPRChecks? checks,
        PRReviewVerdict review,
        bool manual)
    {
        var items = new List<PullRequestActionItem>();
        var pr = number is int n ? $"PR #{n}" : "this pull request";
        // Appended to merge, approve and request-changes prompts, e.g. " in " followed by the repo
        // name.
        var repoSuffix = !string.IsNullOrWhiteSpace(repo) ? " in " + repo : "";

        if (state == SessionPRState.Open)
        {
            if (checks?.State == SessionPRCheckState.Failed)
            {
                items.Add(new PullRequestActionItem(PullRequestQuickAction.AskBotToFixCI, "Ask Bot to Fix CI",
                    Primary: true, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null,
                    BotPrompt: FixChecksPrompt(number, checks)));
            }
            if (review == PRReviewVerdict.ChangesRequested)
            {
                // Primary only when the CI fix is absent, so the two fix actions never both claim
                // Primary.
                items.Add(new PullRequestActionItem(PullRequestQuickAction.AskBotToFixReview, "Ask Bot to Fix Review",
                    Primary: checks?.State != SessionPRCheckState.Failed, Destructive: false, ConfirmationTitle: null,
                    ConfirmationMessage: null, BotPrompt: FixReviewPrompt(number)));
            }

            // Merge is named by its consequence and asks for confirmation when it is risky.
            var (confirmTitle, confirmMessage) = MergeConfirm(number, checks, review);
            // Only failing checks or changes requested make the merge risky, which turns it from
            // Primary into Destructive.
            var riskyMerge = checks?.State == SessionPRCheckState.Failed
                || review == PRReviewVerdict.ChangesRequested;
            items.Add(new PullRequestActionItem(
                PullRequestQuickAction.Merge,
                MergeWords(number, checks, review),
                Primary: !riskyMerge,
                Destructive: riskyMerge,
                ConfirmationTitle: confirmTitle,
                ConfirmationMessage: confirmMessage,
                BotPrompt: "Merge " + pr + repoSuffix + "."));

            // Approve and Request Changes carry no confirmation; they only send a bot prompt.
            items.Add(new PullRequestActionItem(PullRequestQuickAction.Approve, "Approve",
                Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null,
                BotPrompt: "Submit an approval review on " + pr + repoSuffix + "."));
            items.Add(new PullRequestActionItem(PullRequestQuickAction.RequestChanges, "Request Changes",
                Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null,
                BotPrompt: "Request changes on " + pr + repoSuffix + " with the inline review notes."));
        }
        else if (state == SessionPRState.Draft && checks?.State == SessionPRCheckState.Failed)
        {
            // A draft offers no merge or review actions, only the CI fix when checks fail.
            items.Add(new PullRequestActionItem(PullRequestQuickAction.AskBotToFixCI, "Ask Bot to Fix CI",
                Primary: true, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null,
                BotPrompt: FixChecksPrompt(number, checks)));
        }

        // Needs a branch or a number so that CheckoutPrompt has something concrete to name.
        if (!string.IsNullOrWhiteSpace(branch) || number is not null)
        {
            items.Add(new PullRequestActionItem(PullRequestQuickAction.Checkout, "Checkout Branch",
                Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null,
                BotPrompt: CheckoutPrompt(branch, number)));
        }

        // Carries no bot prompt; the view acts on Url directly.
        if (!string.IsNullOrEmpty(url))
        {
            items.Add(new PullRequestActionItem(PullRequestQuickAction.OpenInBrowser, "Open on GitHub",
                Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null, BotPrompt: null));
        }

        // Added in every state.
        items.Add(new PullRequestActionItem(PullRequestQuickAction.OpenChat, "Open Chat",
            Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null, BotPrompt: null));

        if (state is SessionPRState.Open or SessionPRState.Draft or SessionPRState.Unknown)
        {
            // Marked Destructive, yet it has no confirmation text in the model.
            items.Add(new PullRequestActionItem(PullRequestQuickAction.MarkClosed, "Mark Closed",
                Primary: false, Destructive: true, ConfirmationTitle: null, ConfirmationMessage: null, BotPrompt: null));
        }
        else if (manual && state == SessionPRState.Closed)
        {
            // Offered only for closed statuses set by hand; merged or fetched closed statuses get
            // neither this nor Mark Closed.
            items.Add(new PullRequestActionItem(PullRequestQuickAction.Reopen, "Reopen Status",
                Primary: false, Destructive: false, ConfirmationTitle: null, ConfirmationMessage: null, BotPrompt: null));
        }

        // Returned as a List, so the view reads the items in the order they were added.
        return items;
    }
}
