/*
 * Turns a call record into the strings the native surfaces show: a state title, an outcome
 * sentence, a label/value fact list and a plain-text share body. ShareText builds on Title and
 * WhatHappened, so the shared status and summary read the same as the screen. The finished body is
 * passed through PhoneMessages.Redact with the optional key. Facts takes the current time so it
 * can show the length of a call still in progress.
 */
namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Shared presentation of a call record for the native surfaces — title,
/// outcome words, facts and share text — as pure functions of the record.
/// </summary>
public static class PhoneCallPresentation
{
    /// <summary>The state title ("On Hold", "Connected"…).</summary>
    public static string Title(PhoneCallRecord call) =>
        call.IsDone
            ? PhoneFormatting.OutcomeTitle(call.Outcome ?? PhoneOutcome.Unknown, call.LocalEnd)
            : call.State switch
            {
                PhoneCallState.Dialing => "Dialing…",
                PhoneCallState.Ringing => "Ringing…",
                PhoneCallState.OnHold => "On Hold",
                PhoneCallState.Ending => "Ending…",
                _ => "Connected",
            };

    /// <summary>"What Happened" — the outcome in its own words.</summary>
    public static string WhatHappened(PhoneCallRecord call)
    {
        // Summary takes priority over Error, and Error over generated outcome words; a
        // whitespace-only value is skipped at each step.
        if (!string.IsNullOrWhiteSpace(call.Summary))
        {
            return call.Summary!;
        }
        if (!string.IsNullOrWhiteSpace(call.Error))
        {
            return call.Error!;
        }
        var length = call.AnsweredAt is { } answered ? answered - call.StartedAt : (TimeSpan?)null;
        // A missing outcome falls back to PhoneOutcome.Unknown, the same fallback Title uses.
        return PhoneFormatting.OutcomeWords(
            call.Outcome ?? PhoneOutcome.Unknown, call.LocalEnd, length);
    }

    /// <summary>The facts panel — destination, goal, voicemail policy, length.</summary>
    public static IReadOnlyList<(string Label, string Value)> Facts(PhoneCallRecord call, DateTimeOffset now)
    {
        // The list order is the panel order. Number, Goal and Voicemail are always present, and
        // any choice other than LeaveMessage reads "Hang up".
        var facts = new List<(string, string)>
        {
            ("Number", PhoneFormatting.FormatShown(call.To)),
            ("Goal", call.Goal),
            ("Voicemail", call.Voicemail == PhoneVoicemailChoice.LeaveMessage
                ? "Leave a message" : "Hang up"),
        };
        // Duration is added only once the call has been answered. It comes from Elapsed(now), so a
        // later now gives a longer value for a live call.
        if (call.AnsweredAt != null)
        {
            facts.Add(("Duration", PhoneFormatting.FormatDuration(call.Elapsed(now))));
        }
        return facts;
    }

    /// <summary>Plain-text share body (Share action) — secrets redacted.</summary>
    public static string ShareText(PhoneCallRecord call, string? apiKey = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Phone Call · {call.DisplayTarget} ({PhoneFormatting.FormatShown(call.To)})");
        sb.AppendLine($"Status: {Title(call)}");
        sb.AppendLine($"Goal: {call.Goal}");
        sb.AppendLine($"Summary: {WhatHappened(call)}");
        // The Q&A and transcript sections each start after a blank line and are left out entirely
        // when empty.
        if (call.QAs.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Questions & Answers:");
            foreach (var qa in call.QAs)
            {
                // The embedded newline puts the question and its answer on separate lines within
                // one AppendLine.
                sb.AppendLine($"Q: {qa.Question}\nA: {qa.Answer}");
            }
        }
        if (call.Lines.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Transcript:");
            foreach (var line in call.Lines)
            {
                // Lines spoken by the other party are labelled with the call's DisplayTarget; any
                // speaker not listed is labelled "System".
                var who = line.Speaker switch
                {
                    PhoneSpeaker.Assistant => "Assistant",
                    PhoneSpeaker.Them => call.DisplayTarget,
                    PhoneSpeaker.You => "You",
                    _ => "System",
                };
                sb.AppendLine($"{who}: {line.Text}");
            }
        }
        // TrimEnd removes the newline left by the last AppendLine before the text is redacted.
        return PhoneMessages.Redact(sb.ToString().TrimEnd(), apiKey);
    }
}
