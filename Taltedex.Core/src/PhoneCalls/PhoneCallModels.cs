namespace Taltedex.Core.PhoneCalls;

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// One event buffered for an outbound phone call: its type and time, plus the hangup cause,
/// SIP code, machine-detection result and summary when the notification carried them.
/// </summary>
public sealed record PhoneCallEvent(
    string Type,
    DateTimeOffset? At = null,
    string? HangupCause = null,
    string? SipCode = null,
    string? MachineResult = null,
    string? Summary = null)
{
    /// <summary>Parses an ISO-8601 timestamp; nil for a blank string or unparseable input.</summary>
    public static DateTimeOffset? ParseTimestamp(string? raw)
    {
        // A blank or whitespace-only string gives null rather than reaching the parser.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal shifts
        // any other offset to zero, so a parsed result always carries offset zero.
        return DateTimeOffset.TryParse(
            raw.Trim(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var t)
            ? t
            : null;
    }
}

/// <summary>A call's outcome kind plus the specific reason (usually a Telnyx hangup cause).</summary>
public sealed record PhoneOutcome(PhoneOutcomeKind Kind, string? Reason = null)
{
    /// <summary>Banner fallback for a SIP failure we don't have a dedicated wording for.</summary>
    public static PhoneOutcome CouldNotConnect(string reason) =>
        new(PhoneOutcomeKind.CouldNotConnect, reason);

    /// <summary>
    /// Records compare by value, so any outcome equal to one of these shared instances (same kind,
    /// null reason) matches it too.
    /// </summary>
    public static readonly PhoneOutcome Finished = new(PhoneOutcomeKind.Finished);
    public static readonly PhoneOutcome Voicemail = new(PhoneOutcomeKind.Voicemail);
    public static readonly PhoneOutcome NoAnswer = new(PhoneOutcomeKind.NoAnswer);
    public static readonly PhoneOutcome Busy = new(PhoneOutcomeKind.Busy);
    public static readonly PhoneOutcome Declined = new(PhoneOutcomeKind.Declined);
    public static readonly PhoneOutcome NoSuchNumber = new(PhoneOutcomeKind.NoSuchNumber);
    public static readonly PhoneOutcome Unknown = new(PhoneOutcomeKind.Unknown);
}

/// <summary>The verdict-drawing logic — pure, injected inputs only, no clock and no platform calls.</summary>
public static class PhoneVerdict
{
    /// <summary>
    /// The call's outcome. Telnyx's call-hangup notification carries the most reliable
    /// signal — its hangup_cause plus the SIP code (404/busy/603). Beneath that sit machine
    /// detection, the local-end cases this app knows directly, and finally transcript wording
    /// for a call that hung up with no machine detection and no clean cause.
    /// </summary>
    public static PhoneOutcome Derive(
        IReadOnlyList<PhoneCallEvent> events,
        TelnyxCallStatus? status,
        PhoneLocalEnd localEnd,
        IReadOnlyList<PhoneTranscriptLine> lines,
        bool everAnswered)
    {
        // Machine detection — definitive whenever present, and fast.
        if (events.Any(e => e.Type.Contains("machine", StringComparison.OrdinalIgnoreCase)
            && (e.MachineResult?.Contains("machine", StringComparison.OrdinalIgnoreCase) == true
                || e.MachineResult?.Contains("voicemail", StringComparison.OrdinalIgnoreCase) == true
                || e.MachineResult?.Equals("human", StringComparison.OrdinalIgnoreCase) == false)))
        {
            // Reached when an event type mentions "machine" and its result is present and isn't
            // exactly "human". A null result never matches, so a machine event without a result
            // falls through to the hangup cause.
            return PhoneOutcome.Voicemail;
        }

        // The hangup cause: most recent buffered value wins, then the cached status.
        var cause = (events.Select(e => e.HangupCause).LastOrDefault(c => !string.IsNullOrWhiteSpace(c))
            ?? status?.HangupCause)?.Trim().ToLowerInvariant();
        // SIP codes come only from the buffered events; the cached status is never consulted for
        // one.
        var sip = events.Select(e => e.SipCode).LastOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();

        // Check order sets precedence: missing number, then busy, then declined. Each outranks the
        // ring-out shape, the local timeout and the transcript.
        if (cause is "unallocated_number" or "invalid_number_format" or "no_route_destination" || sip == "404")
        {
            return PhoneOutcome.NoSuchNumber;
        }
        if (cause is "user_busy" or "busy" || sip == "486")
        {
            return PhoneOutcome.Busy;
        }
        if (cause is "call_rejected" or "rejected" || sip is "603" or "608")
        {
            return PhoneOutcome.Declined;
        }
        // "no_user_response" or SIP 480/408 is the shape of a ring that ran out; the local
        // ring timeout remains the fallback.
        if (cause is "no_answer" or "originator_cancel" or "no_user_response" or "recovery_on_timer_expire"
            || sip is "480" or "408")
        {
            // Once the call was answered, a ring-out cause is ignored, and the verdict falls
            // through to the transcript and finished checks.
            if (!everAnswered)
            {
                return PhoneOutcome.NoAnswer;
            }
        }
        if (localEnd == PhoneLocalEnd.RingTimeout && !everAnswered)
        {
            return PhoneOutcome.NoAnswer;
        }

        // No machine detection and no clean cause — read the transcript for it.
        if (PhoneFormatting.SoundsLikeVoicemail(string.Join(" ", lines.Where(l => l.Speaker == PhoneSpeaker.Them).Select(l => l.Text))))
        {
            // Only the other party's lines are joined, so the assistant's own words can't trigger
            // a voicemail match.
            return PhoneOutcome.Voicemail;
        }
        // A single transcript line is enough for a finished verdict, even if the call was never
        // marked answered.
        if (everAnswered || lines.Count > 0 || localEnd is PhoneLocalEnd.YouHungUp or PhoneLocalEnd.SafetyStop)
        {
            return PhoneOutcome.Finished;
        }
        // A cause we don't recognise — surface it rather than claiming a clean finish.
        if (!string.IsNullOrWhiteSpace(cause) && cause != "normal_clearing")
        {
            // Example: "destination_out_of_order" is shown as "destination out of order". A
            // "normal_clearing" cause is excluded above and ends as Unknown.
            return PhoneOutcome.CouldNotConnect(cause.Replace('_', ' '));
        }
        // Reached with no answer, no transcript, a blank or "normal_clearing" cause, and a local
        // end other than hang-up or safety stop.
        return PhoneOutcome.Unknown;
    }
}

/// <summary>
/// Pure formatting and recognition for the phone-call UI: normalizing what the person typed
/// into E.164, spotting voicemail greetings, the timers, and the outcome-banner wording.
/// </summary>
public static partial class PhoneFormatting
{
    /// <summary>
    /// The first digit after the plus must be 1–9, followed by 6–14 more digits, for 7–15 digits in
    /// all.
    /// </summary>
    [GeneratedRegex(@"^\+[1-9]\d{6,14}$")]
    private static partial Regex E164Regex();

    /// <summary>Leading phrases that mark a call as a voicemail/machine pickup.</summary>
    private static readonly string[] VoicemailPhrases =
    [
        "leave a message",
        "leave your message",
        "after the tone",
        "after the beep",
        "at the tone",
        "not available",
        "voice messaging system",
        "voicemail box",
        "mailbox is full",
        "has been forwarded to an automated",
        "please record your message",
        "unable to take your call",
    ];

    /// <summary>Whether <paramref name="raw"/> is a valid E.164 number (a leading <c>+</c>, then 7–15 digits).</summary>
    public static bool IsE164(string? raw) =>
        !string.IsNullOrWhiteSpace(raw) && E164Regex().IsMatch(raw!.Trim());

    /// <summary>
    /// Normalizes what the person typed to E.164, or nil when it can't be something we'd
    /// dial. A leading <c>+</c> keeps its digits (E.164 allows up to 15); a bare 10-digit
    /// number gets the default country code; an 11-digit number starting with 1 is taken
    /// as NANP; 7–15 bare digits are taken as E.164 digits without the plus.
    /// </summary>
    public static string? NormalizeDestination(string? raw, string defaultCountryCode = "1")
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw!.Trim();
        var hasPlus = trimmed.StartsWith('+');
        // Every non-digit is dropped, so "(415) 555-0123" becomes "4155550123" and "+44 20 7946
        // 0000" becomes "442079460000".
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return null;
        }

        // With a plus, the digits are used as given, e.g. "+442079460000".
        if (hasPlus)
        {
            var normalized = "+" + digits;
            return IsE164(normalized) ? normalized : null;
        }
        // A bare 10-digit number gets the default code. The 11-digit rule applies only when the
        // default code is exactly "1". Otherwise such numbers reach the generic branch and are
        // read as already carrying a country code.
        if (digits.Length == 10)
        {
            var normalized = "+" + defaultCountryCode + digits;
            return IsE164(normalized) ? normalized : null;
        }
        if (digits.Length == 11 && digits.StartsWith('1') && defaultCountryCode == "1")
        {
            var normalized = "+" + digits;
            return IsE164(normalized) ? normalized : null;
        }
        // The length is already in range here, so the regex check only rejects a leading 0.
        if (digits.Length is >= 7 and <= 15)
        {
            // Assume the digits already include their country code.
            var normalized = "+" + digits;
            return IsE164(normalized) ? normalized : null;
        }
        return null;
    }

    /// <summary>E.164 for display: an NANP number (+1 + 10 digits) regrouped as "+1 415 555 0123"; anything else unchanged.</summary>
    public static string FormatShown(string? e164)
    {
        // A null or blank input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(e164))
        {
            return "";
        }
        var t = e164!.Trim();
        // All twelve characters after the plus must be digits, so "+14155550123" becomes "+1 415
        // 555 0123". A number with spaces or a non-NANP number is returned trimmed but otherwise
        // as is.
        if (t.StartsWith("+1", StringComparison.Ordinal)
            && t.Length == 12
            && t.Substring(1).All(char.IsDigit))
        {
            var area = t.Substring(2, 3);
            var prefix = t.Substring(5, 3);
            var line = t.Substring(8, 4);
            return $"+1 {area} {prefix} {line}";
        }
        return t;
    }

    /// <summary>Whether transcript text reads like a voicemail greeting or a machine's beep script.</summary>
    public static bool SoundsLikeVoicemail(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Matches a phrase anywhere in the text, ignoring case, not only at the start.
        return VoicemailPhrases.Any(p => text!.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"45s" under a minute, otherwise m:ss — for the page timer's post-call stop value.</summary>
    public static string FormatDuration(TimeSpan elapsed)
    {
        // Floors, then clamps at zero: -2s and 0.9s both give "0s", 45s gives "45s", 120s gives
        // "2m", and 125.7s gives "2m 5s".
        var total = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds));
        var minutes = total / 60;
        var seconds = total % 60;
        if (minutes == 0)
        {
            return $"{seconds}s";
        }
        return seconds == 0 ? $"{minutes}m" : $"{minutes}m {seconds}s";
    }

    /// <summary>m:ss pacing display for the page's ticking timer (clamps negatives to zero).</summary>
    public static string FormatTimer(TimeSpan elapsed)
    {
        var total = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds));
        // Minutes are not capped: 65.9s gives "1:05" and 3725s gives "62:05".
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>The outcome banner's short title.</summary>
    public static string OutcomeTitle(PhoneOutcome outcome, PhoneLocalEnd localEnd) => outcome.Kind switch
    {
        PhoneOutcomeKind.Finished => localEnd switch
        {
            PhoneLocalEnd.YouHungUp => "Call Ended",
            PhoneLocalEnd.SafetyStop => "Stopped at 30-Minute Limit",
            _ => "Call Finished",
        },
        PhoneOutcomeKind.Voicemail => "Went to Voicemail",
        PhoneOutcomeKind.NoAnswer => "No Answer",
        PhoneOutcomeKind.Busy => "Line Busy",
        PhoneOutcomeKind.Declined => "Call Declined",
        PhoneOutcomeKind.NoSuchNumber => "Number Not Found",
        PhoneOutcomeKind.CouldNotConnect => "Couldn’t Connect",
        _ => "Call Ended",
    };

    /// <summary>The outcome banner's longer sentence; <paramref name="answerDelay"/> adds the “straight to voicemail” detail.</summary>
    public static string OutcomeWords(PhoneOutcome outcome, PhoneLocalEnd localEnd, TimeSpan? answerDelay = null)
    {
        if (outcome.Kind == PhoneOutcomeKind.Voicemail)
        {
            // For voicemail, a quick answer replaces the generic sentence instead of adding to it.
            var extra = StraightToVoicemailNote(answerDelay);
            if (extra != null)
            {
                return extra;
            }
        }
        return outcome.Kind switch
        {
            PhoneOutcomeKind.Finished => localEnd switch
            {
                PhoneLocalEnd.YouHungUp => "You hung up the call.",
                PhoneLocalEnd.SafetyStop => "Ended automatically after reaching the 30-minute safety limit.",
                _ => "The call completed.",
            },
            PhoneOutcomeKind.Voicemail => "The call reached voicemail.",
            PhoneOutcomeKind.NoAnswer => "Nobody picked up.",
            PhoneOutcomeKind.Busy => "The line was busy.",
            PhoneOutcomeKind.Declined => "The call was declined.",
            PhoneOutcomeKind.NoSuchNumber => "That phone number couldn’t be reached.",
            PhoneOutcomeKind.CouldNotConnect => string.IsNullOrWhiteSpace(outcome.Reason)
                ? "The call couldn’t connect."
                : $"Couldn’t connect: {outcome.Reason}.",
            _ => "The call ended.",
        };
    }

    /// <summary>The “straight to voicemail” note when the voicemail greeting began within <c>≤ 3 seconds</c> of the callee's answer; nil otherwise.</summary>
    public static string? StraightToVoicemailNote(TimeSpan? answerDelay)
    {
        // A null delay gives null. A delay of exactly 3.0s qualifies, and so does any negative
        // delay.
        if (answerDelay is { TotalSeconds: <= 3 })
        {
            return "Went straight to voicemail (answered within 3 seconds).";
        }
        return null;
    }
}
