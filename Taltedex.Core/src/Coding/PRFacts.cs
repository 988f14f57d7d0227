using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Coding;

public static class PRFacts
{
    // Defensive caps, so a misbehaving sender can't blow out a
    // session card or the wire.
    public const int TitleLimit = 200;
    public const int RunLimit = 30;
    public const int RunNameLimit = 120;
    public const int FileLimit = 50;
    public const int PatchLimit = 20_000;

    /// <summary>Decode the `pr` object of a `session_pr` frame. Tolerant
    /// of unknown enum raws (left `none`) and of missing counts, so a
    /// frame arriving while a probe is still loading is a valid
    /// placeholder rather than a parse failure.</summary>
    public static SessionPRStatus ParseStatus(JsonNode? node)
    {
        // A non-object yields an empty placeholder (None state, None review, zero comments)
        // instead of throwing.
        if (node is not JsonObject)
            return new SessionPRStatus(
                SessionPRState.None,
                null,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                PRReviewVerdict.None,
                0,
                null,
                null,
                null);

        var state = ParseState(J.Str(node, "state"));
        // The reason is read only for an Unknown state and is null otherwise. A missing or
        // unrecognized reason reads as Unavailable.
        var unknownReason = state == SessionPRState.Unknown
            ? ParseUnknownReason(J.Str(node, "reason") ?? J.Str(node, "unknown_reason"))
            : (SessionPRUnknownReason?)null;

        var items = ParseItems(J.Arr(node, "items"));
        var size = ParseSize(J.Obj(node, "size"));
        var checks = ParseChecks(J.Obj(node, "checks"));
        var files = ParseFiles(J.Arr(node, "files"));

        var url = ValidGitHubPullUrl(J.Str(node, "url"));

        // Zero or negative numbers become null, so only a positive PR number is kept.
        int? number = J.Int(node, "number") is > 0 and var n ? (int)n : null;

        // Alias keys are tried in order and the first present wins. A negative count is clamped to
        // 0 below.
        var comments = J.Int(node, "comments") ?? J.Int(node, "comments_count") ?? 0;

        // The review decision is also read through aliases, with review_decision taking precedence
        // over review_verdict and review.
        return new SessionPRStatus(
            State: state,
            UnknownReason: unknownReason,
            Repo: Clean(J.Str(node, "repo"), 160),
            Branch: Clean(J.Str(node, "branch"), TitleLimit),
            Number: number,
            Url: url,
            Manual: J.Bool(node, "manual") ?? false,
            Items: items,
            Size: size,
            Checks: checks,
            ReviewVerdict: ParseReviewVerdict(J.Str(node, "review_decision") ?? J.Str(node, "review_verdict") ?? J.Str(node, "review")),
            CommentsCount: (int)System.Math.Max(0, comments),
            Title: Clean(J.Str(node, "title"), TitleLimit),
            Base: Clean(J.Str(node, "base"), RunNameLimit),
            Files: files);
    }

    /// Decode `pr.items`. Missing/absent gives an empty list, which is
    /// a valid "no linked work" answer.
    public static IReadOnlyList<SessionPRItem> ParseItems(JsonArray? arr)
    {
        // Non-object entries are dropped silently, so the list can be shorter than the array.
        if (arr is null) return Array.Empty<SessionPRItem>();
        var list = new List<SessionPRItem>();
        foreach (var raw in arr)
        {
            var item = ParseItem(raw);
            if (item is not null) list.Add(item);
        }
        return list;
    }

    /// Decode a single `pr.items[]` item, tolerating unknown source/
    /// state raws (left as `github` / `none`). Missing counts read
    /// as zero. Returns null only for a non-object container.
    public static SessionPRItem? ParseItem(JsonNode? node)
    {
        if (node is not JsonObject) return null;

        // Only "git" (any case) maps to Git. Anything else, including a missing source, reads as
        // Github.
        var src = string.Equals(J.Str(node, "source"), "git", StringComparison.OrdinalIgnoreCase)
            ? SessionPRSource.Git
            : SessionPRSource.Github;
        var state = ParseState(J.Str(node, "state"));

        int? number = J.Int(node, "number") is > 0 and var n ? (int)n : null;
        var comments = J.Int(node, "comments") ?? J.Int(node, "comments_count") ?? 0;
        return new SessionPRItem(
            src,
            state,
            Clean(J.Str(node, "repo"), 160),
            Clean(J.Str(node, "branch"), TitleLimit),
            number,
            ValidGitHubPullUrl(J.Str(node, "url")),
            ParseSize(J.Obj(node, "size")),
            ParseChecks(J.Obj(node, "checks")),
            ParseReviewVerdict(J.Str(node, "review_decision") ?? J.Str(node, "review_verdict") ?? J.Str(node, "review")),
            (int)System.Math.Max(0, comments),
            Title: Clean(J.Str(node, "title"), TitleLimit),
            Base: Clean(J.Str(node, "base"), RunNameLimit),
            Files: ParseFiles(J.Arr(node, "files")));
    }

    /// Decode `pr.size`. Null if `obj` is missing or carries no
    /// size numbers, missing slots read as zero.
    public static SessionPRSize? ParseSize(JsonObject? obj)
    {
        if (obj is null) return null;
        var files = (int)System.Math.Max(0, J.Int(obj, "files") ?? 0);
        var additions = (int)System.Math.Max(0, J.Int(obj, "additions") ?? 0);
        var deletions = (int)System.Math.Max(0, J.Int(obj, "deletions") ?? 0);
        // A size is rejected only when all three keys are absent. Keys present with zero values
        // still give a size of 0/0/0.
        if (files == 0 && additions == 0 && deletions == 0
            && J.Get(obj, "files") is null && J.Get(obj, "additions") is null && J.Get(obj, "deletions") is null)
            return null;
        return new SessionPRSize(files, additions, deletions);
    }

    /// Decode `pr.checks`. Null if `obj` is missing or carries no
    /// state enum; missing inner numbers fall back on counting
    /// the runs array of whatever valid run objects survived.
    public static SessionPRChecks? ParseChecks(JsonObject? obj)
    {
        if (obj is null) return null;
        // Trimmed and lowercased, so " SUCCESS " matches "success". An unrecognized top-level
        // state drops the whole checks object.
        var rawState = J.Str(obj, "state")?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(rawState)) return null;

        SessionPRCheckState? state = rawState switch
        {
            "passed" or "success" => SessionPRCheckState.Passed,
            "failed" or "failure" or "error" => SessionPRCheckState.Failed,
            "queued" or "running" or "pending" or "in_progress" => SessionPRCheckState.Running,
            _ => null,
        };
        if (state is null) return null;

        var runs = new List<SessionPRCheckRun>();
        var runsArr = J.Arr(obj, "runs");
        if (runsArr is not null)
        {
            foreach (var raw in runsArr)
            {
                // The cap counts accepted runs, not raw entries, so skipped entries do not use up
                // slots.
                if (runs.Count >= RunLimit) break;
                if (raw is not JsonObject rc) continue;
                var name = Clean(J.Str(rc, "name"), RunNameLimit);
                if (name is null) continue;
                var rs = J.Str(rc, "state")?.Trim().ToLowerInvariant();
                // Unlike the top-level state, an unrecognized or missing run state is kept and
                // reads as Running.
                SessionPRCheckState rState = rs switch
                {
                    "passed" or "success" => SessionPRCheckState.Passed,
                    "failed" or "failure" or "error" => SessionPRCheckState.Failed,
                    _ => SessionPRCheckState.Running,
                };
                runs.Add(new SessionPRCheckRun(name, rState, ValidCheckRunUrl(J.Str(rc, "url")), Clean(J.Str(rc, "summary"), 240)));
            }
        }

        // Explicit counts win. Otherwise counts come from the surviving runs, so they never exceed
        // RunLimit (30).
        var passed = (int)System.Math.Max(0L, J.Int(obj, "passed") ?? runs.Count(x => x.State == SessionPRCheckState.Passed));
        var failed = (int)System.Math.Max(0L, J.Int(obj, "failed") ?? runs.Count(x => x.State == SessionPRCheckState.Failed));
        var running = (int)System.Math.Max(0L, J.Int(obj, "running") ?? runs.Count(x => x.State == SessionPRCheckState.Running));

        return new SessionPRChecks(state.Value, passed, failed, running, runs);
    }

    public static IReadOnlyList<SessionPRFile> ParseFiles(JsonArray? arr)
    {
        if (arr is null) return Array.Empty<SessionPRFile>();
        var list = new List<SessionPRFile>();
        foreach (var raw in arr)
        {
            // Like runs, the cap counts kept files, and entries without a usable path are skipped.
            if (list.Count >= FileLimit) break;
            if (raw is not JsonObject o) continue;
            var path = Clean(J.Str(o, "path"), 400);
            if (path is null) continue;
            var binary = J.Bool(o, "binary") ?? false;
            // Binary files never carry a patch, even if the sender supplied one.
            string? patch = binary ? null : J.Str(o, "patch");
            bool cut = J.Bool(o, "patch_cut") ?? J.Bool(o, "patchCut") ?? false;
            // The sender's cut flag is kept, and truncation forces it true. For example, a
            // 25,000-char patch keeps its first 20,000 chars with PatchCut set.
            if (patch is not null && patch.Length > PatchLimit)
            {
                patch = patch[..PatchLimit];
                cut = true;
            }
            list.Add(new SessionPRFile(
                path,
                (int)System.Math.Max(0L, J.Int(o, "additions") ?? 0L),
                (int)System.Math.Max(0L, J.Int(o, "deletions") ?? 0L),
                Binary: binary,
                Patch: string.IsNullOrEmpty(patch) ? null : patch,
                PatchCut: cut));
        }
        return list;
    }

    /// Tolerant decode: any unrecognized raw (or a stray `checking`)
    /// reads as `none`, so a frame from a newer taltedex never
    /// hard-fails here.
    public static SessionPRState ParseState(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "draft" => SessionPRState.Draft,
        "open" => SessionPRState.Open,
        "merged" => SessionPRState.Merged,
        "closed" => SessionPRState.Closed,
        "unknown" => SessionPRState.Unknown,
        _ => SessionPRState.None,
    };

    public static SessionPRUnknownReason ParseUnknownReason(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "checking" => SessionPRUnknownReason.Checking,
        "unsupported" => SessionPRUnknownReason.Unsupported,
        "unmatched" => SessionPRUnknownReason.Unmatched,
        _ => SessionPRUnknownReason.Unavailable,
    };

    /// Tolerant decode of the review decision; anything unrecognized
    /// reads as `none`.
    public static PRReviewVerdict ParseReviewVerdict(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "approved" => PRReviewVerdict.Approved,
        "changes_requested" or "changes-requested" or "changes requested" => PRReviewVerdict.ChangesRequested,
        "review_required" or "review-required" or "review required" => PRReviewVerdict.ReviewRequired,
        "commented" => PRReviewVerdict.Commented,
        _ => PRReviewVerdict.None,
    };

    /// Accept only plausible GitHub URLs: https on github.com with a
    /// pull/commit/tree/compare path, rejecting schemeless, non-https
    /// and other-host values.
    public static string? ValidGitHubPullUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.Equals(u.Host, "github.com", StringComparison.OrdinalIgnoreCase)) return null;
        // For example, /owner/repo/pull/42 splits into four segments, and the third ("pull") must
        // be one of the four accepted kinds.
        var parts = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4) return null;
        var tree = parts[2];
        if (tree != "pull" && tree != "commit" && tree != "tree" && tree != "compare") return null;
        return u.AbsoluteUri;
    }

    /// Same gate as ValidGitHubPullUrl, minus the github.com pinning: check
    /// runs point at any CI, so the host only has to be a plain https
    /// destination, never a loopback one.
    public static string? ValidCheckRunUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
        if (string.IsNullOrEmpty(u.Host)) return null;
        // Non-loopback hosts pass without any GitHub pinning.
        if (u.IsLoopback) return null;
        return u.AbsoluteUri;
    }

    /// <summary>
    /// Trims before measuring, so whitespace-only input becomes null. For example, a 250-char title
    /// keeps its first 200 chars.
    /// </summary>
    private static string? Clean(string? raw, int limit)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        return s.Length <= limit ? s : s[..limit];
    }
}
