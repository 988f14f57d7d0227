/*
 * Turns pooled credential records and usage data into display text and add-account command
 * strings, with no network access. Every provider-facing helper first normalizes its id through
 * PoolKey, so aliases and letter case map to one pool key before any set lookup or switch.
 * AccountViews is the main path. It orders the entries, pairs each with its usage account, picks
 * the tightest usage window, derives a tone and primary flag, and builds a detail line from
 * ShortWindowTitle, SourceLabel and DisplayName. The command builders pass user text through
 * SanitizeLabel and SanitizeTerminalCommand before it reaches a terminal line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Settings;

/// <summary>
/// A pooled credential's display contract. Pure: no transport here.
/// </summary>
public static class CredentialPoolSupport
{
    /// <summary>
    /// Providers whose pool can take another account through an OAuth sign-in.
    /// </summary>
    public static readonly HashSet<string> OAuthCapableProviders =
        new(StringComparer.OrdinalIgnoreCase) { "anthropic", "quavavan", "openai-codex", "xai-oauth", "qwen-oauth", "minimax-oauth", "openrouter" };

    /// <summary>
    /// Providers that never take a pasted API key.
    /// </summary>
    public static readonly HashSet<string> ApiKeyExcludedProviders =
        new(StringComparer.OrdinalIgnoreCase) { "quavavan", "openai-codex", "xai-oauth", "qwen-oauth", "minimax-oauth", "copilot", "copilot-acp", "moa" };

    /// <summary>
    /// Null becomes empty, then the id is trimmed and lower-cased. Two alias forms fold into the
    /// same pool key as their parent provider, and everything else passes through unchanged, so an
    /// empty or whitespace id yields an empty key.
    /// </summary>
    public static string PoolKey(string providerId)
    {
        string trimmed = (providerId ?? "").Trim().ToLowerInvariant();
        if (trimmed == "claude-code" || trimmed.StartsWith("claude-subscription", StringComparison.Ordinal))
        {
            return "anthropic";
        }
        return trimmed;
    }

    /// <summary>
    /// Membership is tested on the normalized key, so an alias id answers the same as the provider
    /// it folds into.
    /// </summary>
    public static bool SupportsOAuthAdd(string providerId) =>
        OAuthCapableProviders.Contains(PoolKey(providerId));

    /// <summary>
    /// An empty key is rejected outright, so a null or blank id never counts as able to take an API
    /// key, even though it is absent from the exclusion set.
    /// </summary>
    public static bool SupportsApiKeyAdd(string providerId)
    {
        string key = PoolKey(providerId);
        return key.Length > 0 && !ApiKeyExcludedProviders.Contains(key);
    }

    /// <summary>
    /// Known keys get fixed titles. Any other key falls back to the shared model-name lookup, and
    /// when that yields null or an empty string the raw pool key is shown.
    /// </summary>
    public static string ProviderDisplayTitle(string providerId)
    {
        string key = PoolKey(providerId);
        return key switch
        {
            "anthropic" => "Claude (Anthropic)",
            "openai-codex" => "ChatGPT / Codex",
            "openrouter" => "OpenRouter",
            "quavavan" => "Quavavan Portal",
            "openai" => "OpenAI",
            _ => ModelNames.ProviderDisplayName(key) is { Length: > 0 } pretty ? pretty : key,
        };
    }

    /// <summary>
    /// Unknown keys, including an empty one, get the generic "Provider Account" title rather than
    /// an error.
    /// </summary>
    public static string OAuthAccountTitle(string providerId) => PoolKey(providerId) switch
    {
        "anthropic" => "Claude Account",
        "openai-codex" => "ChatGPT / Codex Account",
        "quavavan" => "Quavavan Account",
        "xai-oauth" => "xAI Grok Account",
        "qwen-oauth" => "Qwen Account",
        "minimax-oauth" => "MiniMax Account",
        "openrouter" => "OpenRouter Browser Sign-In",
        _ => "Provider Account",
    };

    /// <summary>
    /// Only two keys have specific copy; every other key, whether OAuth-capable or not, shares the
    /// generic terminal sign-in sentence.
    /// </summary>
    public static string OAuthSignInDetail(string providerId) => PoolKey(providerId) switch
    {
        "anthropic" => "Signs in to another Claude Pro or Max subscription via Taltedex’s built-in OAuth flow. When one account hits its 5-hour or weekly limit, Taltedex jumps straight to the next.",
        "openai-codex" => "Signs in to another ChatGPT or Codex subscription. Taltedex automatically switches when one hits a usage cap.",
        _ => "Signs in to another account in Taltedex’s Terminal so it joins this provider’s automatic rotation.",
    };

    /// <summary>
    /// Keep letters, digits, spaces, '-', '.' and '_', collapse whitespace
    /// and cap the result at 40 characters.
    /// </summary>
    public static string SanitizeLabel(string raw)
    {
        // Characters are filtered first and whitespace is collapsed afterwards, so removed
        // characters can leave runs of spaces that then shrink to one; for example "  my  key!! "
        // becomes "my key".
        var filtered = new StringBuilder();
        foreach (char ch in raw ?? "")
        {
            bool allowed = char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_';
            if (allowed)
            {
                filtered.Append(ch);
            }
        }
        // Splitting with a null separator splits on any whitespace and drops empty pieces, which
        // also trims both ends before the 40-character cut.
        string collapsed = string.Join(' ', filtered.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cap is applied after collapsing, so a label of 50 letters keeps only its first 40.
        return collapsed.Length > 40 ? collapsed[..40] : collapsed;
    }

    /// <summary>
    /// Command text for adding another OAuth account to a provider's pool.
    /// </summary>
    public static string OAuthAddCommand(string providerId, string? label = null)
    {
        // The command always uses the normalized pool key, so an alias id produces the same
        // command as its parent provider.
        string key = PoolKey(providerId);
        string text = $"taltedex auth add {key} --type oauth";
        string safe = SanitizeLabel(label ?? "");
        if (safe.Length > 0)
        {
            // A label containing a space is wrapped in single quotes so the terminal sees it as
            // one argument. SanitizeLabel has already removed every quote character, so the label
            // cannot close the quotes early. A blank or fully filtered label adds no flag at all.
            text += safe.Contains(' ') ? $" --label '{safe}'" : $" --label {safe}";
        }
        return text;
    }

    /// <summary>
    /// Trimmed command text, or null when it is empty or carries an embedded
    /// CR, LF or NUL that would make a single command run as several.
    /// </summary>
    public static string? SanitizeTerminalCommand(string? raw)
    {
        // Only surrounding whitespace is removed; inner spaces and tabs stay, and null is treated
        // like empty.
        string trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }
        // This check runs after trimming, so a single trailing newline is stripped and accepted,
        // while a newline between two commands causes rejection.
        if (trimmed.Contains('\0') || trimmed.Contains('\r') || trimmed.Contains('\n'))
        {
            return null;
        }
        return trimmed;
    }

    /// <summary>
    /// The provider part is the normalized key, so alias ids read and write the same config entry.
    /// </summary>
    public static string StrategyConfigKey(string providerId) =>
        "credential_pool_strategies." + PoolKey(providerId);

    /// <summary>
    /// The config value at the provider's key is read as text and handed to the strategy parser; a
    /// missing node passes null to the parser.
    /// </summary>
    public static CredentialPoolStrategy Strategy(string providerId, JsonNode? config)
    {
        JsonNode? node = ConfigPath.Get(config, StrategyConfigKey(providerId));
        return CredentialPoolStrategyText.Parse(node?.AsValue()?.ToString());
    }

    /// <summary>
    /// The credential record's own label: raw OAuth/device-code markers a
    /// user should never see (taltedex_pkce, device_code, …) become friendly
    /// provider-aware copy; anything else is shown as-is.
    /// </summary>
    public static string DisplayName(CredentialPoolEntry entry, string providerId, int index)
    {
        // The index comes from the caller. In AccountViews it is the 1-based position after
        // sorting, so the same entry can get a different number when priorities change.
        string key = PoolKey(providerId);
        string rawLabel = entry.Label.Trim();
        // Matching is case-insensitive on the trimmed label. An empty label takes the same branch
        // as the raw sign-in markers, becoming "Account 2" or a provider-specific "… Account 2"
        // for index 2. Unmatched labels are returned trimmed, with their case kept.
        return rawLabel.ToLowerInvariant() switch
        {
            "taltedex_pkce" or "anthropic_oauth" or "" => key == "anthropic" ? $"Claude Account {index}" : $"Account {index}",
            "claude_code" => "Claude Code",
            "anthropic_api_key" => "Anthropic API Key",
            "openrouter_api_key" => "OpenRouter API Key",
            "openai_api_key" => "OpenAI API Key",
            "device_code" => key == "openai-codex" ? $"Codex Account {index}" : $"Account {index}",
            _ => rawLabel,
        };
    }

    /// <summary>
    /// The credential record's provenance in friendly copy.
    /// </summary>
    public static string SourceLabel(CredentialPoolEntry entry)
    {
        // The checks run in order on a lower-cased copy, so a source containing several markers
        // gets the phrase for the first one matched.
        string source = entry.Source.ToLowerInvariant();
        if (source.StartsWith("env:", StringComparison.Ordinal))
        {
            // The variable name is cut from the original Source, so it keeps its case:
            // "ENV:MY_KEY" matches the lower-cased prefix and shows as "Environment key (MY_KEY)".
            return $"Environment key ({entry.Source[4..]})";
        }
        if (source.Contains("claude_code", StringComparison.Ordinal))
        {
            return "Claude Code login";
        }
        if (source.Contains("taltedex_pkce", StringComparison.Ordinal))
        {
            return "Taltedex sign-in";
        }
        if (source.Contains("device_code", StringComparison.Ordinal))
        {
            return "Device sign-in";
        }
        if (source.Contains("openrouter_pkce", StringComparison.Ordinal))
        {
            return "Browser sign-in";
        }
        // Only an exact "manual" source reaches this branch; the wording then depends on whether
        // the entry is an OAuth account.
        if (source == "manual")
        {
            return entry.IsOAuth ? "Added account" : "Added API key";
        }
        return entry.IsOAuth ? "Signed-in account" : "API key";
    }

    /// <summary>
    /// Strip a leading "Current "/"This ", map the known window names and
    /// otherwise title-case the first character.
    /// </summary>
    public static string ShortWindowTitle(string raw)
    {
        // Prefixes are tested in a fixed order, so "Current This week" loses both prefixes, while
        // "This Current week" loses only "This ".
        string t = raw.Trim();
        foreach (string pfx in new[] { "Current ", "This " })
        {
            if (t.StartsWith(pfx, StringComparison.OrdinalIgnoreCase))
            {
                t = t[pfx.Length..];
            }
        }
        // Example: "Current week" becomes "week", which maps to "Weekly"; an unmapped title such
        // as "tokens" becomes "Tokens".
        switch (t.ToLowerInvariant())
        {
            case "5h" or "5 hour" or "5-hour" or "session":
                return "Session";
            case "week" or "weekly":
                return "Weekly";
            case "month" or "monthly":
                return "Monthly";
            case "day" or "today" or "daily":
                // "day" and "today" both show as "Today"; only "daily" keeps the "Daily" wording.
                return t.ToLowerInvariant() == "daily" ? "Daily" : "Today";
            default:
                // Only the first character is upper-cased and the rest keeps its case; a blank
                // input becomes "Allowance".
                return t.Length == 0 ? "Allowance" : char.ToUpperInvariant(t[0]) + t[1..];
        }
    }

    /// <summary>
    /// One card per account in priority order — the name, kind badge, a
    /// one-line detail (status or usage left · reset time, then the token
    /// preview or source provenance), and its tone
    /// (ready/warning/limited/expired).
    /// </summary>
    public static IReadOnlyList<CredentialPoolAccountView> AccountViews(
        string providerId,
        IReadOnlyList<CredentialPoolEntry> entries,
        IReadOnlyList<UsageAccount>? usageAccounts = null,
        DateTimeOffset? now = null)
    {
        // Callers can pass a fixed now. Every reset comparison below uses this single instant, so
        // one call judges all windows against the same time.
        DateTimeOffset effectiveNow = now ?? DateTimeOffset.UtcNow;
        string key = PoolKey(providerId);
        // Priority is the ordering key and the record's own Index breaks ties, so the 1-based
        // display numbers follow this order rather than the stored index.
        var sorted = entries.OrderBy(e => e.Priority).ThenBy(e => e.Index).ToList();
        IReadOnlyList<UsageAccount> usage = usageAccounts ?? Array.Empty<UsageAccount>();
        bool primaryTaken = false;
        var views = new List<CredentialPoolAccountView>(sorted.Count);
        for (int i = 0; i < sorted.Count; i++)
        {
            CredentialPoolEntry entry = sorted[i];
            // Usage is matched by id first. A case-insensitive label match is tried only when no
            // id matches, and usage accounts with empty labels are never matched that way. With
            // duplicates, the first match wins.
            UsageAccount? account = usage.FirstOrDefault(u => u.Id == entry.Id)
                ?? usage.FirstOrDefault(u => u.Label.Length > 0
                    && string.Equals(u.Label, entry.Label, StringComparison.OrdinalIgnoreCase));
            string displayName = DisplayName(entry, key, i + 1);
            // The badge depends only on whether the entry is OAuth and on the pool key, not on
            // usage state.
            string badge = entry.IsOAuth
                ? (key == "anthropic" ? "Claude" : "Account")
                : "API Key";

            (UsageWindow Window, double LeftFraction)? tightest = null;
            if (account != null)
            {
                foreach (UsageWindow window in account.Windows)
                {
                    // A window whose reset time has passed counts as fully available. Otherwise
                    // the fraction left is 1 minus UsedPercent/100, clamped to 0..1: 80 used gives
                    // 0.2, and 130 used gives 0.
                    double left = window.ResetsAt is { } resetsAt && resetsAt <= effectiveNow
                        ? 1
                        : Math.Clamp(1 - window.UsedPercent / 100, 0, 1);
                    // The strict less-than keeps the earliest window on ties. The lowest fraction
                    // across all windows is the one that drives the tone and the detail line.
                    if (!tightest.HasValue || left < tightest.Value.LeftFraction)
                    {
                        tightest = (window, left);
                    }
                }
            }

            // Expired outranks everything else: a "dead" status or an unavailable usage account
            // marks the entry expired regardless of its windows.
            bool expired = entry.LastStatus == "dead" || account?.State == UsageAccountState.Unavailable;
            // Limited needs any one of three things: an "exhausted" status, a limited usage
            // account whose reset is unknown or still ahead, or a tightest window at or below
            // 0.005 left. So 99.6 percent used (0.004 left) counts as used up.
            bool limited = !expired && (entry.LastStatus == "exhausted"
                || (account?.State == UsageAccountState.Limited && (account.ResetsAt is not { } f || f > effectiveNow))
                || (tightest.HasValue && tightest.Value.LeftFraction <= 0.005));
            // Warning covers 0.005 < left < 0.25. With 80 percent used (0.2 left) the account
            // warns; with 75 percent used (exactly 0.25 left) it is ready.
            bool warning = !expired && !limited && tightest.HasValue && tightest.Value.LeftFraction < 0.25;
            CredentialPoolAccountTone tone;
            bool isPrimary;
            // Only the first ready or warning entry in sorted order becomes primary. Expired and
            // limited entries never take the flag, so a healthy entry lower down can become
            // primary.
            if (expired)
            {
                tone = CredentialPoolAccountTone.Expired;
                isPrimary = false;
            }
            else if (limited)
            {
                tone = CredentialPoolAccountTone.Limited;
                isPrimary = false;
            }
            else if (warning)
            {
                tone = CredentialPoolAccountTone.Warning;
                isPrimary = !primaryTaken;
                if (isPrimary)
                {
                    primaryTaken = true;
                }
            }
            else
            {
                tone = CredentialPoolAccountTone.Ready;
                isPrimary = !primaryTaken;
                if (isPrimary)
                {
                    primaryTaken = true;
                }
            }

            var parts = new List<string>();
            if (expired)
            {
                parts.Add("Sign-in expired");
            }
            else if (limited)
            {
                // The account-level reset wins over the window reset, and only future times are
                // shown; with neither in the future the line says just "Cooling down".
                if (account?.ResetsAt is { } resetsAt && resetsAt > effectiveNow)
                {
                    parts.Add("Cooling down · resets " + UsageDates.Until(resetsAt, effectiveNow));
                }
                else if (tightest?.Window.ResetsAt is { } twResetsAt && twResetsAt > effectiveNow)
                {
                    parts.Add("Used up · resets " + UsageDates.Until(twResetsAt, effectiveNow));
                }
                else
                {
                    parts.Add("Cooling down");
                }
            }
            else if (tightest.HasValue)
            {
                // Example: a "Current week" window with 0.4 left and a future reset gives
                // "Weekly", the percent text, " left" and " · resets …"; a reset already past
                // leaves out the reset part.
                var (window, left) = tightest.Value;
                string line = ShortWindowTitle(window.Label) + " " + UsageLimitsModel.Percent(left) + " left";
                if (window.ResetsAt is { } resetsAt && resetsAt > effectiveNow)
                {
                    line += " · resets " + UsageDates.Until(resetsAt, effectiveNow);
                }
                parts.Add(line);
            }
            else
            {
                // With no usage windows, "Active" marks the primary only when there are other
                // accounts to switch between; a lone account reads "Ready".
                parts.Add(isPrimary && sorted.Count > 1 ? "Active" : "Ready");
            }

            // The second part is always present: the token preview when it is non-empty, otherwise
            // the friendly source. The detail line therefore always has two parts joined by " · ".
            parts.Add(entry.TokenPreview.Length > 0 ? entry.TokenPreview : SourceLabel(entry));

            // LeftFraction is null when no usage account matched or the matched account had no
            // windows.
            views.Add(new CredentialPoolAccountView(entry, displayName, badge, string.Join(" · ", parts), tone, tightest?.LeftFraction, isPrimary));
        }

        return views;
    }

    /// <summary>
    /// A provider row's secondary badge: null with one account or fewer,
    /// else "{n} accounts · Auto-switch".
    /// </summary>
    public static string? ProviderListBadge(int accountCount) =>
        accountCount > 1 ? $"{accountCount} accounts · Auto-switch" : null;

    /// <summary>
    /// The caption under a provider's accounts, keyed off how many it has
    /// and where they are stored.
    /// </summary>
    public static string SectionFooter(string providerName, int count, string hostPhrase) => count switch
    {
        0 => $"Add accounts or API keys for {providerName}. With two or more, Taltedex jumps to the next one automatically when one hits a limit.",
        1 => $"Add a second {providerName} account and Taltedex will automatically jump to it if this one runs out. Stored on {hostPhrase}.",
        _ => $"Taltedex automatically jumps to the next healthy account if one hits a rate limit or quota. Stored on {hostPhrase}.",
    };
}
