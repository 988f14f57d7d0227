using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities;

/// <summary>Turns an MCP name into the title a person expects: <c>github</c> reads as GitHub, not Github.</summary>
public static class ConnectorTitle
{
    /// <summary>
    /// Keys are lowercase because lookups lowercase the name first.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Known = new Dictionary<string, string>
    {
        ["github"] = "GitHub",
        ["gitlab"] = "GitLab",
        ["linkedin"] = "LinkedIn",
        ["youtube"] = "YouTube",
        ["hubspot"] = "HubSpot",
        ["clickup"] = "ClickUp",
        ["openai"] = "OpenAI",
        ["postgresql"] = "PostgreSQL",
        ["mongodb"] = "MongoDB",
        ["icloud"] = "iCloud",
        ["paypal"] = "PayPal",
        ["bigquery"] = "BigQuery",
        ["wordpress"] = "WordPress",
        ["airtable"] = "Airtable",
        ["composio"] = "Composio",
    };

    public static string Title(string name)
    {
        // A whole-name match wins: "GITHUB" and "GitHub" both give GitHub. Unlike DisplayName,
        // mixed case is not passed through here, and spaces also split words.
        if (Known.TryGetValue(name.ToLowerInvariant(), out var known)) return known;
        // Acronyms keep their capitals; other words are simply capitalised.
        var words = name.Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.ToLowerInvariant() switch
            {
                "mcp" => "MCP",
                "api" => "API",
                var key when Known.TryGetValue(key, out var word) => word,
                _ => char.ToUpperInvariant(w[0]) + w[1..],
            })
            .ToList();
        // A name made only of separators comes back as given.
        return words.Count == 0 ? name : string.Join(" ", words);
    }

    public const string BusyCheck = "The gateway was too busy to check this connector. Try again.";

    /// <summary>
    /// The number after "timed out after" is required, so a bare "timed out" is not treated as busy
    /// and instead reaches the reachability message. The dot in "didn.t" accepts any apostrophe.
    /// </summary>
    static readonly Regex ClientTimeout = new(
        @"took too long to answer|didn.t answer in time|may be busy|too busy|gateway (?:is |was )?busy|request timed out after \d+",
        RegexOptions.IgnoreCase);

    public static bool IsBusy(string error) => ClientTimeout.IsMatch(error);

    /// <summary>A failed connector test as one sentence in plain language: the RPC timeout quoted in the log means
    /// "the check took too long", and a missing launch command needs a different fix from a bad address. Pure, so the
    /// wording is testable.</summary>
    public static string FailureDetail(string error, bool hasCommand, bool hasUrl)
    {
        // Busy is tested before the missing command and address check, so a timeout is never
        // reported as bad configuration.
        if (IsBusy(error))
            return BusyCheck;
        if (!hasCommand && !hasUrl)
            return "This connector has no server address or launch command. Correct its gateway configuration, then try again.";
        // The text is lowercased once, so the patterns below need no IgnoreCase.
        var text = error.ToLowerInvariant();
        if (Regex.IsMatch(text, "no such file|enoent|cannot find module|module not found"))
            return "A required program or file is missing on the gateway. Install it or correct the launch path there, then try again.";
        // Order matters: credentials are tested before timeouts and connection errors, so an auth
        // failure that also mentions a closed connection reads as a credentials problem.
        if (Regex.IsMatch(text, "401|403|unauthori[sz]ed|token|oauth|api.?key|authentication"))
            return "The connector needs valid credentials on the gateway. Update its sign-in or API key there, then try again.";
        if (Regex.IsMatch(text, "timeout|timed out"))
            return "The gateway could not reach this connector in time. Check the server address and network, then try again.";
        // "connect" also matches "connection" and "disconnected". Timeouts are tested first, so
        // "connect timeout" reads as a timeout.
        if (Regex.IsMatch(text, "reset|refused|closed|connect"))
            return "The connector ended or refused the connection. Check that its server is running and its address is correct, then try again.";
        return "The gateway could not start this connector. Check its launch command, server address and gateway logs, then try again.";
    }
}
