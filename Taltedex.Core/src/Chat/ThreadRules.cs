using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

public static class ThreadRules
{
    // How long a thread that took a message while the chat was busy keeps taking the next busy send
    // without new activity.
    public static readonly TimeSpan BusyThreadTtl = TimeSpan.FromMinutes(15);

    public static readonly TimeSpan BusyOwnerGrace = TimeSpan.FromMilliseconds(1500);

    public const string DefaultTitle = "Thread";

    private static readonly Regex InheritedBotChatPattern = new(
        @"^bot chat(?:\s+#\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public const string BusyNotice = "This chat is busy, so your message went into a thread.";

    /// <summary>
    /// Prefers the newest message that is not a system message, not still streaming and not the one
    /// left out. If every candidate is streaming, it falls back to allowing streaming ones. It
    /// returns null only when nothing but system messages (or nothing at all) remains.
    /// </summary>
    public static ChatMessage? BusyAnchor(IReadOnlyList<ChatMessage> messages, string? leavingOutLocalId) =>
        messages.LastOrDefault(m => m.Id != leavingOutLocalId && m.Role != Role.System && !m.IsStreaming)
        ?? messages.LastOrDefault(m => m.Id != leavingOutLocalId && m.Role != Role.System);

    public static bool TakesNextBusySend(
        int? heldAt, int accepted, bool reachable, bool problem, bool mainIdleSinceHold,
        DateTimeOffset lastActivity, DateTimeOffset now, TimeSpan? ttl = null)
    {
        // The thread keeps the next busy send only if its hold was placed at the currently
        // accepted send and it is reachable and error-free. The main chat must also not have gone
        // idle in between.
        if (heldAt != accepted || !reachable || problem || mainIdleSinceHold) return false;
        // The bound is inclusive. With the 15-minute default, activity exactly 15 minutes ago
        // still qualifies; 15 minutes and one second does not.
        return now - lastActivity <= (ttl ?? BusyThreadTtl);
    }

    // The main chat's own "… is back in the main chat." line.
    public static string BackInMainNotice(string? botName)
    {
        var bot = botName?.Trim();
        return (string.IsNullOrWhiteSpace(bot) ? "The bot" : bot) + " is back in the main chat.";
    }

    // The wording of the banner that announces a thread took the message.
    //
    //   • "Replying in Thread" — the active thread has a real title and is continued.
    //   • "Sending to Thread" — otherwise; the detail names why the main chat is busy.
    public static ThreadBusyBanner ProactiveBanner(
        string? activeTitle,
        string? threadKey,
        OwnerWaitKind reason = OwnerWaitKind.RunningReply,
        string? messagingApp = null)
    {
        // The generic "Thread" title counts as untitled, so the banner never says Continuing
        // “Thread”.
        var title = string.IsNullOrWhiteSpace(activeTitle) || activeTitle.Trim() == DefaultTitle
            ? null
            : activeTitle.Trim();

        if (title is not null)
        {
            return new ThreadBusyBanner(
                Title: "Replying in Thread",
                Note: "Continuing “" + title + "”",
                ThreadKey: threadKey);
        }

        var detail = reason switch
        {
            OwnerWaitKind.BackgroundTask => "Busy with a background task",
            OwnerWaitKind.MessagingTurn => string.IsNullOrWhiteSpace(messagingApp)
                ? "Busy with a messaging turn"
                : "Busy with a " + messagingApp + " message",
            OwnerWaitKind.OtherWindow => "Busy in another window",
            _ => "Busy in the main chat",
        };

        return new ThreadBusyBanner(
            Title: "Sending to Thread",
            Note: detail,
            ThreadKey: threadKey);
    }

    /// <summary>
    /// Lookup order: the exact anchor message id, then the exact row id, then the last captured row
    /// at or before it, and finally the last user message sent no later than the thread's start.
    /// </summary>
    public static int? AnchorIndex(ChatThread thread, IReadOnlyList<ChatMessage> messages)
    {
        if (!string.IsNullOrEmpty(thread.AnchorMessageId))
        {
            for (var i = messages.Count - 1; i >= 0; i--)
            {
                if (messages[i].Id == thread.AnchorMessageId) return i;
            }
        }

        if (thread.AnchorRow is { } rowId)
        {
            for (var i = messages.Count - 1; i >= 0; i--)
            {
                if (messages[i].RowId == rowId) return i;
            }

            // Only messages that carry a row id take part in this step.
            int? lastAtOrBefore = null;
            var anyCaptured = false;
            for (var i = 0; i < messages.Count; i++)
            {
                if (messages[i].RowId is not { } id) continue;
                anyCaptured = true;
                if (id <= rowId) lastAtOrBefore = i;
            }

            // Once any message has a row id, this answer stands even when it is null. That happens
            // when every row is after the anchor. The timestamp fallback runs only when no message
            // has a row.
            if (lastAtOrBefore is not null || anyCaptured) return lastAtOrBefore;
        }

        int? last = null;
        for (var i = 0; i < messages.Count; i++)
        {
            if (messages[i].Role != Role.User) continue;
            if (messages[i].Timestamp is not { } ts) continue;
            // Assumes messages are in time order. User messages without a timestamp are skipped
            // rather than ending the scan.
            if (ts > thread.StartedAt) break;
            last = i;
        }
        return last;
    }

    public static bool IsOpen(ChatThread thread, int anchor, IReadOnlyList<ChatMessage> messages)
    {
        // A running or failed thread stays open whatever follows. Otherwise the first finished,
        // non-empty main-chat reply after the anchor closes it.
        if (thread.Running || thread.Problem != null) return true;
        for (var i = anchor + 1; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.Role == Role.Assistant && m.Sender == null && !m.IsStreaming && !string.IsNullOrWhiteSpace(m.Text))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Shows from the last user message onward. Count is how many earlier messages are hidden.
    /// Example: five messages with the last user message at index 3 show two and hide three. With
    /// no user message, all are shown and Count is 0.
    /// </summary>
    public static (IReadOnlyList<ChatMessage> Shown, int Count) Shown(ChatThread thread)
    {
        var shown = thread.Spoken;
        for (var i = shown.Count - 1; i >= 0; i--)
        {
            if (shown[i].Role == Role.User)
            {
                var kept = new List<ChatMessage>();
                kept.AddRange(shown.Skip(i));
                return (kept, i);
            }
        }
        return (shown, 0);
    }

    public static bool IsInheritedBotChatTitle(string? title) =>
        !string.IsNullOrWhiteSpace(title) && InheritedBotChatPattern.IsMatch(title.Trim());

    // An empty title, the generic "Thread" and the inherited "Bot Chat" / "Bot Chat #2" names all
    // read as no real title.
    public static string Name(ChatThread thread) =>
        IsInheritedBotChatTitle(thread.Title?.Trim()) ? DefaultTitle :
        string.IsNullOrEmpty(thread.Title?.Trim()) || thread.Title!.Trim() == DefaultTitle ? DefaultTitle :
        thread.Title!.Trim();

    public static string CountWords(int count) => $"{count} {(count == 1 ? "message" : "messages")}";

    public static (string Title, string? Detail) Header(ChatThread thread)
    {
        // The detail appears only when something is hidden, yet it counts every spoken message.
        var (_, n) = Shown(thread);
        return (Name(thread), n > 0 ? CountWords(thread.Spoken.Count) : null);
    }

    /// <summary>The threads <see cref="ByAnchor"/> leaves out: no anchor in these messages, in start order.</summary>
    public static List<ChatThread> Unanchored(IEnumerable<ChatThread> threads, IReadOnlyList<ChatMessage> messages) =>
        threads.OrderBy(t => t.StartedAt).Where(t => AnchorIndex(t, messages) is null).ToList();

    /// <summary>
    /// The message a thread started from the composer hangs from: while a reply runs, the one
    /// <see cref="BusyAnchor"/> picks, else the newest message that is not a system line.
    /// </summary>
    public static ChatMessage? ComposerAnchor(IReadOnlyList<ChatMessage> messages, bool busy) =>
        busy ? BusyAnchor(messages, null) : messages.LastOrDefault(m => m.Role != Role.System);

    /// <summary>What a folded thread's chip says after its name: how many messages, or nothing for an empty one.</summary>
    public static string? FoldedTail(ChatThread thread) =>
        thread.Spoken.Count == 0 ? null : CountWords(thread.Spoken.Count);

    public static Dictionary<int, List<ChatThread>> ByAnchor(IEnumerable<ChatThread> threads, IReadOnlyList<ChatMessage> messages)
    {
        var map = new Dictionary<int, List<ChatThread>>();
        // Sorting by start time keeps each anchor's list in start order. Threads with no
        // resolvable anchor are dropped.
        foreach (var thread in threads.OrderBy(t => t.StartedAt))
        {
            if (AnchorIndex(thread, messages) is not { } i) continue;
            if (!map.TryGetValue(i, out var list)) { list = new List<ChatThread>(); map[i] = list; }
            list.Add(thread);
        }
        return map;
    }
}
