/*
 * Keeps per-account sets of profile names as sorted JSON string arrays in one cache file under
 * AppPaths.Root, and narrows those sets to the current roster. SettleBot does a read-modify-write
 * through ReadStringSet and WriteStringSet on the shared static Store, while PrunedVerified only
 * computes a set and touches no storage.
 */
using System.IO;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Composer;
using IxdaZo.Services;

namespace IxdaZo.Features.ConnectApps;

/// <summary>
/// The <c>composio-cache.json</c> cache file and the per-profile verified sets kept
/// in it. Pure local-state accessors + the verified-set math that decides which
/// per-profile pills render "Active"; no network, no VM.
/// </summary>
internal static class ComposioLocalCache
{
    public static JsonFileStore Store { get; } =
        new(Path.Combine(AppPaths.Root, "composio-cache.json"));

    /// <summary>
    /// A missing or empty value, or one that J.Parse does not return as a JsonArray, yields an
    /// empty set. Elements that J.AsString maps to null are dropped by OfType.
    /// </summary>
    public static HashSet<string> ReadStringSet(string key)
    {
        var raw = Store.Get(key);
        if (string.IsNullOrEmpty(raw))
        {
            return new HashSet<string>();
        }

        if (J.Parse(raw) is not JsonArray arr)
        {
            return new HashSet<string>();
        }

        return arr.Select(J.AsString).OfType<string>().ToHashSet(StringComparer.Ordinal);
    }

    public static void WriteStringSet(string key, IEnumerable<string> values)
    {
        // Deduplicating and sorting ordinally makes equal sets serialize to the same string, e.g.
        // {"b","a","b"} becomes ["a","b"].
        var list = values.Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        // An empty set is stored as null rather than "[]", and ReadStringSet reads either back as
        // an empty set.
        if (list.Count == 0)
        {
            Store.Set(key, null);
            return;
        }

        var arr = new JsonArray();
        foreach (var value in list)
        {
            arr.Add(value);
        }

        Store.Set(key, arr.ToJsonString());
    }

    /// <summary>
    /// Each account gets its own key in the shared file, e.g. "acct1" gives
    /// "connectapps.verified.acct1".
    /// </summary>
    public static string VerifiedKey(string accountId) => $"connectapps.verified.{accountId}";

    /// <summary>
    /// Prunes a per-profile verified set against the CURRENT roster: intersect with
    /// `watched`. Leaked names for profiles that left the roster (and watched
    /// profiles nothing has leaked for yet) drop out, so they read as "Not
    /// connected". Empty roster → the set is returned unfiltered (sentinel, the same
    /// "have we seen a roster yet" convention the callers use).
    ///
    /// A bot's set is never cleared on a watched-set change: the group-chat rename
    /// that adds an app trips last-verified from a bot's still-empty roster first,
    /// and clearing then would erase the green pill the bot's OWN later event hasn't
    /// re-delivered yet. Pruning by intersection is idempotent in that order AND
    /// order-free: intersect(intersect(leaked, old), new) ==
    /// intersect(leaked, new). Both callers apply it before writing.
    /// </summary>
    public static HashSet<string> PrunedVerified(HashSet<string> verified, IReadOnlyList<string> roster)
        => roster.Count == 0 ? verified : verified.Intersect(roster, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Persist a verify's SETTLED green pills (Iris's per-bot verified sets, composio-
    /// cache.json). Monotonic add — a second pill turning green never un-greens the
    /// first. The payload lists every profile that leaked its just-verified name
    /// (the rename eventually reaches all bots); components without a profile bucket
    /// (e.g. the Iris group) just don't map.
    /// </summary>
    public static void SettleBot(string profile, string accountId)
    {
        // Adding a profile already in the set changes nothing, so repeated settles for the same
        // profile rewrite the same sorted array.
        var cache = ReadStringSet(VerifiedKey(accountId));
        cache.Add(profile);
        WriteStringSet(VerifiedKey(accountId), cache);
    }
}
