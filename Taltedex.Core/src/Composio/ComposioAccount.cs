/*
 * Reads connected-account and toolkit rows from router bodies, classifies account status and works
 * out account aliases. ComposioToolkit.Read reads its connected_account through
 * ComposioAccount.Read, and the toolkit's Connected and NeedsSignIn flags defer to that account,
 * with a missing account counting as false for both. ComposioAlias holds the alias rules:
 * Normalized cleans typed text, Suggestion builds a candidate from an e-mail address through
 * Normalized, and Shown gives the display form used by ComposioAccount.Title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composio;

/// <summary>
/// A connected account on any toolkit.
/// </summary>
public sealed record ComposioAccount(
    string Id,
    string Status,
    string Reason,
    string CreatedAt,
    string Alias = "",
    string WordId = "")
{
    /// <summary>
    /// Read upper-cases the status, so a lowercase "active" in the body still matches here; an
    /// empty or unknown status is neither active, connected nor in need of sign-in.
    /// </summary>
    public bool IsActive => Status == "ACTIVE";

    /// <summary>ACTIVE, EXPIRED or INACTIVE: the account has been connected at some point.</summary>
    public bool WasConnected => Status is "ACTIVE" or "EXPIRED" or "INACTIVE";

    /// <summary>
    /// An account that was connected and lapsed — <c>EXPIRED</c> or <c>INACTIVE</c> —
    /// and needs a fresh link.
    /// </summary>
    public bool NeedsSignIn => Status is "EXPIRED" or "INACTIVE";

    public static ComposioAccount? Read(JsonNode? value)
    {
        if (value is null) { return null; }
        // The id comes from id, falling back to nanoid; a row with neither is skipped by returning
        // null.
        var id = J.Text(value, "id") ?? J.Text(value, "nanoid");
        if (id is null) { return null; }
        // The snake_case field wins over its camelCase form for the reason and the creation time,
        // and every missing text becomes an empty string rather than null.
        return new ComposioAccount(
            id,
            (J.Text(value, "status") ?? "").ToUpperInvariant(),
            J.Text(value, "status_reason") ?? J.Str(value, "statusReason") ?? "",
            J.Text(value, "created_at") ?? J.Str(value, "createdAt") ?? "",
            J.Text(value, "alias") ?? "",
            J.Text(value, "word_id") ?? "");
    }

    /// <summary>Display title: the shown alias when set, otherwise "Account N".</summary>
    public string Title(int number) =>
        !string.IsNullOrEmpty(Alias) ? ComposioAlias.Shown(Alias) : $"Account {number}";

    /// <summary>Display title: the shown alias when set, otherwise the identity's email,
    /// otherwise "Account N".</summary>
    public string Title(int number, ComposioIdentity? identity)
    {
        // The alias comes first, then the identity's e-mail, then the numbered fallback, so an
        // aliased account never shows its e-mail as the title; EmailLine shows it underneath
        // instead.
        if (!string.IsNullOrEmpty(Alias)) { return ComposioAlias.Shown(Alias); }
        if (!string.IsNullOrEmpty(identity?.Email)) { return identity!.Email!; }
        return $"Account {number}";
    }

    /// <summary>The email line shown under an aliased account, or <c>null</c> when the
    /// account has no alias or no email is known.</summary>
    public string? EmailLine(ComposioIdentity? identity) =>
        string.IsNullOrEmpty(Alias) || string.IsNullOrEmpty(identity?.Email) ? null : identity!.Email;
}

/// <summary>
/// Account alias rules: 1-32 lowercase letters, numbers, and dashes.
/// </summary>
public static class ComposioAlias
{
    public const int MaxLength = 32;

    // Consumer mail domains; an address on one of these suggests `personal`.
    public static readonly IReadOnlySet<string> PersonalDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com",
        "icloud.com", "me.com", "mac.com", "yahoo.com", "ymail.com", "aol.com", "proton.me",
        "protonmail.com", "pm.me", "gmx.com", "gmx.net", "fastmail.com", "hey.com", "zoho.com",
        "yandex.com", "mail.com",
    };

    // Second-level labels such as the `co` in `co.uk`, so they are never taken as the site name.
    static readonly IReadOnlySet<string> SecondLevelTlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "co", "com", "org", "net", "ac", "gov", "edu",
    };

    /// <summary>
    /// Lower-cases the input, keeps a-z and 0-9, turns each run of dashes, underscores and
    /// whitespace into one dash, and drops every other character. It returns null when nothing is
    /// left. Example: " Work_ Mail!! " gives "work-mail", because the leading space is skipped, "_
    /// " collapses to one dash, the "!!" is dropped and the final dash is trimmed.
    /// </summary>
    public static string? Normalized(string typed)
    {
        var sb = new StringBuilder(Math.Min(typed.Length, MaxLength));
        bool lastDash = false;
        foreach (var raw in typed.ToLowerInvariant())
        {
            if (raw is >= 'a' and <= 'z' || raw is >= '0' and <= '9')
            {
                sb.Append(raw);
                lastDash = false;
            }
            else if (raw is '-' or '_' || char.IsWhiteSpace(raw))
            {
                // A separator is ignored at the start and directly after another separator, so no
                // leading or doubled dash forms; a dropped character such as "!" does not reset
                // lastDash.
                if (sb.Length > 0 && !lastDash) { sb.Append('-'); lastDash = true; }
            }
        }
        while (sb.Length > 0 && sb[^1] == '-') { sb.Length--; }
        // Cutting to MaxLength can leave a dash as the last character, so the trailing trim is
        // repeated after the cut.
        if (sb.Length > MaxLength) { sb.Length = MaxLength; }
        while (sb.Length > 0 && sb[^1] == '-') { sb.Length--; }     // can't end on a dash
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>The alias for display: its dash-separated words, each capitalised, joined by spaces.</summary>
    public static string Shown(string alias) =>
        string.Join(" ", alias.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    /// <summary>
    /// Suggestion from an email identity: <c>you@acme.com.au</c> →
    /// <c>acme</c> (site), <c>you</c> as fallback (personal).
    /// </summary>
    /// <param name="taken">Aliases already in use on the toolkit; a candidate is
    /// skipped when it's taken.</param>
    public static string? Suggestion(string email, IReadOnlySet<string>? taken = null)
    {
        if (!ComposioWhoAmI.LooksLikeEmail(email)) { return null; }
        var at = email.IndexOf('@');
        // An "@" at the very start or end is refused, so both the local part and the host are
        // non-empty.
        if (at <= 0 || at >= email.Length - 1) { return null; }

        var local = email[..at].ToLowerInvariant();
        var host = email[(at + 1)..].ToLowerInvariant();

        string? site;
        // The host is already lower-cased, and the set ignores case anyway.
        if (PersonalDomains.Contains(host)) { site = "personal"; }
        else
        {
            var labels = host.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (labels.Count > 1) { labels.RemoveAt(labels.Count - 1); }        // drop the real TLD
            if (labels.Count > 1 && SecondLevelTlds.Contains(labels[^1])) { labels.RemoveAt(labels.Count - 1); }
            site = labels.Count > 0 ? Normalized(labels[^1]) : null;
        }

        var plus = local.IndexOf('+');
        var fallback = Normalized((plus >= 0 ? local[..plus] : local).Replace('.', '-'));

        // The site name is tried before the local-part name. A candidate is skipped when it is
        // null or already in taken, and null is returned when both are skipped.
        foreach (var candidate in new[] { site, fallback })
        {
            if (candidate is not null && (taken is null || !taken.Contains(candidate))) { return candidate; }
        }
        return null;
    }
}

/// <summary>
/// A Composio toolkit as the router reports it, with its connected account.
/// </summary>
public sealed record ComposioToolkit(
    string Slug,
    string Name,
    string Logo,
    string Description,
    bool NoAuth,
    ComposioAccount? Account,
    IReadOnlyList<string> ManagedSchemes)
{
    public string Id => Slug;
    /// <summary>
    /// Lapsed accounts count as connected, so a toolkit can be Connected and NeedsSignIn at the
    /// same time.
    /// </summary>
    public bool Connected => Account?.WasConnected ?? false;
    public bool NeedsSignIn => Account?.NeedsSignIn ?? false;

    /// <summary>
    /// Reads <c>composio_managed_auth_schemes</c> and <c>is_no_auth</c>, falling back to
    /// <c>meta.isNoAuth</c>.
    /// </summary>
    public static ComposioToolkit? Read(JsonNode? row)
    {
        // A row without a slug yields no toolkit.
        if (J.Text(row, "slug") is not string slug) { return null; }
        var meta = J.Obj(row, "meta");
        // A missing schemes array reads as empty, and only entries that convert to a non-null
        // string are kept.
        var schemes = (J.Arr(row, "composio_managed_auth_schemes") ?? new JsonArray())
            .Select(J.AsString).OfType<string>().ToList();
        // Name falls back to the slug. When is_no_auth is present it decides NoAuth; otherwise
        // meta.isNoAuth must be true, and a missing value means false.
        return new ComposioToolkit(
            slug,
            J.Text(row, "name") ?? slug,
            J.Str(meta, "logo") ?? "",
            J.Str(meta, "description") ?? "",
            J.Bool(row, "is_no_auth") ?? J.Bool(meta, "isNoAuth") == true,
            ComposioAccount.Read(J.Get(row, "connected_account")),
            schemes);
    }
}

/// <summary>One page of toolkits.</summary>
public sealed record ToolkitPage(IReadOnlyList<ComposioToolkit> Items, string? Next);
