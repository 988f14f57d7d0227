using System.Text.RegularExpressions;

namespace Taltedex.Core.Insights;

/// <summary>
/// Reading the updater's output. The lines it prints name each stage as it starts:
/// <list type="bullet">
/// <item>"Waiting for active work: ops, default" (or "Draining …") while bots finish their replies;</item>
/// <item>"Installing …" (or "Updating …", "Pulling …") while the new Taltedex goes in;</item>
/// <item>"Restarting …" as the gateway goes down to come back;</item>
/// <item>"Updated from 0.12.1 to 0.13.0" (or "Installed … to …") once it is done;</item>
/// <item>"Error: …" (or "Failed: …", "✗ …") when it stops.</item>
/// </list>
/// Matching ignores case and any leading marks (arrows, bullets, spaces).
/// </summary>
public static partial class TaltedexUpdateLog
{
    /// <summary>The stage a line starts, or null for a line that starts none.</summary>
    public static TaltedexUpdateStepId? Stage(string line)
    {
        var text = Bare(line);
        if (DrainRx().IsMatch(text)) return TaltedexUpdateStepId.Drain;
        if (InstallRx().IsMatch(text)) return TaltedexUpdateStepId.Install;
        if (RestartRx().IsMatch(text)) return TaltedexUpdateStepId.Restart;
        if (CompletedRx().IsMatch(text)) return TaltedexUpdateStepId.Confirm;
        return null;
    }

    /// <summary>The profiles a drain line names after its colon, empty when it names none.</summary>
    public static IReadOnlyList<string> Waiting(string line)
    {
        var text = Bare(line);
        var colon = text.IndexOf(':');
        return colon < 0 ? [] : text[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The last completion line's versions: where it came from (null when it didn't say) and what it
    /// installed. Null when no line says the update completed.
    /// </summary>
    public static (string? From, string To)? Completed(IReadOnlyList<string> lines)
    {
        for (int i = lines.Count - 1; i >= 0; i--)
            if (CompletedRx().Match(Bare(lines[i])) is { Success: true } m)
                return (m.Groups["from"].Success ? m.Groups["from"].Value : null, m.Groups["to"].Value);
        return null;
    }

    /// <summary>The last failure line's reason, or null when nothing failed in the log.</summary>
    public static string? Failure(IReadOnlyList<string> lines)
    {
        for (int i = lines.Count - 1; i >= 0; i--)
            if (FailureRx().Match(Bare(lines[i])) is { Success: true } m && m.Groups["why"].Value.Trim() is { Length: > 0 } why)
                return why;
        return null;
    }

    private static string Bare(string line) => line.TrimStart(' ', '\t', '→', '-', '*', '•', '>', '=', '[', ']').Trim();

    [GeneratedRegex(@"^(waiting for (active work|bots|replies)|draining)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DrainRx();

    [GeneratedRegex(@"^(installing|updating|pulling)\b", RegexOptions.IgnoreCase)]
    private static partial Regex InstallRx();

    [GeneratedRegex(@"^restart(ing)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex RestartRx();

    [GeneratedRegex(@"^(updated|installed|update complete)\b.*?(?:from\s+(?<from>\S+)\s+)?to\s+(?<to>\S+?)\.?$", RegexOptions.IgnoreCase)]
    private static partial Regex CompletedRx();

    [GeneratedRegex(@"^(error|failed|✗)\s*:?\s*(?<why>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex FailureRx();
}
