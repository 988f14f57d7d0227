/*
 * Decides which cron deliveries go to the briefs view. A message is routed there only when it
 * parses as a delivery and its job name is not whitelisted. Matching trims both sides and compares
 * ordinally, ignoring case; blank whitelist entries are skipped.
 */
using System.Diagnostics.CodeAnalysis;
using Taltedex.Core.Model;

namespace Taltedex.Core.Briefs;

/// <summary>
/// The job-name whitelist for cron deliveries. A job name matches when it
/// equals a whitelist entry, trimmed and case-insensitively;
/// <see cref="DefaultJobs"/> is used when no whitelist is given.
/// </summary>
public static class BriefWhitelist
{
    /// <summary>
    /// True when <paramref name="jobName"/> matches an entry of
    /// <paramref name="whitelist"/> (or <see cref="DefaultJobs"/> when null).
    /// </summary>
    public static bool IsWhitelisted(string jobName, IEnumerable<string>? whitelist = null)
    {
        if (string.IsNullOrWhiteSpace(jobName)) return false;
        var name = jobName.Trim();
        // Only null falls back to DefaultJobs. An empty list matches nothing, so every parsed
        // delivery is routed.
        foreach (var job in whitelist ?? DefaultJobs)
        {
            if (!string.IsNullOrWhiteSpace(job) && string.Equals(name, job.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when <paramref name="message"/> is a cron delivery whose job is
    /// not on the whitelist; <paramref name="parsed"/> then holds the parsed brief.
    /// </summary>
    public static bool ShouldRouteToBriefs(ChatMessage message, [NotNullWhen(true)] out ParsedBrief? parsed, IEnumerable<string>? whitelist = null)
    {
        var brief = BriefParser.TryParse(message.Text);
        // Non-cron messages and whitelisted jobs both return false with parsed set to null.
        if (brief is not null && !IsWhitelisted(brief.JobName, whitelist))
        {
            parsed = brief;
            return true;
        }
        parsed = null;
        return false;
    }

    /// <summary>
    /// Default whitelist used when the caller passes none.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultJobs = ["Proactivity"];
}
