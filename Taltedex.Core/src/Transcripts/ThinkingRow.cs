using Taltedex.Core.Activity;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

public static class ThinkingRow
{
    public const string AutomationId = "chat.waiting";

    /// <summary>The tooltip on the inline "Show Steps" link, output with the nav flags,
    /// so a client doesn't restate them.</summary>
    public const string StepsTip = "Show Steps";

    /// <summary>The activity window's hint line — what that window shows, output so a
    /// client doesn't restate it.</summary>
    public const string StepsHint = "Shows every step";

    public record Input(IReadOnlyList<ChatMessage> Messages, bool IsRunning, string BotName)
    {
        public ToolCallStyle Style { get; init; } = ToolCallStyle.Bottom;
        public bool WaitsOnUser { get; init; }
        public IReadOnlyList<DeliveryMessages.Seat> Roster { get; init; } = [];
        public ReplyContext? Context { get; init; }
    }

    public static WaitingRow? Build(Input input)
    {
        var messages = input.Messages;
        if (!input.IsRunning || input.WaitsOnUser || messages.Count == 0) { return null; }

        // Any other role as the last message shows no placeholder.
        return messages[^1].Role switch
        {
            Role.User => Row(input),
            Role.Assistant => Assistant(input),
            _ => null
        };
    }

    static WaitingRow? Assistant(Input input)
    {
        var last = input.Messages[^1];
        var layout = ReplyLayout.Build(last,
            input.Context ?? new ReplyContext { Style = input.Style, Working = true, RunningTail = true, BotName = input.BotName });
        // When the reply already lays out rows and no tool is working, those rows stand in for the
        // placeholder.
        if (layout.Count > 0 && !ToolNowRows.Working(last)) { return null; }

        // A headline row already names the current step, so a waiting line under it would repeat it.
        return SuppressesWaiting(last, input.Style) ? null : Row(input);
    }

    /// <summary>A headline row names the current step, so the waiting line would only
    /// repeat the same work in a second shape.</summary>
    public static bool SuppressesWaiting(ChatMessage last, ToolCallStyle style) =>
        last.Role == Role.Assistant && last.Parts.Count > 0 && style == ToolCallStyle.Header;

    static WaitingRow Row(Input input)
    {
        var messages = input.Messages;
        // Keyed by the latest prompt; an empty thread has no prompt yet, so it gets a stable key.
        var key = messages.LastOrDefault(m => m.Role == Role.User)?.Id
            ?? messages.FirstOrDefault()?.Id ?? "pending";
        var running = ToolNowRows.Latest(messages[^1]);
        // A message_agent call names its target through the roster. Without a roster or a target
        // it is phrased like any other tool.
        string? doing = running is null
            ? null
            : running.Name == "message_agent" && input.Roster.Count > 0
                && ToolArgs.Str(ToolArgs.Of(running), "target") is { } target
                ? "messaging " + ToolNow.Short(LiveSteps.SenderName(target, input.Roster))
                : ToolNow.Phrase(running);

        var bubble = input.BotName + " is " + (doing ?? "thinking") + "…";

        // This stays -1 when no user message exists, so the step scan covers the whole thread.
        var lastUser = -1;
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            if (messages[index].Role == Role.User) { lastUser = index; break; }
        }
        var firstStep = FirstStepArrived(messages, lastUser);

        return new WaitingRow(bubble,
            input.BotName + " is still " + (running is null ? "thinking" : "working") + "…",
            running?.State == ToolState.Running, firstStep, key);
    }

    static bool FirstStepArrived(IReadOnlyList<ChatMessage> messages, int lastUser)
    {
        for (var index = lastUser + 1; index < messages.Count; index++)
        {
            var message = messages[index];
            // Silent tools do not count as a first step.
            if (message.Role == Role.Assistant
                && message.Parts.Any(p => p is ToolPart t && !RunSummary.IsSilent(t.Call.Name)))
            {
                return true;
            }
        }
        return false;
    }

    public static string Words(string label, string? longLabel = null, double elapsed = 0, bool doing = false)
    {
        // Negative elapsed values are clamped to zero, and the cast drops fractions, so 75.9
        // seconds counts as 75.
        var total = Math.Max(0, (int)elapsed);
        var line = Line(label, longLabel, total, doing);
        // Under ten seconds the line carries no time suffix. This matches Elapsed, which returns
        // an empty string below ten.
        return total < 10 ? line : line + " " + Elapsed(total);
    }

    /// <summary>
    /// The long label only replaces the short one after a full minute, and never while a step is
    /// being done. A null long label falls back to the short one.
    /// </summary>
    public static string Line(string label, string? longLabel, int seconds, bool doing) =>
        seconds < 60 || doing ? label : longLabel ?? label;

    /// <summary>
    /// Minutes and zero-padded seconds, so 75 reads "· 1:15" and 600 reads "· 10:00". Anything
    /// under 10 yields "".
    /// </summary>
    public static string Elapsed(int seconds) => seconds < 10 ? "" : $"· {seconds / 60}:{seconds % 60:00}";
}

/// <summary>
/// What a pending wait should read as in the transcript.
/// </summary>
public enum TimelineNoteKind { Hidden, Words, Raw }

/// <summary>A wait note ready to show. Words: "Reading X · 0:05". Raw: a client's own
/// status line, no seconds.</summary>
public sealed record TimelineNote(TimelineNoteKind Kind, string Text = "")
{
    public static readonly TimelineNote Hidden = new(TimelineNoteKind.Hidden);
    public static TimelineNote OfWords(string words) => new(TimelineNoteKind.Words, words);
    public static TimelineNote OfRaw(string text) => new(TimelineNoteKind.Raw, text);
}
