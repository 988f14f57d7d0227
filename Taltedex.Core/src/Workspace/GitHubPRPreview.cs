/*
 * Reads a pull request preview from a JSON object, filling missing owner, repo and number from
 * caller fallbacks and trying alternate key spellings for other fields.
 */
using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Workspace;

public sealed record GitHubPRPreview(
    string Owner,
    string Repo,
    int Number,
    string Title,
    string State,
    bool Draft,
    bool Merged,
    string Url,
    string Author,
    string HeadBranch,
    string BaseBranch,
    int? Additions,
    int? Deletions,
    int? ChangedFiles,
    string? ReviewDecision)
{
    public static GitHubPRPreview? Read(JsonNode? node, string fallbackOwner = "", string fallbackRepo = "", int fallbackNumber = 0)
    {
        if (node is not JsonObject o) return null;
        var number = (int)(J.Int(o, "number") ?? fallbackNumber);
        var owner = J.Text(o, "owner") ?? fallbackOwner;
        var repo = J.Text(o, "repo") ?? fallbackRepo;
        var title = J.Text(o, "title") ?? "";
        // An object with neither a positive number nor a title is rejected, so number 0 with an
        // empty title yields null.
        if (number <= 0 && title.Length == 0) return null;
        var state = J.Text(o, "state") ?? "open";
        // Merged defaults to whether state reads "merged" in any case; author may come from a
        // nested author object's login; additions, deletions and changed files stay null when
        // absent.
        return new(
            owner,
            repo,
            number,
            title,
            state,
            J.Bool(o, "draft") ?? J.Bool(o, "is_draft") ?? false,
            J.Bool(o, "merged") ?? state.Equals("merged", StringComparison.OrdinalIgnoreCase),
            J.Text(o, "url") ?? J.Text(o, "html_url"),
            J.Text(o, "author") ?? J.Text(J.Obj(o, "author"), "login"),
            J.Text(o, "head_branch") ?? J.Text(o, "head"),
            J.Text(o, "base_branch") ?? J.Text(o, "base"),
            J.Int(o, "additions") is { } a ? (int)a : null,
            J.Int(o, "deletions") is { } d ? (int)d : null,
            J.Int(o, "changed_files") is { } f ? (int)f : null,
            J.Text(o, "review_decision") ?? J.Text(o, "reviewDecision"));
    }
}
