using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composer;

/// <summary>
/// How a line is read as a slash command. One rule for the composer's own
/// highlighting and for deciding to show the panel, so they cannot disagree.
/// </summary>
public static class SlashCommand
{
    // A `/` at the start of the prompt that runs to whitespace or the end. The
    // rest of a word after the `/` is whatever has been typed so far, including
    // nothing at all.
    private static readonly Regex Pattern = new(@"^/[^\s/]*(?:\s|$)");

    /// <summary>
    /// Trimming both ends lets "  /help" count as a command. A path such as "/usr/bin" does not
    /// count, because the word may not hold a second `/`.
    /// </summary>
    public static bool Matches(string text) => Pattern.IsMatch(text.Trim());

    /// <summary>
    /// The name a command is being run under, lower-cased, and whatever follows
    /// it. A bare slash, or one followed by whitespace, parses to empty parts.
    /// </summary>
    public static (string Name, string Argument) Parse(string command)
    {
        // Every leading slash is stripped, so "//help" parses to "help" even though Matches
        // rejects it.
        var trimmed = command.TrimStart('/');
        // No name means no argument either: "/ foo" gives two empty parts, not an argument of
        // "foo".
        if (trimmed.Length == 0 || char.IsWhiteSpace(trimmed[0])) return ("", "");

        var split = 0;
        while (split < trimmed.Length && !char.IsWhiteSpace(trimmed[split])) split++;
        // The name runs to the first whitespace, and the rest is trimmed. For example, "/Help  foo
        // bar " gives ("help", "foo bar").
        return (trimmed[..split].ToLowerInvariant(), trimmed[split..].Trim());
    }
}

/// <summary>
/// The catalogs already fetched, shared by every composer so that opening the
/// drawer for a second conversation comes out of memory, and the agent is only
/// asked again once the old answer is stale.
///
/// Catalogs are kept per account and scope, and the latest one per account and
/// agent profile.
/// </summary>
public sealed class CommandsCatalogCache
{
    /// <summary>How long a catalog is listed without asking the agent again.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(1);

    /// <summary>The one cache for the whole app, so every composer shares it.</summary>
    public static CommandsCatalogCache Shared { get; } = new();

    /// <summary>
    /// Only scoped entries carry a time. Fresh treats an entry exactly one hour old as stale, and
    /// Cached ignores age altogether.
    /// </summary>
    private readonly ConcurrentDictionary<(string Account, string Scope), (CommandsCatalog Catalog, DateTimeOffset At)> _entries = new();
    /// <summary>
    /// These entries hold no time, so Latest returns a catalog however old it is.
    /// </summary>
    private readonly ConcurrentDictionary<(string Account, string Profile), CommandsCatalog> _latest = new();

    /// <summary>What was fetched for this scope, while it is still within the hour.</summary>
    public CommandsCatalog? Fresh(string account, string scope) =>
        _entries.TryGetValue((account, scope), out var entry) && DateTimeOffset.UtcNow - entry.At < FreshFor
            ? entry.Catalog
            : null;

    /// <summary>What was fetched for this scope, however old it is.</summary>
    public CommandsCatalog? Cached(string account, string scope) =>
        _entries.TryGetValue((account, scope), out var entry) ? entry.Catalog : null;

    /// <summary>What arrived, kept under its own scope and also as the latest answer
    /// for the profile it serves.</summary>
    public void Store(CommandsCatalog catalog, string account, string scope, string profile)
    {
        // Storing again replaces the catalog and restarts its hour.
        _entries[(account, scope)] = (catalog, DateTimeOffset.UtcNow);
        _latest[(account, profile)] = catalog;
    }

    /// <summary>The most recent catalog for a profile, whichever scope it arrived for.</summary>
    public CommandsCatalog? Latest(string account, string profile) =>
        _latest.GetValueOrDefault((account, profile));

    /// <summary>Drop everything kept for an account, for when it logs out.</summary>
    public void Forget(string account)
    {
        // The Keys of a ConcurrentDictionary are a snapshot, so removing entries inside the loop
        // is allowed.
        foreach (var key in _entries.Keys.Where(k => k.Account == account)) _entries.TryRemove(key, out _);
        foreach (var key in _latest.Keys.Where(k => k.Account == account)) _latest.TryRemove(key, out _);
    }
}
