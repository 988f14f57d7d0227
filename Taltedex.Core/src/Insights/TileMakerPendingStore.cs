/*
 * Pending tile-maker sessions are kept per account as one JSON array string in an IKeyValueStore,
 * under the key built by Key. Load parses that array, drops records FromJson rejects, prunes by
 * age and blank session, and saves again only when pruning removed something. Add loads, so it
 * always prunes first, then replaces any entry with the same Id or SessionId, appends the new one
 * and saves. Upsert is the same call as Add. Remove edits the raw list without pruning. Saving an
 * empty list clears the key.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Insights;

/// <summary>
/// A tile-maker session that's waiting to publish.
/// Persists across an app restart so the conversation can be picked up again.
/// </summary>
public sealed record PendingTileMaker
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required string SessionId { get; init; }
    public required string BotId { get; init; }
    public string? PinId { get; init; }
    public string? PinName { get; init; }
    public string Path { get; init; } = "";
    public string What { get; init; } = "";
    public string DashboardPage { get; init; } = "main";
    public TileSize? DesiredSize { get; init; }
    public bool Acting { get; init; }
    public double AskedAt { get; init; }

    /// <summary>
    /// Optional fields are written only when set, so FromJson reads them back as null rather than
    /// as empty values.
    /// </summary>
    public JsonObject ToJson()
    {
        var j = new JsonObject
        {
            ["id"] = Id, ["accountId"] = AccountId, ["sessionId"] = SessionId,
            ["botId"] = BotId,
            ["path"] = Path, ["what"] = What, ["dashboardPage"] = DashboardPage,
            ["acting"] = Acting, ["askedAt"] = AskedAt,
        };
        if (PinId is not null) j["pinId"] = PinId;
        if (PinName is not null) j["pinName"] = PinName;
        if (DesiredSize is { } s) j["desiredSize"] = TileSizes.Raw(s);
        return j;
    }

    /// <summary>
    /// Returns null when the node is not an object or lacks any of the four required keys, and Load
    /// drops those records silently. Any other missing field gets a default, and a missing askedAt
    /// becomes 0, which Prune then treats as expired.
    /// </summary>
    public static PendingTileMaker? FromJson(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var id = J.Text(n, "id"); var accountId = J.Text(n, "accountId");
        var sessionId = J.Text(n, "sessionId"); var botId = J.Text(n, "botId");
        if (id == null || accountId == null || sessionId == null || botId == null) return null;
        return new PendingTileMaker
        {
            Id = id, AccountId = accountId, SessionId = sessionId, BotId = botId,
            PinId = J.Str(n, "pinId"), PinName = J.Str(n, "pinName"),
            Path = J.Str(n, "path") ?? "", What = J.Str(n, "what") ?? "",
            DashboardPage = J.Text(n, "dashboardPage") ?? "main",
            DesiredSize = TileSizes.FromRaw(J.Str(n, "desiredSize")),
            Acting = J.Bool(n, "acting") ?? false,
            AskedAt = J.Num(n, "askedAt") ?? 0,
        };
    }
}

/// <summary>
/// Persisted, per account, in its own key.
/// </summary>
public static class TilePendingStore
{
    public const string Prefix = "hq.tilePendingMakers.";
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// For example, account "a1" gives the key "hq.tilePendingMakers.a1".
    /// </summary>
    public static string Key(string accountId) => $"{Prefix}{accountId}";

    /// <summary>Drop stale/invalid entries.</summary>
    public static List<PendingTileMaker> Prune(IEnumerable<PendingTileMaker> items,
                                               DateTimeOffset? now = null)
    {
        // AskedAt is in Unix seconds. With now at 1,000,000,000 ms, the cutoff is 1,000,000 −
        // 1,800 = 998,200, so an entry asked at 998,200 is kept and one at 998,199.5 is dropped.
        var cutoff = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0 - MaxAge.TotalSeconds;
        return items.Where(m => m.AskedAt >= cutoff && !string.IsNullOrWhiteSpace(m.SessionId)).ToList();
    }

    public static List<PendingTileMaker> Load(string accountId, IKeyValueStore store,
                                              DateTimeOffset? now = null)
    {
        var raw = store.Get(Key(accountId));
        if (string.IsNullOrWhiteSpace(raw)) return new();
        if (J.Parse(raw) is not JsonArray arr) return new();
        var list = arr.Select(PendingTileMaker.FromJson).OfType<PendingTileMaker>().ToList();
        var pruned = Prune(list, now);
        // Compares against the list left after FromJson, so records that fail to parse do not
        // trigger a rewrite on their own.
        if (pruned.Count != list.Count) Save(pruned, accountId, store);
        return pruned;
    }

    public static void Save(IEnumerable<PendingTileMaker> items, string accountId,
                            IKeyValueStore store)
    {
        var list = items.ToList();
        if (list.Count == 0)
        {
            store.Set(Key(accountId), null);  // empty → remove the key
            return;
        }
        var arr = new JsonArray(list.Select(m => (JsonNode)m.ToJson()).ToArray());
        store.Set(Key(accountId), arr.ToJsonString());
    }

    public static void Add(PendingTileMaker item, IKeyValueStore store, DateTimeOffset? now = null)
    {
        // A blank session is never stored, which matches the rule Prune applies.
        if (string.IsNullOrWhiteSpace(item.SessionId)) return;
        var items = Load(item.AccountId, store, now);
        // Matching on either Id or SessionId keeps at most one entry per session, and the new item
        // always ends up last.
        items.RemoveAll(m => m.Id == item.Id || m.SessionId == item.SessionId);
        items.Add(item);
        Save(items, item.AccountId, store);
    }

    public static void Upsert(PendingTileMaker item, IKeyValueStore store, DateTimeOffset? now = null)
        => Add(item, store, now);

    /// <summary>
    /// No pruning happens here, so when an id matches, stale entries are written back along with
    /// the rest. Nothing is written when no id matches.
    /// </summary>
    public static void Remove(string id, string accountId, IKeyValueStore store)
    {
        var raw = store.Get(Key(accountId));
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (J.Parse(raw) is not JsonArray arr) return;
        var items = arr.Select(PendingTileMaker.FromJson).OfType<PendingTileMaker>().ToList();
        if (items.RemoveAll(m => m.Id == id) > 0) Save(items, accountId, store);
    }

    public static void Clear(string accountId, IKeyValueStore store) => store.Set(Key(accountId), null);
}
