using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// Port of <c>TaltedexQuickTiles.swift</c> (the store + seeding half; the model
/// itself is <see cref="QuickTile"/>): the versioned keys, the save-when-changed
/// decision, and the presentation/seeding state kept separate from the persisted list.
/// </summary>
public static partial class QuickTileStore
{
    /// <summary>Key that stores the tile list.</summary>
    public const string Key = "hqn.quickActions";
    /// <summary>Key that preserves an unreadable snapshot for recovery.</summary>
    public const string UnreadableKey = "hqn.quickActions.unreadable";
    /// <summary>Version written with the current <c>[QuickTile]</c> shape.</summary>
    public const int Version = 1;
    /// <summary>Row ID of the primary tile row.</summary>
    public const string RowID = "quick-actions";

    /// <summary>Key that keeps the favorites page last shown on this device.</summary>
    public const string PageKey = "hqn.quickActions.page";
    /// <summary>Key that keeps whether tiles pinned on other gateways are hidden.</summary>
    public const string HideOtherGatewaysKey = "hqn.quickActions.hideOtherGateways";

    /// <summary>Raised after a save that asked to be shared, with the list as written.</summary>
    public static event Action<QuickTileList>? OnLocalSave;

    /// <summary>A loadable store, else <see langword="null"/>.</summary>
    public static QuickTileList Decode(string text) => Decode(text, out _);

    /// <summary>
    /// A loadable store and the version it was written with, else <see langword="null"/>. The root
    /// must be an object whose tiles are an array; a version must be a whole number and seeded a
    /// boolean when present. A tile this build can't read is kept as an unreadable placeholder, and
    /// a page it can't read is dropped.
    /// </summary>
    public static QuickTileList? Decode(string text, out long? version)
    {
        version = null;
        try
        {
            using var doc = JsonDocument.Parse(text, QuickTileJson.ReadOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var root = QuickTileJson.Fields(doc.RootElement);
            if (root.TryGetValue("version", out var v) && v.ValueKind != JsonValueKind.Null)
            {
                version = ReadVersion(v);
                if (version is null)
                    return null;
            }
            bool seeded = false;
            if (root.TryGetValue("seeded", out var s) && s.ValueKind != JsonValueKind.Null)
            {
                if (s.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return null;
                seeded = s.GetBoolean();
            }
            if (!root.TryGetValue("tiles", out var tiles) || tiles.ValueKind != JsonValueKind.Array)
                return null;
            var list = tiles.EnumerateArray()
                .Select(e => QuickTile.Read(e) ?? QuickTile.FromUnreadable(QuickTileJson.Value(e)))
                .ToList();
            var pages = new List<FavoritePage>();
            if (root.TryGetValue("pages", out var p) && p.ValueKind == JsonValueKind.Array)
                foreach (var element in p.EnumerateArray())
                    if (FavoritePage.Read(element) is { } page)
                        pages.Add(page);
            return new QuickTileList(list, seeded, FavoritesSync.NormalizedPages(pages));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields null for a non-number, a fraction, or a value outside the long range, so Decode can
    /// treat a bad version like any other unreadable field.
    /// </summary>
    private static long? ReadVersion(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Number)
            return null;
        // Integer literals that fit are taken exactly, before any Double rounding can change them.
        if (v.TryGetInt64(out long exactInteger))
            return exactInteger;
        double d = v.GetDouble();
        // The upper bound is 2^63 (the negated long.MinValue), so a value such as 1e19 is refused
        // rather than cast.
        if (!double.IsInteger(d) ||
            d < long.MinValue ||
            d >= -((double)long.MinValue))
            return null;
        // Below 2^53 the Double is exact; above it, accept only a literal whose
        // digits parse and whose decimal value converts.
        if (Math.Abs(d) < ((long)1 << 53))
            return (long)d;
        // Example: "9.2e18" leaves the digits "92", which parse, and its decimal value
        // 9200000000000000000 converts.
        if (!ulong.TryParse(
                QuickTileJson.Mantissa(v)
                    .TrimStart('-')
                    .ToString()
                    .Replace(".", "")
                    .TrimEnd('0'),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out _) ||
            !v.TryGetDecimal(out decimal decimalValue) ||
            decimalValue <= long.MinValue)
            return null;
        return (long)decimalValue;
    }

    /// <summary>The bytes to save, else <see langword="null"/>.</summary>
    public static string? Encode(QuickTileList list, long version = Version)
    {
        var tiles = new JsonArray();
        foreach (QuickTile tile in list.Tiles)
            tiles.Add(tile.ToJson());
        var root = new JsonObject
        {
            ["version"] = version,
            ["seeded"] = list.Seeded,
            ["tiles"] = tiles
        };
        // Pages are written only once there are any, so a single-page list reads as before.
        if (list.Pages.Count > 0)
            root["pages"] = new JsonArray([.. list.Pages.Select(p => (JsonNode)p.ToJson())]);
        try
        {
            return QuickTileJson.Canonical(root);
        }
        catch (InvalidOperationException)
        {
            // Deeper than System.Text.Json can represent: nothing to save.
            return null;
        }
    }

    /// <summary>
    /// The stored list. Unreadable bytes are preserved once (under
    /// <see cref="UnreadableKey"/>) and yield the deliberate EMPTY, seeded list.
    /// </summary>
    public static QuickTileList Load(IKeyValueStore store)
    {
        // A missing key is not an error: nothing is preserved and the default list is returned.
        string? text = store.Get(Key);
        if (text is null)
            return new QuickTileList();
        QuickTileList? decoded = Decode(text);
        if (decoded is not null)
            return decoded;
        // First unreadable snapshot is preserved; later ones are not.
        if (store.Get(UnreadableKey) is null)
            store.Set(UnreadableKey, text);
        // Marked seeded so ListToShow does not replace the user's unreadable data with starter
        // tiles.
        return new QuickTileList(Array.Empty<QuickTile>(), seeded: true);
    }

    /// <summary>
    /// Writes only when the list changed, carrying the loaded list's schema version
    /// forward (never below version 1).
    /// </summary>
    public static bool Save(QuickTileList list, IKeyValueStore store, bool notify = false)
    {
        var toStore = list.Copy();
        // Whatever is saved counts as seeded, so a list the user emptied on purpose is never
        // reseeded later.
        toStore.Seeded = true;
        string? loaded = store.Get(Key);
        long? version = null;
        // The decode also yields the stored version, which is carried into the write below.
        QuickTileList? stored = loaded is null ? null : Decode(loaded, out version);
        if (toStore.Equals(stored))
            return false;
        // The old bytes are kept before they are overwritten, but only if no earlier snapshot is
        // already held.
        if (loaded is not null && stored is null && store.Get(UnreadableKey) is null)
            store.Set(UnreadableKey, loaded);
        // Example: a stored version of 3 is written back as 3, while a missing version or a stored
        // 0 is written as 1.
        string? encoded = Encode(toStore, Math.Max(version ?? Version, Version));
        // When encoding fails the key is left untouched. The unreadable snapshot may already have
        // been written.
        if (encoded is null)
            return false;
        store.Set(Key, encoded);
        // A save the user made is shared; one adopted from the synced copy is not.
        if (notify)
            OnLocalSave?.Invoke(toStore);
        return true;
    }

    /// <summary>The favorites page last shown here; "main" when none was kept.</summary>
    public static string CurrentPage(IKeyValueStore store) =>
        store.Get(PageKey) is { Length: > 0 } page ? page : FavoritePage.MainId;

    public static void SetCurrentPage(string page, IKeyValueStore store) => store.Set(PageKey, page);

    /// <summary>Whether tiles pinned while another gateway was open stay out of sight.</summary>
    public static bool HidesOtherGateways(IKeyValueStore store) => store.Get(HideOtherGatewaysKey) == "true";

    public static void SetHidesOtherGateways(bool hide, IKeyValueStore store) =>
        store.Set(HideOtherGatewaysKey, hide ? "true" : "false");

    /// <summary>
    /// Whether the list is still the starter set exactly as seeded, for whichever bot it was seeded
    /// for, with no pages made: nothing the user would lose if it were displaced.
    /// </summary>
    public static bool IsUneditedStarter(QuickTileList list)
    {
        if (list.Pages.Count > 0 || list.Tiles.Count == 0)
            return false;
        var first = list.Tiles[0];
        return list.Tiles.SequenceEqual(Starter(first.Bot ?? "", first.BotName ?? ""));
    }

    /// <summary>
    /// What to show, and whether to persist it. An empty, never-seeded store takes the
    /// first bot's starter set, marked as seeded, and asks to persist it.
    /// </summary>
    public static (QuickTileList list, bool doSeed) ListToShow(
        QuickTileList stored, (string bot, string name)? firstBot)
    {
        // All three conditions must hold. An empty list that was already seeded stays empty, and
        // with no first bot nothing is seeded.
        if (stored.Tiles.Count <= 0 && stored.Seeded == false && firstBot is { } first)
            return (new QuickTileList(Starter(first.bot, first.name), seeded: true), true);
        return (stored, false);
    }

    /// <summary>
    /// Memo + Talk + New Chat + Add Task + Search; the first three are stamped
    /// for <paramref name="bot"/>.
    /// </summary>
    public static IReadOnlyList<QuickTile> Starter(string bot, string name)
    {
        // Only Memo, Talk and New Chat pass through this, so Add Task and Search carry no bot.
        QuickTile ForBot(QuickTile t)
            => t with { Bot = bot, BotName = name };
        return new[]
        {
            ForBot(QuickTile.Create(QuickTileKind.Memo, "starter-memo", null, null, null, false)),
            ForBot(QuickTile.Create(QuickTileKind.Talk, "starter-talk", null, null, null, false)),
            ForBot(QuickTile.Create(QuickTileKind.NewChat, "starter-new-chat", null, null, null, true)) with
            {
                Flag = true
            },
            QuickTile.Create(QuickTileKind.AddTask, "starter-add-task", null, null, null, false),
            QuickTile.Create(QuickTileKind.Search, "starter-search", null, null, null, false)
        };
    }
}
