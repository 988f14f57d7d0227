/*
 * Splits a raw transcript into three results: the messages to show, the briefs to hand to the
 * Briefs store, and a count of hidden system turns. Project walks the messages once in order. Each
 * message is first tried as a brief; any other message goes to ClassifyNonHuman, which carries a
 * flag forward so an assistant reply inherits the non-human status of the turn that triggered it.
 * Hidden turns are dropped, or kept in place when revealed, and a single divider is inserted where
 * the first hidden turn stood.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Model;

namespace Taltedex.Core.Briefs;

/// <summary>
/// Each routed brief keeps its source message, because BriefsStore.Ingest derives the entry id and
/// timestamp from the message.
/// </summary>
public sealed record TranscriptProjection(
    IReadOnlyList<ChatMessage> VisibleMessages,
    IReadOnlyList<(ChatMessage Message, ParsedBrief Brief)> RoutedBriefs,
    int HiddenSystemTurnCount);

public static class TranscriptFilter
{
    /// <summary>
    /// Apply Briefs first. Briefs whose job is not whitelisted are excluded
    /// from the main transcript and returned for Briefs-store ingest. Presence
    /// Mode then implicitly hides non-human turns, inserting the local divider
    /// where the first hidden turn was. Revealing keeps the hidden turns in
    /// place and shows the divider as expanded.
    /// </summary>
    public static TranscriptProjection Project(
        IReadOnlyList<ChatMessage> rawMessages,
        string scope,
        bool presenceMode,
        bool revealSystemTurns,
        IEnumerable<string>? whitelist = null)
    {
        var visible = new List<ChatMessage>(rawMessages.Count);
        var routed = new List<(ChatMessage Message, ParsedBrief Brief)>();
        var hidden = 0;
        // Index in visible where the first hidden turn falls; set once and never moved.
        var dividerIndex = -1;
        // Carries across iterations: set after a brief or a non-human trigger, and cleared only by
        // a human user turn.
        var lastTriggerWasNonHuman = false;

        foreach (var message in rawMessages)
        {
            var brief = BriefParser.TryParse(message.Text);
            if (brief is not null)
            {
                // Brief processing always precedes hiding. Briefs of jobs that
                // are not whitelisted leave the main transcript; whitelisted
                // ones stay and are hidden like other system turns while
                // Presence Mode is active.
                lastTriggerWasNonHuman = true;
                // Briefs whose job is not whitelisted are routed whatever presenceMode is, and
                // they are not counted as hidden.
                if (!BriefWhitelist.IsWhitelisted(brief.JobName, whitelist))
                {
                    routed.Add((message, brief));
                }
                else if (presenceMode)
                {
                    hidden++;
                    // With two messages already visible, the first hidden turn sets this to 2;
                    // later hidden turns leave it unchanged.
                    dividerIndex = dividerIndex < 0 ? visible.Count : dividerIndex;
                    if (revealSystemTurns)
                        visible.Add(message);
                }
                else
                {
                    visible.Add(message);
                }
                continue;
            }

            var implicitlyHidden = ClassifyNonHuman(message, ref lastTriggerWasNonHuman);
            // Classification runs even without Presence Mode, so the trigger flag stays current
            // for the rows that follow.
            if (!implicitlyHidden || !presenceMode)
            {
                visible.Add(message);
                continue;
            }

            hidden++;
            dividerIndex = dividerIndex < 0 ? visible.Count : dividerIndex;
            if (revealSystemTurns)
                visible.Add(message);
        }

        if (presenceMode && hidden > 0)
        {
            var at = dividerIndex >= 0 ? dividerIndex : 0;
            var divider = new ChatMessage(
                PresenceMode.DividerMessageId,
                Role.System,
                new[] { new SystemTurnsDividerPart(scope, hidden, revealSystemTurns) });
            // Inserted after the loop so the index recorded during it stays valid. With reveal on,
            // the divider sits directly above the first revealed turn and reports Expanded.
            visible.Insert(at, divider);
        }

        return new TranscriptProjection(visible, routed, hidden);
    }

    private static bool ClassifyNonHuman(ChatMessage m, ref bool lastTriggerWasNonHuman)
    {
        switch (m.Role)
        {
            case Role.User:
                // A user row from another sender, a DM reply, a job, or
                // system-injected text is not a human turn.
                if (m.Sender != null || m.ReplyToOurDM || m.Job != null || IsSystemInjectedUserText(m.Text))
                {
                    lastTriggerWasNonHuman = true;
                    return true;
                }
                // A plain human turn ends any non-human run, so the next assistant reply is shown
                // again.
                lastTriggerWasNonHuman = false;
                return false;
            case Role.System:
                // Errors, refusals, fallback switches and slash/side results
                // stay visible.
                if (m.Error != null
                    || m.ContentRefusedNotice != null
                    || m.Id.StartsWith("local-fallback-switch-", StringComparison.Ordinal)
                    || m.Parts.Any(p => p is SlashOutputPart or SideResultPart))
                    return false;
                // The visible exceptions above return without touching the flag. A plugin card
                // after a human turn stays visible unless it belongs to a job, and only card-less
                // system rows start a non-human run.
                if (m.Job != null || m.PluginCard == null || lastTriggerWasNonHuman)
                {
                    if (m.PluginCard == null)
                        lastTriggerWasNonHuman = true;
                    return true;
                }
                return false;
            // Assistant rows never change the flag, so every assistant row after a non-human
            // trigger stays hidden until the next human user turn.
            case Role.Assistant:
                // Continuation after a non-human trigger, or a job's output.
                return lastTriggerWasNonHuman || m.Job != null;
            default:
                // Any other role is shown and leaves the flag unchanged.
                return false;
        }
    }

    private static bool IsSystemInjectedUserText(string text)
    {
        // Empty or whitespace-only text counts as human text.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Leading whitespace is ignored, and the prefix checks are ordinal and case-sensitive.
        var trimmed = text.TrimStart();
        return trimmed.StartsWith("[IMPORTANT:", StringComparison.Ordinal)
            || trimmed.StartsWith("[ASYNC DELEGATION", StringComparison.Ordinal)
            || trimmed.StartsWith("[System:", StringComparison.Ordinal)
            || trimmed.StartsWith("[Cron delivery: ", StringComparison.Ordinal)
            || trimmed.StartsWith("Cronjob Response: ", StringComparison.Ordinal);
    }
}
