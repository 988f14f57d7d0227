/*
 * Keeps per-account model picker settings (favorite models, recent models, per-model presets,
 * folded providers and favorite slash commands) as JSON text in an injected key-value store. Each
 * setting's store key is its constant joined with "|" and the account id. Every read re-parses the
 * stored text, so properties always reflect the store's current content. Writes serialize the
 * whole list or object back and, unless notify is false, raise the static Changed event with the
 * account id, so listeners hear of writes from any instance.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer;

/// <summary>Persisted model picker state, keyed by account.</summary>
public sealed class ModelPrefs
{
    public const string FavoritesKey = "taltedex.desktop.favorite-models";
    public const string RecentsKey = "dispatch.chat.recentModels";
    public const string PresetsKey = "taltedex.desktop.model-presets";
    public const string FoldedKey = "hq.models.folded-providers";
    public const string CommandFavoritesKey = "hq.favorite-commands";
    public const int CommandFavoritesLimit = 50;
    /// <summary>
    /// Caps both what Recents returns and what Remember and SetRecents store.
    /// </summary>
    public const int RecentsLimit = 3;

    private readonly IKeyValueStore _store;
    public string AccountId { get; }

    public ModelPrefs(string accountId, IKeyValueStore store)
    {
        AccountId = accountId;
        _store = store;
    }

    /// <summary>
    /// Composite key used for favorites and preset entries; ("openai", "gpt") gives "openai::gpt".
    /// </summary>
    public static string Key(string provider, string model) => $"{provider}::{model}";

    /// <summary>Fires with the account id after that account's prefs changed, whichever instance wrote them.</summary>
    public static event Action<string>? Changed;

    /// <summary>Tells listeners that <paramref name="accountId"/>'s prefs changed.</summary>
    public static void NotifyChanged(string accountId) => Changed?.Invoke(accountId);

    /// <summary>Removes everything stored for an account, as when it is signed out for good.</summary>
    public static void Forget(string accountId, IKeyValueStore store)
    {
        // Builds the same "key|account" form as StorageKey, because this static method has no
        // instance to call it on.
        foreach (string web in new[] { FavoritesKey, RecentsKey, PresetsKey, FoldedKey, CommandFavoritesKey })
            store.Set($"{web}|{accountId}", null);
        NotifyChanged(accountId);
    }

    private string StorageKey(string web) => $"{web}|{AccountId}";

    private JsonNode? Read(string web)
    {
        var raw = _store.Get(StorageKey(web));
        // A missing entry reads as null, which every caller treats as empty.
        return raw is null ? null : J.Parse(raw);
    }

    private void Write(string web, JsonNode? value, bool notify = true)
    {
        _store.Set(StorageKey(web), value?.ToJsonString());
        if (notify) NotifyChanged(AccountId);
    }

    /// <summary>
    /// Anything other than a JSON array reads as an empty list; non-string and empty elements are
    /// dropped.
    /// </summary>
    private List<string> Strings(string web) =>
        Read(web) is JsonArray arr
            ? arr.Select(J.AsString).OfType<string>().Where(s => s.Length > 0).ToList()
            : new List<string>();

    private void SetStrings(string web, IEnumerable<string> values, bool notify = true)
    {
        // Distinct keeps the first occurrence's position; an empty result is stored as null rather
        // than "[]".
        var list = values.Distinct().ToList();
        Write(web, list.Count == 0 ? null : new JsonArray(list.Select(v => (JsonNode?)v).ToArray()), notify);
    }

    // Favorite models.
    public IReadOnlyList<string> Favorites => Strings(FavoritesKey);

    public void SetFavorites(IEnumerable<string> keys, bool notify = true) => SetStrings(FavoritesKey, keys, notify);

    public void ToggleFavorite(string provider, string model)
    {
        var key = Key(provider, model);
        // Removing keeps the other favorites in order, while adding puts the new key at the end.
        IEnumerable<string> next = Favorites.Contains(key) ? Favorites.Where(k => k != key) : Favorites.Append(key);
        SetFavorites(next);
    }

    public bool IsFavorite(ModelChoice model) => Favorites.Contains(model.Key);

    // Folded providers (set semantics).
    public IReadOnlySet<string> FoldedProviders => Strings(FoldedKey).ToHashSet();

    /// <summary>
    /// Sorting first makes equal sets produce identical stored text.
    /// </summary>
    public void SetFoldedProviders(IEnumerable<string> providers, bool notify = true) =>
        SetStrings(FoldedKey, providers.Order(), notify);

    // Favorite slash commands.
    public IReadOnlyList<string> FavoriteCommands => Strings(CommandFavoritesKey);

    public void ToggleFavoriteCommand(string command)
    {
        var key = SlashCatalog.Normalize(command);
        // Keys of one character or fewer leave the list untouched and raise no event.
        if (key.Length <= 1)
        {
            return;
        }

        IEnumerable<string> next = FavoriteCommands.Contains(key)
            ? FavoriteCommands.Where(k => k != key)
            : FavoriteCommands.Append(key);
        var unique = next.Distinct().ToList();
        // Keeps only the newest 50 by dropping from the front; 51 unique commands skip 1.
        SetStrings(CommandFavoritesKey, unique.Skip(Math.Max(0, unique.Count - CommandFavoritesLimit)));
    }

    // Recent models.
    public void ClearFavoritesAndRecents()
    {
        // Clears both entries but raises only one Changed event.
        _store.Set(StorageKey(FavoritesKey), null);
        _store.Set(StorageKey(RecentsKey), null);
        NotifyChanged(AccountId);
    }

    public IReadOnlyList<ModelChoice> Recents
    {
        get
        {
            var list = new List<ModelChoice>();
            if (Read(RecentsKey) is JsonArray arr)
            {
                // Rows lacking id, name or provider are skipped, while providerName is optional;
                // Take runs after filtering, so up to three valid rows come back.
                list.AddRange(arr
                    .Select(row => row is JsonObject o
                        && J.Str(o, "id") is { } id
                        && J.Str(o, "name") is { } name
                        && J.Str(o, "provider") is { } provider
                            ? new ModelChoice(id, name, provider, J.Str(o, "providerName"))
                            : null)
                    .OfType<ModelChoice>()
                    .Take(RecentsLimit));
            }

            return list;
        }
    }

    /// <summary>Move <paramref name="model" /> to the front of the recents list (cap RecentsLimit).</summary>
    public void Remember(ModelChoice model)
    {
        // Matches on both id and provider, so the same id under another provider stays; recents
        // [A,B,C] with B remembered give [B,A,C], and a new D gives [D,A,B].
        var next = new[] { model }.Concat(Recents.Where(m => m.Id != model.Id || m.Provider != model.Provider))
            .Take(RecentsLimit)
            .ToArray();
        SetRecents(next);
    }

    /// <summary>Replaces the recents list with <paramref name="models"/>, first RecentsLimit kept.</summary>
    public void SetRecents(IEnumerable<ModelChoice> models, bool notify = true)
    {
        var array = new JsonArray();
        foreach (var item in models)
        {
            var entry = new JsonObject { ["id"] = item.Id, ["name"] = item.Name, ["provider"] = item.Provider };
            if (item.ProviderName is not null)
            {
                entry["providerName"] = item.ProviderName;
            }

            array.Add(entry);
            // Stops after RecentsLimit entries, so longer input is cut, keeping its first items.
            if (array.Count == RecentsLimit) break;
        }

        // An empty input stores "[]" instead of null, unlike the string lists.
        Write(RecentsKey, array, notify);
    }

    // Per-model effort / fast-mode presets.
    public Dictionary<string, ModelPreset> AllPresets()
    {
        var result = new Dictionary<string, ModelPreset>();
        // Entries whose value is not a JSON object are skipped.
        if (Read(PresetsKey) is JsonObject obj)
        {
            foreach (var (key, value) in obj)
            {
                if (value is JsonObject preset)
                {
                    result[key] = new ModelPreset(
                        J.Str(preset, "effort"),
                        J.Bool(preset, "fast"));
                }
            }
        }

        return result;
    }

    public ModelPreset Preset(string provider, string model) =>
        AllPresets().GetValueOrDefault(Key(provider, model)) ?? new ModelPreset(null, null);

    public void SetPreset(string provider, string model, ModelPreset patch)
    {
        var all = AllPresets();
        var key = Key(provider, model);
        var current = all.GetValueOrDefault(key) ?? new ModelPreset(null, null);
        // Null patch fields keep the current value; current (high, true) patched with (null,
        // false) becomes (high, false).
        all[key] = new ModelPreset(patch.Effort ?? current.Effort, patch.Fast ?? current.Fast);
        WritePresets(all);
    }

    public void ReplacePreset(string provider, string model, ModelPreset preset)
    {
        var all = AllPresets();
        // Unlike SetPreset, null fields here clear the stored values.
        all[Key(provider, model)] = preset;
        WritePresets(all);
    }

    /// <summary>Replaces every preset at once.</summary>
    public void SetAllPresets(IReadOnlyDictionary<string, ModelPreset> all, bool notify = true) =>
        WritePresets(all, notify);

    private void WritePresets(IReadOnlyDictionary<string, ModelPreset> all, bool notify = true)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in all)
        {
            var o = new JsonObject();
            // Null fields are left out, so reading the preset back gives null for them again.
            if (value.Effort is not null)
            {
                o["effort"] = value.Effort;
            }

            if (value.Fast is not null)
            {
                o["fast"] = value.Fast;
            }

            obj[key] = o;
        }

        Write(PresetsKey, obj, notify);
    }
}
