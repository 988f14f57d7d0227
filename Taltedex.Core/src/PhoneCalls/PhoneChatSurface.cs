using System.Security.Cryptography;
using System.Text;

namespace Taltedex.Core.PhoneCalls;

// ---------------------------------------------------------------------------
// Finished-call chat card (body + fingerprint)
// ---------------------------------------------------------------------------

/// <summary>
/// Builds the chat message body for a finished call, ending with a short
/// fingerprint reference.
/// </summary>
public static class PhoneResultMessage
{
    /// <summary>
    /// SHA-256 hex of "id|to|startUnixSeconds|outcomeKind" truncated to 12
    /// chars.
    /// </summary>
    public static string Fingerprint(PhoneCallRecord call)
    {
        // A null Outcome interpolates as empty. Any change to this payload changes the Ref of
        // every message written before it.
        var payload = $"{call.Id}|{call.To}|{call.StartedAt.ToUnixTimeSeconds()}|{call.Outcome?.Kind}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexStringLower(hash)[..12];
    }

    public static string Format(PhoneCallRecord call, string? apiKey = null)
    {
        var title = PhoneFormatting.OutcomeTitle(call.Outcome ?? PhoneOutcome.Unknown, call.LocalEnd);
        // Length is talk time from answer to end. It is shown only when both timestamps exist.
        var length = call.AnsweredAt is { } answered && call.EndedAt is { } ended
            ? PhoneFormatting.FormatDuration(ended - answered)
            : null;

        var sb = new StringBuilder();
        sb.AppendLine($"[Phone Call Result] {call.DisplayTarget} ({PhoneFormatting.FormatShown(call.To)})");
        sb.AppendLine($"Outcome: {title}{(length != null ? " · " + length : "")}");
        sb.AppendLine($"Goal: {call.Goal}");
        if (!string.IsNullOrWhiteSpace(call.Summary))
        {
            sb.AppendLine($"Summary: {call.Summary}");
        }
        if (call.QAs.Count > 0)
        {
            sb.AppendLine("Questions answered:");
            foreach (var pair in call.QAs)
            {
                sb.AppendLine($"- {pair.Question} → {pair.Answer}");
            }
        }
        // Ref is the last line with no trailing newline. TryParse finds it by its "Ref:" prefix.
        sb.Append($"Ref: {Fingerprint(call)}");

        // The fingerprint is computed before redaction, so it reflects the unredacted values.
        return PhoneMessages.Redact(sb.ToString(), apiKey);
    }
}

/// <summary>
/// Structured view of a finished-call chat message: target, outcome line,
/// goal, optional summary and fingerprint reference.
/// </summary>
public sealed record PhoneResultCard(
    string Target,
    string OutcomeLine,
    string Goal,
    string? Summary,
    string? Fingerprint)
{
    /// <summary>
    /// Parses a chat message body starting with the [Phone Call Result]
    /// marker into the finished-call card.
    /// Returns null when the text isn't a call-result message — the caller
    /// renders it as a normal message.
    /// </summary>
    public static PhoneResultCard? TryParse(string? messageText)
    {
        if (string.IsNullOrWhiteSpace(messageText))
        {
            return null;
        }
        var trimmed = messageText.Trim();
        // The marker must open the trimmed text exactly. The check is ordinal and case-sensitive.
        if (!trimmed.StartsWith("[Phone Call Result]", StringComparison.Ordinal))
        {
            return null;
        }

        var lines = trimmed.Replace("\r\n", "\n").Split('\n');
        // Field-name prefix of the current line.
        string prefix;

        // Target keeps the "(number)" suffix that Format writes after the display name.
        var target = lines[0]["[Phone Call Result]".Length..].Trim();
        var outcomeLine = "";
        var goal = "";
        string? summary = null;
        string? fingerprint = null;

        // Lines with no known prefix are skipped, such as the Q&A block. A repeated prefix keeps
        // the last value. A field that spans several lines keeps only its first line.
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("Outcome:", StringComparison.Ordinal))
            {
                prefix = "Outcome:";
                outcomeLine = line[prefix.Length..].Trim();
            }
            else if (line.StartsWith("Goal:", StringComparison.Ordinal))
            {
                prefix = "Goal:";
                goal = line[prefix.Length..].Trim();
            }
            else if (line.StartsWith("Summary:", StringComparison.Ordinal))
            {
                prefix = "Summary:";
                summary = line[prefix.Length..].Trim();
            }
            else if (line.StartsWith("Ref:", StringComparison.Ordinal))
            {
                prefix = "Ref:";
                fingerprint = line[prefix.Length..].Trim();
            }
        }

        // Missing fields come back as "" for outcome and goal and null for summary and ref.
        return new PhoneResultCard(target, outcomeLine, goal, summary, fingerprint);
    }
}

// ---------------------------------------------------------------------------
// Chat context — metadata note attached to new messages
// ---------------------------------------------------------------------------

/// <summary>
/// Mention-gated phone context.
/// </summary>
public static class PhoneChatNote
{
    private static readonly string[] TriggerWords =
        ["call ", "phone ", "dial ", "voicemail", "ring "];

    public static bool ShouldAttach(string? text, bool phoneReady)
    {
        if (!phoneReady || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // The marker check stops the note from being attached twice to the same text.
        if (text.Contains("[Taltedex Phone Calling Note]", StringComparison.Ordinal))
        {
            return false;
        }
        // The padding lets a trigger at the very end match, e.g. "please call" becomes " please
        // call ", which contains "call ".
        var lower = " " + text.Trim().ToLowerInvariant() + " ";
        return TriggerWords.Any(w => lower.Contains(w, StringComparison.Ordinal));
    }

    public static string Attach(string text)
    {
        const string note = "\n\n[Taltedex Phone Calling Note] " +
                            "This app can place real phone calls when you include a " +
                            "`taltedex://phone-call?to=+1...&goal=...` link. " +
                            "Confirm details with the user first.";
        // Trailing whitespace is dropped so the note always follows exactly one blank line.
        return text.TrimEnd() + note;
    }

    public static string Strip(string text)
    {
        var range = text.IndexOf("[Taltedex Phone Calling Note]", StringComparison.Ordinal);
        // Everything from the marker onward is removed. Text without the marker is returned
        // unchanged, so Strip(Attach(t)) equals t.TrimEnd().
        return range >= 0 ? text[..range].TrimEnd() : text;
    }
}
