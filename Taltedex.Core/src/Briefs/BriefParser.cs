/*
 * Recognizes cron-delivery chat text and extracts the job name and delivered body. TryParse checks
 * for the leading marker and reads the name up to the next quote. It then cuts at the closing
 * bracket, or failing that at the next line, and strips a job-id line, a rule line and a trailing
 * footer. Finally it hands the body to CronDeliveries.WithoutJobLead. IsCronOutput only reports
 * whether TryParse succeeds.
 */
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Briefs;

/// <summary>
/// The parsed shape of a Taltedex cron DELIVERY. The envelope body starts with
/// a literal marker <c>[Cronjob "&lt;JobName&gt;"]</c> followed by the body —
/// an optional <c>(job_id: …)</c> line, a <c>---</c> rule, the delivered
/// text, and a Taltedex footer.
/// </summary>
public sealed record ParsedBrief(string JobName, string Body);

/// <summary>
/// Pure parser: a chat-envelope <c>Text</c> → (JobName, Body) when it is a
/// Taltedex cron-delivery brief, null otherwise. No IO, no UI dependency.
/// </summary>
public static class BriefParser
{
    public const string MarkerPrefix = "[Cronjob \"";

    public static bool IsCronOutput(string text) => TryParse(text) is not null;

    public static bool IsCronOutput(ChatMessage message) => TryParse(message.Text) is not null;

    /// <summary>
    /// Strip the cron delivery wrapper (marker line, <c>(job_id:</c> line,
    /// <c>---</c> rule, Taltedex footer) and return the delivered body, or
    /// <c>null</c> when the text isn't a cron delivery.
    /// </summary>
    public static ParsedBrief? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Leading whitespace before the marker is tolerated.
        var trimmed = text.TrimStart();
        if (!trimmed.StartsWith(MarkerPrefix, StringComparison.Ordinal)) return null;

        var nameStart = MarkerPrefix.Length;
        var nameEnd = trimmed.IndexOf('"', nameStart);
        // Catches both a missing closing quote (IndexOf gives -1) and empty quotes, where the
        // quote sits right at nameStart.
        if (nameEnd <= nameStart) return null;
        var jobName = trimmed[nameStart..nameEnd].Trim();
        // A newline inside the name means the closing quote was found on a later line, so the text
        // is rejected.
        if (jobName.Length == 0 || jobName.Contains('\n') || jobName.Contains('\r')) return null;

        // Everything after the closing `]` of the marker, else after the first
        // newline that follows the closing quote.
        var afterQuote = nameEnd + 1;
        var bracket = trimmed.IndexOf(']', afterQuote);
        string rest;
        if (bracket >= 0)
        {
            rest = trimmed[(bracket + 1)..];
        }
        else
        {
            var firstNewline = trimmed.IndexOf('\n', afterQuote);
            // With neither a bracket nor a newline after the name, the body is empty.
            rest = firstNewline < 0 ? "" : trimmed[(firstNewline + 1)..];
        }

        // Leading blank lines are dropped so an optional job-id line and then a rule line can be
        // removed from the start, in envelope order.
        rest = rest.TrimStart('\r', '\n', ' ', '\t');
        rest = JobIdLine.Replace(rest, "");
        rest = RuleLine.Replace(rest, "");
        // The prepended newline lets the footer pattern, which needs a newline before the footer
        // text, match even when the footer is all that is left.
        rest = FooterLine.Replace("\n" + rest, "");
        // Also removes the prepended newline when no footer matched.
        rest = rest.Trim();

        // Drop this job's own lead from the body; other sections' leads stand.
        rest = Taltedex.Core.Transcripts.CronDeliveries.WithoutJobLead(rest, jobName);

        return new ParsedBrief(jobName, rest);
    }

    private static readonly TranscriptRx JobIdLine = new(@"^\(job_id: [^)\n]*\)[ \t]*\r?\n");
    private static readonly TranscriptRx RuleLine = new(@"^-{3,}[ \t]*\r?\n");
    private static readonly TranscriptRx FooterLine = new(@"\r?\n+(?:To stop or manage this job, send me a new message[^\n]*|Note: The agent cannot see this message[^\n]*)\s*$");
}
