using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// <summary>
/// Durable identity keys and the ledger ID grammar — [a-z0-9-]{6,96}, generated with
/// randomness. Base36 stamps are lexicographically ordered by time so the text directory index
/// sorts lexically. Pure apart from randomness; an injectable clock keeps stamps deterministic.
/// </summary>
public static class GroupKeys
{
    /// <summary>
    /// Digits sort before letters, so stamps of equal length sort lexically in numeric order.
    /// </summary>
    const string Alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";

    /// <summary>A bot's own marks inside the durable LEDGER key its host advertises as
    /// `gw:&lt;owner&gt;/&lt;roomId&gt;` while awake. Bare owner marks (offline, or an older host
    /// without the unified ledger) still match — compatibility only, never a writer path.</summary>
    public static string HostedKey(string owner, string roomId) => $"gw:{owner}/{roomId}";

    /// <summary>v2 durable room key: keyed by v1 roomId when the ledger had one, else the
    /// legacy physical name. The name is display + a seed only, never the key.</summary>
    public static string RoomKey(string? roomId, string name) =>
        string.IsNullOrEmpty(roomId) ? $"name:{name}" : $"id:{roomId}";

    /// <summary>Immutable member key: owner, source identity, member name (collisions allowed).
    /// Source identity = manifest connection id; id-less singles fall back to the display name
    /// (still unique per owner). Asks and freezes key on THIS, never on source order — a
    /// malicious source cannot buy a member into a query snapshot.</summary>
    public static string MemberKey(GroupMember member) =>
        member.SourceScoped && !string.IsNullOrEmpty(member.ConnectionId)
            ? $"{member.ConnectionId}::{member.Name}"
            : member.Name;

    /// <summary>Typed normalization: a null/empty v1 thread tag means LEGACY, never empty
    /// text — and the two must be distinct physical sessions.</summary>
    public static string Thread(string? thread) => string.IsNullOrEmpty(thread) ? "legacy" : thread;

    public static string SessionKey(string thread, string memberKey) => $"thread:{thread}::{memberKey}";
    /// <summary>Read-head values are valid only for their exact thread.</summary>
    public static string WatermarkKey(string thread, string memberKey) => $"{thread}::{memberKey}";
    public static string MuteKey(string roomKey) => $"room:{roomKey}";
    public static string PinEntry(string roomKey) => $"group:{roomKey}";

    public static string Random5()
    {
        var chars = new char[5];
        // 36^5 = 60,466,176 possible suffixes. They come from Random.Shared, so they are not
        // unpredictable.
        for (var i = 0; i < chars.Length; i++) chars[i] = Alphabet[Random.Shared.Next(Alphabet.Length)];
        return new string(chars);
    }

    static string Base36(long value)
    {
        if (value == 0) return "0";
        var chars = new List<char>();
        // Math.Abs throws OverflowException for long.MinValue.
        var v = Math.Abs(value);
        // Example: 1000 = 27·36 + 28, which gives "rs". Lexical order only holds among stamps of
        // the same length. Millisecond values below 36^8 give at most 8 digits.
        while (v > 0) { chars.Insert(0, Alphabet[(int)(v % 36)]); v /= 36; }
        return (value < 0 ? "-" : "") + new string(chars.ToArray());
    }

    /// Lexically sortable stamps (the natural read of "sortable time prefixes").
    public static string Stamp(DateTimeOffset? now = null) =>
        Base36((now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());

    /// <summary>
    /// Shape is "r" + stamp + "-" + 5 characters. An 8-digit stamp gives 15 characters, inside the
    /// [a-z0-9-]{6,96} grammar.
    /// </summary>
    public static string NewRoomId(DateTimeOffset? now = null) => $"r{Stamp(now)}-{Random5()}";
    public static string NewThreadId(DateTimeOffset? now = null) => $"t{Stamp(now)}-{Random5()}";
    /// <summary>
    /// The default Guid format is 36 characters: lowercase hex plus four hyphens.
    /// </summary>
    public static string NewEntryId() => Guid.NewGuid().ToString().ToLowerInvariant();

    /// <summary>A host-created group transcript session. v1 has no opaque session id, so the
    /// fallback is this title shape.</summary>
    public static string SessionTitle(GroupRoom room, string thread) =>
        $"Group: {room.RoomId ?? room.Name} · {thread}";

    /// <summary>
    /// The ordinal check is case-sensitive and must match the SessionTitle prefix exactly.
    /// </summary>
    public static bool IsPlumbingTitle(string title) => title.StartsWith("Group: ", StringComparison.Ordinal);

    /// Cap a name to 64 user characters (the cap counts USER characters, not UTF-16 units).
    public static string CleanName(string raw) => Prefix(raw.Trim(), 64).Trim();

    internal static string Prefix(string s, int n)
    {
        if (n <= 0) return "";
        var iterator = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var count = 0;
        while (iterator.MoveNext())
            if (++count > n) return s[..iterator.ElementIndex];
        return s;
    }

    /// The 64-character cap counts USER characters — extended grapheme clusters — not UTF-16
    /// units, so an emoji cannot consume four slots of the limit.
    internal static int Characters(string s) => new System.Globalization.StringInfo(s).LengthInTextElements;

    public static string UniqueName(string raw, ISet<string> taken)
    {
        // Trimming before the cut and again after it removes spaces that the cut left at the end.
        var name = CleanName(raw);
        if (!taken.Contains(name)) return name;
        for (var n = 2; n <= 99; n++)
        {
            var suffix = $" {n}";
            // " 2" leaves room for 62 characters, so the result is 64. From 10 up, the suffix
            // takes 3, leaving 61.
            var candidate = Prefix(name, 64 - suffix.Length).Trim(' ') + suffix;
            if (!taken.Contains(candidate)) return candidate;
        }
        // 58 + 1 + 5 = 64 characters. This fallback is not checked against taken.
        return Prefix(name, 58) + " " + Random5();
    }

    // ------------------------------------------------------ membership list

    /// <summary>
    /// The membership list: nonempty `groups` wins; legacy `group` is the fallback (NEVER also
    /// emitted — rerouting must remove `group` and shrink; v1 backends fall back to the legacy
    /// string when `groups` is absent). Legacy hygiene — empty names, missing `groups`, mixed
    /// `group`+`groups` entries — each resolve to the legacy behavior.
    /// </summary>
    public static List<string> Groups(JsonObject meta)
    {
        // Any "groups" array decides the result, even an empty one. The legacy "group" key is read
        // only when "groups" is not an array.
        if (J.Get(meta, "groups") is JsonArray arr)
        {
            var seen = new HashSet<string>();
            // Non-string and empty entries are dropped. For duplicates, the first one is kept.
            return arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null!)
                .Where(s => s is { Length: > 0 } && seen.Add(s)).ToList();
        }
        return J.Get(meta, "group") is JsonValue v2 && v2.TryGetValue<string>(out var legacy) && legacy.Length > 0
            ? [legacy]
            : [];
    }

    /// Membership edits preserve unknown peer keys via an array patch.
    public static List<string>? MembershipAdding(JsonObject meta, string name)
    {
        var current = Groups(meta);
        // Null means no patch is needed.
        return current.Contains(name) ? null : [.. current, name];
    }

    public static List<string>? MembershipRemoving(JsonObject meta, string name)
    {
        var current = Groups(meta);
        return current.Contains(name) ? current.Where(n => n != name).ToList() : null;
    }

    public static List<string>? MembershipRenaming(JsonObject meta, string old, string @new)
    {
        var current = Groups(meta);
        // Distinct merges the renamed entry if the new name is already listed.
        return current.Contains(old)
            ? current.Select(n => n == old ? @new : n).Distinct().ToList()
            : null;
    }

    /// Array-valued patch: both keys always present so an empty array means NO GROUPS and the
    /// backend's key-present merge writes `groups` as `[]` rather than removing it. The legacy
    /// `group` mirrors the first entry (v1 backends ignore the unknown `groups` key); empty
    /// list → `group: null` removes the legacy key too, so the section leaves no trace.
    public static JsonObject Patch(IReadOnlyList<string> groups) => new()
    {
        ["groups"] = new JsonArray(groups.Select(g => (JsonNode?)g).ToArray()),
        ["group"] = groups.Count > 0 ? groups[0] : null,
    };
}
