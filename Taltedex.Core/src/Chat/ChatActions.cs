using System.Text.Json.Nodes;
using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;
namespace Taltedex.Core.Chat;

/// <summary>
/// The two ids of the new chat a branch creates.
/// </summary>
public sealed record ChatBranchResult(string StoredId, string RuntimeId);

// Words the chat screen and its sheets share.
public static class ChatActionWords
{
    public const string Branching = "Branching…";
    public const string Branched = "Branched into a new chat.";
    public const string BranchFailed = "Couldn’t Branch Chat";

    public const string StopBeforeBranch = "Stop the current reply before branching from it.";
    public const string NotInChat = "This message isn't in the chat anymore.";
    public const string NotSaved = "This message isn't saved on your gateway yet.";
    public const string NothingToBranch = "Nothing to branch — send a message first.";
    public const string BranchShape = "Taltedex answered the branch in a shape this app doesn't read.";

    public const string Loading = "This chat is still loading. Try again when it is ready.";
    public const string WaitForReply = "Wait for the reply to finish.";
    public const string Offline = "Offline";

    /// <summary>
    /// A null or whitespace-only parent gives plain "Branch". Otherwise the parent is trimmed, so "
    /// Trip plans " gives "Branch of Trip plans".
    /// </summary>
    public static string BranchTitle(string parent)
    {
        string t = parent?.Trim();
        return string.IsNullOrEmpty(t) ? "Branch" : "Branch of " + t;
    }

    public const string CantRegenerate = "This reply can’t be regenerated.";
    public const string RegenerateFailed = "Couldn’t Regenerate";
    public const string RegenerateTitle = "Replace This Reply?";
    public const string RegenerateMessage = "The prompt runs again, and a new reply takes this one’s place.";
    public const string RegenerateButton = "Regenerate";
    public const string Cancel = "Cancel";

    public const string RewindTitle = "Rewind to Here?";
    public const string RewindMessage =
        "Everything after this message is removed from the chat, and it runs again from here.";
    public const string RewindButton = "Rewind and Rerun";
    public const string CantRewind = "This message can’t be rewound to.";
    public const string RewindFailed = "Couldn’t Rewind";

    public const string EditingTitle = "Editing Message";
    public const string EditingNote = "Later messages will be removed";
    public const string CancelEditing = "Cancel Editing";
    public const string EditTitle = "Send Edit?";
    public const string EditMessage =
        "Everything after this message is removed from the chat, and it runs again from your edit.";
    public const string EditButton = "Send and Rerun";
    public const string CantEdit = "This message can’t be edited anymore.";
    public const string EditFailed = "Couldn’t Edit Message";
    public const string NotAccepted = "Taltedex didn't accept the change.";

    // Ids for the reply's menu entries.
    public const string RegenerateReplyId = "chat.regenerate-reply";
    public const string ReplyMoreId = "chat.reply-more";
    public const string MoreLabel = "More";

    // Row ids inside the reply's More menu.
    public static string ReplyMoreRowId(MessageMenuItem id) => "reply-more." + id switch
    {
        MessageMenuItem.SelectText => "select",
        MessageMenuItem.Share => "share",
        MessageMenuItem.Branch => "branch",
        _ => id.ToString().ToLowerInvariant()
    };
}

// The bits of the rewind exchange that are plain data, so a test can pin them without a
// gateway: the params the sheet sends and the map the result hands back (gateway id to
// new local id, null when the value isn't a finite number).
public static class RewindParams
{
    /// <summary>
    /// Distinct sends each survivor once, in order of first appearance. Both confirm flags are
    /// always true, so an empty survivor list is still sent as a confirmed truncate.
    /// </summary>
    public static JsonObject Make(long beforeRowId, IEnumerable<long> loadedRowIds)
    {
        JsonArray survivors = new();
        foreach (long id in loadedRowIds.Distinct()) survivors.Add(id);
        return new JsonObject
        {
            ["truncate_before_row_id"] = beforeRowId,
            ["confirm_truncate"] = true,
            ["confirm_empty_truncate"] = true,
            ["rebind_survivor_row_ids"] = survivors,
        };
    }

    public static IReadOnlyDictionary<long, long?> SurvivorMap(JsonNode result)
    {
        Dictionary<long, long?> map = new();
        // A null result, a missing map or a map that isn't an object all give an empty map.
        if (result?["survivor_row_id_map"] is not JsonObject obj) return map;
        foreach ((string key, JsonNode val) in obj)
            if (long.TryParse(key,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long gatewayId))
                map[gatewayId] = val is JsonValue v && v.TryGetValue<double>(out double d) && double.IsFinite(d) ? (long)d : null;
        return map;
    }

    // The number of user and assistant messages with blocks, from the start through the
    // given message. Null when that message isn't loaded.
    public static int? BranchCount(string messageId, IReadOnlyList<ChatMessage> messages)
    {
        // The first message with this id is the one counted through.
        int through = -1;
        for (int i = 0; i < messages.Count; i++)
            if (messages[i].Id == messageId) { through = i; break; }
        if (through < 0) return null;
        // The count includes the given message. For user, assistant, system, user (all with
        // blocks), counting through the last gives 3.
        return messages.Take(through + 1).Count(m => m.Role is Role.User or Role.Assistant
            && MessageMenu.Blocks(m).Length > 0);
    }
}

public static class ChatActionRules
{
    /// <summary>
    /// Only a settled, saved (positive RowId) user message with non-blank text and no attachments.
    /// A null RowId fails the pattern.
    /// </summary>
    public static bool CanRewind(ChatMessage m) =>
        m.Role == Role.User && !m.IsPending && m.Error is null
        && m.RowId is > 0
        && !m.Attachments.Any()
        && m.Text.Trim().Length > 0;

    // The index of the user message above the latest reply; null when there is none.
    public static int? RegeneratePrompt(IReadOnlyList<ChatMessage> messages)
    {
        // With no assistant message, answer stays -1, the second loop never runs, and the result
        // is null. User messages after the latest reply are never picked.
        int answer = -1;
        for (int i = messages.Count - 1; i >= 0; i--)
            if (messages[i].Role == Role.Assistant) { answer = i; break; }
        for (int i = answer - 1; i >= 0; i--)
            if (messages[i].Role == Role.User) return i;
        return null;
    }

    /// <summary>
    /// Only later user messages count; trailing assistant replies don't. An id that isn't loaded
    /// gives false.
    /// </summary>
    public static bool HasLaterMessages(IReadOnlyList<ChatMessage> messages, string messageId)
    {
        for (int i = 0; i < messages.Count; i++)
            if (messages[i].Id == messageId) return messages.Skip(i + 1).Any(m => m.Role == Role.User);
        return false;
    }

    /// <summary>
    /// Null when there is no assistant message.
    /// </summary>
    public static string LatestReplyId(IReadOnlyList<ChatMessage> messages) =>
        messages.LastOrDefault(m => m.Role == Role.Assistant)?.Id;

    // null => regenerate is allowed. A running reply or being offline blocks it.
    public static string RegenerateBlocked(bool running, bool offline) =>
        running ? ChatActionWords.WaitForReply : offline ? ChatActionWords.Offline : null;

    // The rows of the reply's More menu. Branch is disabled with a reason while a reply
    // is running or while offline.
    public static IReadOnlyList<MessageMenuRow> ReplyMore(bool running, bool offline) => new[]
    {
        new MessageMenuRow(MessageMenuItem.Share, "Share…"),
        new MessageMenuRow(MessageMenuItem.SelectText, "Select Text"),
        running ? new MessageMenuRow(
                    MessageMenuItem.Branch, "Branch in New Chat", Disabled: true, Subtitle: "Still Replying")
              : offline ? new MessageMenuRow(
                    MessageMenuItem.Branch, "Branch in New Chat", Disabled: true, Subtitle: "Offline")
              : new MessageMenuRow(MessageMenuItem.Branch, "Branch in New Chat"),
    };

    // null => keep the message as it is. Whitespace-only can't be saved, and an unchanged
    // save must not rerun the conversation.
    public static string EditedText(ChatMessage original, string typed)
    {
        // Both sides are trimmed, so edits that only change surrounding whitespace count as
        // unchanged. For "Hi" typed as " Hi  " the result is null. Otherwise the trimmed text is
        // returned.
        string text = typed.Trim();
        return text.Length == 0 || text == original.Text.Trim() ? null : text;
    }
}
