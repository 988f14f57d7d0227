using System.Text.Json.Nodes;

namespace Taltedex.Core.Shell;

/// <summary>Checks the walk runs over the chat actions: what the stand-in gateway recorded after a branch, and what the branched chat opened as.</summary>
public static class ChatActionsProof
{
    /// <summary>The stored id of the chat the walk branches.</summary>
    public const string TripStoredId = "20261005_090000_menus001";

    public const string TripTitle = "Trip planning";

    /// <summary>The profile the chat lives on.</summary>
    public const string TripBot = "default";

    /// <summary>Exactly one <c>session.branch</c> after the mark, carrying the expected count, and no prompt sent along with it.</summary>
    public static string Branched(JsonNode? menusState, double mark, int count)
    {
        var calls = J.Arr(menusState, "calls") ?? new JsonArray();
        // Calls at or before the mark are dropped. A call with no "at" counts as 0, so it is
        // dropped whenever the mark is 0 or more.
        var after = calls.OfType<JsonNode>().Where(c => (J.Num(c, "at") ?? 0) > mark).ToList();
        // branch_stored and create also count as branch attempts, so a wrong method is reported
        // below instead of showing up as zero calls.
        var branches = after.Where(c => J.Str(c, "method") is "session.branch" or "session.branch_stored" or "session.create").ToList();
        // Both no call and a second call fail, so a doubled click is caught.
        if (branches.Count != 1) return $"the stand-in took {branches.Count} branch calls, not 1";
        var branch = branches[0];
        if (J.Str(branch, "method") != "session.branch")
            return $"the branch went as {J.Str(branch, "method")}, not session.branch";
        // A missing or non-numeric count becomes null and never matches. A fractional count is
        // truncated, so 2.7 compares as 2.
        if ((J.Num(branch["params"], "count") is double took ? (int?)took : null) != count)
            return $"the branch's count was {J.Num(branch["params"], "count")}, not {count}";
        // Any prompt call after the mark fails, whether it came before or after the branch.
        var resent = after.FirstOrDefault(c => WalkProof.PromptMethods.Contains(J.Str(c, "method") ?? ""));
        if (resent is not null) return $"the branch also sent {J.Str(resent, "method")}";
        return null;
    }

    /// <summary>The branch opened a chat other than its parent, titled as a branch of the parent and showing the branched notice.</summary>
    public static string BranchOpened(string? storedId, string? title, string? notice, string parentId, string parentTitle)
    {
        // A null id, or the parent's own id, means no new chat opened.
        if (storedId is null || storedId == parentId) return "the branch didn't open in the chat's place";
        if (title != Taltedex.Core.Chat.ChatActionWords.BranchTitle(parentTitle))
            return $"the branch is titled {title}, not {Taltedex.Core.Chat.ChatActionWords.BranchTitle(parentTitle)}";
        // The notice must match exactly, punctuation included.
        if (notice != "Branched into a new chat.")
            return $"the notice reads {notice ?? "nothing"}, not Branched into a new chat.";
        return null;
    }

    /// <summary>The latest assistant reply's hover row, in order.</summary>
    public static readonly IReadOnlyList<string> LatestReplyRows =
    [
        "Copy", "Share…", "Select Text",
        "Regenerate", "Branch in New Chat",
    ];

    /// <summary>The reply's menu as read, each item with whether it is on: the latest reply's rows
    /// in <see cref="LatestReplyRows"/>' order, each one on; null when it reads right.</summary>
    public static string MenuReads(IReadOnlyList<(string Text, bool Enabled)> items)
    {
        // Items the menu holds beyond the reply's own rows are left out of the order.
        var rows = items.Where(i => LatestReplyRows.Contains(i.Text)).ToList();
        if (WalkProof.Order([.. rows.Select(r => r.Text)], LatestReplyRows, "the reply's menu") is { } order) return order;
        var off = rows.FirstOrDefault(r => !r.Enabled);
        return off.Text is null ? null : $"{off.Text} is off in the reply's menu";
    }

}
