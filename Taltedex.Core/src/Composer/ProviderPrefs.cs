/*
 * Holds a user's provider and model customisations as four ordinal-keyed collections, and every
 * other member reads or rewrites those collections. Keys are built by ProviderKey, ModelKey and
 * OffKey, so setters, queries, Forget and the merge all use the same trimmed, lower-cased provider
 * id. ToJson and FromJson convert the collections to and from the wire form. Merged flattens the
 * local, remote and base copies into one string map each, picks a winner per key, and rebuilds the
 * result through FromFlat. A lock-guarded static snapshot with a version counter publishes the
 * effective copy and hands out clones, so callers never share its collections.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;

namespace Taltedex.Core.Composer;

/// <summary>
/// User customisation of the provider picker — the copy-on-all-models-of-the-
/// pool slice of "tile families" (docs/design-tile-families.md). Naming is
/// what that needs: name a shared endpoint once and every model from it shows
/// the name; models from a genuinely renamed endpoint pick it up through
/// <see cref="ProviderEndpoints"/>. Hiding is here because it rides along: the
/// picker's filtering flag is a tile-visibility state, and tile state is
/// tile copy on all instances.
///
/// This is data, not chrome, so it travels in the cloud tile settings (read
/// back, so the same lands on every machine) and is also cached LOCALLY —
/// applied first on startup and kept across sign-outs, so the names are right
/// before an online machine's first read and survive offline.
///
/// Keyed on the provider's own id (its OpenAI api host), never its displayed
/// name, so renaming one endpoint can't move another or grep fails to match:
/// providers["openrouter.ai"] = "bigmodel.cn", a sparse map so untouched
/// providers aren't in the payload at all.
/// </summary>
public sealed class ProviderPrefs : System.IEquatable<ProviderPrefs>
{
    /// <summary>The wildcard model key: the provider's APPEARANCE (how it's
    /// framed, a family entry point) rather than any one model — see
    /// docs/design-families-appearance.md. "*" isn't a real model id (a bare
    /// asterisk), so it's a safe home for the off flag too.</summary>
    public const string EveryModel = "*";

    /// <summary>
    /// Display name per provider key, as produced by ProviderKey. Only renamed providers have an
    /// entry, because the setters remove any entry that is cleared or set back to its original.
    /// </summary>
    public Dictionary<string, string> ProviderNames { get; }
        = new(StringComparer.Ordinal);

    /// <summary>Model rows are keyed as <c>&lt;provider-id&gt;::&lt;bare-model&gt;</c> — the id never contains
    /// "::", so unlike Taltedex' dashboard-side "providerId::model" ids
    /// (docs/mechanics.md:196) the key needs no escaping and greps back to its
    /// id outright.</summary>
    public Dictionary<string, string> ModelNames { get; }
        = new(StringComparer.Ordinal);

    /// <summary>Hidden model ids (bare), "&lt;id&gt;::*" for a switched-off
    /// provider.</summary>
    public HashSet<string> Hidden { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Models ADDED for a provider by name — curated only (what Taltedex reads
    /// gains over the live list: curated lists, JSON /models endpoints), or
    /// anything typed for a custom endpoint. Live listings stay the truth: a
    /// model that reappears live is the same model, not a second one, so the
    /// lists merge and the copy placed by name wins — its options survive a
    /// rename and launch travels consistently.
    /// </summary>
    public Dictionary<string, List<string>> Extras { get; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts with all four collections empty. FromJson returns this for anything that is not a
    /// JSON object, and Merged uses it as the base when none is given.
    /// </summary>
    public ProviderPrefs()
    {
    }

    /// <summary>Wire form — the cloud tile settings.</summary>
    public JsonObject ToJson() => new()
    {
        ["providers"] = new JsonObject(ProviderNames
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        ["models"] = new JsonObject(ModelNames
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        ["hidden"] = new JsonArray(Hidden
            .OrderBy(x => x, StringComparer.Ordinal)
            .Select(x => (JsonNode)x).ToArray()),
        ["extra"] = new JsonObject(Extras
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key,
                (JsonNode?)new JsonArray(p.Value.Select(m => (JsonNode)m).ToArray())))),
    };

    /// <summary>
    /// Tolerates partial or odd input. Each section is read only when it is present with the
    /// expected shape, and only entries that come out as non-empty strings are kept, so a blank
    /// name never becomes an entry. Keys are stored as they arrive; they are not passed through
    /// ProviderKey.
    /// </summary>
    public static ProviderPrefs FromJson(JsonNode? json)
    {
        var prefs = new ProviderPrefs();
        // A null or non-object payload, such as an array or a bare string, gives empty prefs
        // rather than an exception.
        if (json is not JsonObject o) return prefs;
        if (J.Obj(o, "providers") is { } providers)
            foreach (var (id, node) in providers)
                if (J.AsString(node) is { Length: > 0 } name) prefs.ProviderNames[id] = name;
        if (J.Obj(o, "models") is { } models)
            foreach (var (key, node) in models)
                if (J.AsString(node) is { Length: > 0 } model) prefs.ModelNames[key] = model;
        if (J.Arr(o, "hidden") is { } hidden)
            foreach (var node in hidden)
                if (J.AsString(node) is { Length: > 0 } key) prefs.Hidden.Add(key);
        if (J.Obj(o, "extra") is { } extras)
            foreach (var (id, node) in extras)
                if (node is JsonArray arr)
                {
                    // Non-string and empty elements are dropped and the rest keep their order. A
                    // provider whose list ends up empty gets no Extras entry, in line with the
                    // rule that an absent key means nothing was added.
                    var list = arr.Select(J.AsString).OfType<string>()
                        .Where(s => s.Length > 0).ToList();
                    if (list.Count > 0) prefs.Extras[id] = list;
                }
        return prefs;
    }

    /// <summary>
    /// Canonical provider id used inside every key: " Example.COM " becomes "example.com", so
    /// different spellings of one provider land on the same entries.
    /// </summary>
    public static string ProviderKey(string provider)
        => provider.Trim().ToLowerInvariant();

    /// <summary>
    /// The provider part is normalised but the model is only trimmed, so model ids stay
    /// case-sensitive: ("A.io", " Big-1 ") gives "a.io::Big-1".
    /// </summary>
    public static string ModelKey(string provider, string model)
        => ProviderKey(provider) + "::" + model.Trim();

    /// <summary>
    /// A provider's off flag is its model key with the "*" wildcard. It is stored in Hidden
    /// alongside the per-model hides.
    /// </summary>
    public static string OffKey(string provider) => ModelKey(provider, EveryModel);

    /// <summary>
    /// Every hidden <see cref="EveryModel"/> key as its provider id — the sweep
    /// (TilesModel.Managed) walks the hidden keys once instead of probing an
    /// allocated "&lt;id&gt;::*" per pool provider (three times a load), which
    /// was the V8 allocation churn the warm-switch profile saw.
    /// </summary>
    public HashSet<string> OffProviders
    {
        // Builds a new set on every read by stripping the "::*" suffix from matching hidden keys,
        // so "a.io::*" yields "a.io". Per-model hides such as "a.io::m1" are skipped.
        get
        {
            var setSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var hidden in Hidden)
                if (hidden.EndsWith("::" + EveryModel, StringComparison.Ordinal))
                    setSet.Add(hidden[..^("::" + EveryModel).Length]);
            return setSet;
        }
    }

    /// <summary>
    /// Whether a provider's pool is switched off wholesale, and the "&lt;id&gt;::*"
    /// composition it's stored under — one definition for the merge, the raw
    /// JSON and the launch-pool scan alike.
    /// </summary>
    public bool IsOff(string provider) => Hidden.Count > 0 && Hidden.Contains(OffKey(provider));

    // A user-entered Taltedex section name as a recognisable ENDPOINT id: lower-
    // cased because Taltedex folds those ids itself (auth.py
    // _normalize_custom_pool_name), and given the "custom:" prefix the bare
    // section name already travels under, so the id and the section can't
    // drift apart — no future introspection will ever need to know the tile
    // was a rename. Exactly ONE custom section per endpoint is a Taltedex
    // constraint (auth.py _suggest_model_config_key), so this id names at
    // most one section; renaming churn is handled by the rewrite
    // (TaltedexConfigWriter.SyncCustomEndpointPrefs) updating the id to match.
    public static string EndpointSlug(string id)
    {
        // Spaces become hyphens, and the prefix is added only when it is missing, so applying this
        // twice changes nothing: " My Box " and "custom:my-box" both give "custom:my-box".
        var slug = id.Trim().ToLowerInvariant().Replace(' ', '-');
        return slug.StartsWith("custom:", StringComparison.Ordinal) ? slug : "custom:" + slug;
    }

    // ---- Queries ----

    public string? ProviderName(string provider)
        => ProviderNames.GetValueOrDefault(ProviderKey(provider));

    /// <summary>
    /// Looks up the same normalised key the setters write, so case or padding in the provider
    /// argument does not miss a rename.
    /// </summary>
    public string? ModelName(string provider, string model)
        => ModelNames.GetValueOrDefault(ModelKey(provider, model));

    /// <summary>
    /// A model's name under ANY provider — the cross-id fallback for one
    /// model id appearing under several providers, the bailian/alibaba case:
    /// their model lists are the same Aliyun catalog, so when the user
    /// curates one, its copied names travel to the other (the OFF-side
    /// copies do NOT — the user's own CN/intl separation stands, and the
    /// static list still supplies those names where the catalog does).
    /// </summary>
    public string? ModelNameAnyProvider(string model)
    {
        // Matches every key that ends in "::" plus the trimmed model, whatever the provider part
        // is.
        string m = model.Trim();
        // An empty model would make the suffix a bare "::", which every key ends with, so null is
        // returned early.
        if (m.Length == 0 || ModelNames.Count == 0) return null;
        string suffix = "::" + m;
        string? found = null;
        foreach (var (key, name) in ModelNames)
            if (key.EndsWith(suffix, StringComparison.Ordinal))
            {
                // Gives a result only when all matching providers agree. Names "Fast" and "Fast"
                // give "Fast"; names "Fast" and "Quick" give null. The same name stored under
                // several providers is not a conflict.
                if (found is not null && found != name) return null; // homonyms
                found = name;
            }
        return found;
    }

    /// <summary>
    /// Whether one model is hidden under a provider (its
    /// "&lt;id&gt;::&lt;model&gt;" key is in <see cref="Hidden"/>).
    /// </summary>
    public bool IsHidden(string provider, string model)
        => Hidden.Contains(ModelKey(provider, model));

    /// <summary>
    /// Models added for a provider by name, in the order added — the picker
    /// lists them after the live ones.
    /// </summary>
    public IReadOnlyList<string> ExtraModels(string provider)
        => Extras.TryGetValue(ProviderKey(provider), out var list) ? list : [];

    /// <summary>A provider's models minus the hidden ones, order kept.
    /// <paramref name="keep"/> survives even when hidden — curation never
    /// orphans the tile's effective model.</summary>
    public List<string> VisibleModels(string provider,
                                      IEnumerable<string> models,
                                      string? keep = null)
    {
        // A switched-off provider shows nothing except keep, and skips the concat and the
        // per-model lookups entirely.
        if (IsOff(provider)) // several per render on the dirty path — no alloc
            return string.IsNullOrEmpty(keep) ? [] : [keep];
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Live models come first and extras after. The seen set drops an extra that is also live,
        // so the model keeps its live position. Example: live [a,b], extras [b,c], b hidden and
        // keep null gives [a,c].
        foreach (var model in models.Concat(ExtraModels(provider)))
            if (seen.Add(model) && (!IsHidden(provider, model) || model == keep))
                result.Add(model);
        return result;
    }

    // ---- Mutation (setters collapse "back to the original" out of the sparse map) ----

    public void SetProviderName(string? name, string provider, string? original = null)
    {
        // After trimming, a null, blank or original name clears the entry, which keeps the map
        // sparse. The original is compared exactly, so it must be passed as it is displayed.
        var key = ProviderKey(provider);
        var value = (name ?? "").Trim();
        if (value.Length == 0 || value == original) ProviderNames.Remove(key);
        else ProviderNames[key] = value;
    }

    /// <summary>The displayed model name under a provider; "" or the
    /// <paramref name="original"/> clears the entry (back to the generated
    /// one).</summary>
    public void SetModelName(string? name, string provider, string model, string? original = null)
    {
        // Applies the same clearing rule as provider names, under the provider::model key.
        var key = ModelKey(provider, model);
        var value = (name ?? "").Trim();
        if (value.Length == 0 || value == original) ModelNames.Remove(key);
        else ModelNames[key] = value;
    }

    /// <summary>
    /// Adding a key that is already hidden, or removing one that is absent, changes nothing, so
    /// repeated toggles leave the set consistent.
    /// </summary>
    public void SetHidden(bool hide, string provider, string model)
    {
        var key = ModelKey(provider, model);
        if (hide) Hidden.Add(key);
        else Hidden.Remove(key);
    }

    /// <summary>
    /// Applies the single-model overload to each id in turn, all under the same provider.
    /// </summary>
    public void SetHidden(bool hide, string provider, IEnumerable<string> models)
    {
        foreach (var model in models) SetHidden(hide, provider, model);
    }

    /// <summary>Switch a provider's every model off (the "&lt;id&gt;::*" composition) or back.</summary>
    public void SetOff(bool off, string provider)
    {
        // Works independently of per-model hides: turning a provider back on leaves any
        // individually hidden models hidden.
        var key = OffKey(provider);
        if (off) Hidden.Add(key);
        else Hidden.Remove(key);
    }

    public void AddExtra(string model, string provider)
    {
        model = model.Trim();
        // A blank model is ignored, so no empty id ever enters a list.
        if (model.Length == 0) return;
        var key = ProviderKey(provider);
        if (!Extras.TryGetValue(key, out var list)) Extras[key] = list = [];
        // Duplicates are detected ordinally, and new models are appended, so each list keeps its
        // insertion order.
        if (!list.Contains(model, StringComparer.Ordinal)) list.Add(model);
        // Added means visible.
        Hidden.Remove(ModelKey(provider, model));
    }

    /// <summary>
    /// Drop an extra WITH its hidden flag: a hidden extra drops off the list
    /// entirely (the fallback reads VisibleModels), and keeping its entry is
    /// how deleted API-endpoint models lingered in the dialog.
    /// </summary>
    public void RemoveExtra(string model, string provider)
    {
        var providerKey = ProviderKey(provider);
        if (Extras.TryGetValue(providerKey, out var list))
        {
            list.RemoveAll(m => m == model.Trim());
            // The provider's Extras entry is removed once its list is empty, so no empty list is
            // serialised or merged. The model's rename and hide are removed too, even when it was
            // never an extra.
            if (list.Count == 0) Extras.Remove(providerKey);
        }
        ModelNames.Remove(ModelKey(provider, model));
        Hidden.Remove(ModelKey(provider, model));
    }

    /// <summary>Drop a provider's renames, hides, off.</summary>
    public void Forget(string provider)
    {
        // Every key belonging to the provider is found by the "id::" prefix, which also catches
        // its off flag "id::*".
        var id = ProviderKey(provider);
        var prefix = id + "::";
        ProviderNames.Remove(id);
        Extras.Remove(id);
        // The keys are copied with ToList before removal, because a dictionary cannot be modified
        // while it is being enumerated.
        foreach (var key in ModelNames.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            ModelNames.Remove(key);
        Hidden.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when nothing is customised. Because the setters remove cleared entries, undoing every
    /// rename and hide makes this true again.
    /// </summary>
    public bool IsEmpty
        => ProviderNames.Count == 0 && ModelNames.Count == 0 && Hidden.Count == 0 && Extras.Count == 0;

    /// <summary>
    /// Makes a deep copy: every collection and every extras list is new, so changes to the clone
    /// never reach the source. The Active snapshot relies on this.
    /// </summary>
    public ProviderPrefs Clone() => new(
        new Dictionary<string, string>(ProviderNames, StringComparer.Ordinal),
        new Dictionary<string, string>(ModelNames, StringComparer.Ordinal),
        new HashSet<string>(Hidden, StringComparer.Ordinal),
        Extras.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value), StringComparer.Ordinal));

    /// <summary>
    /// Adopts the given collections without copying them. Only Clone calls it, and Clone passes
    /// fresh copies.
    /// </summary>
    private ProviderPrefs(Dictionary<string, string> providerNames,
                          Dictionary<string, string> modelNames,
                          HashSet<string> hidden,
                          Dictionary<string, List<string>> extras)
    {
        ProviderNames = providerNames;
        ModelNames = modelNames;
        Hidden = hidden;
        Extras = extras;
    }

    // ---- Merge (first contact seeds; changed keys win) ----

    /// <summary>Flat form for the merge — local and remote prefs union per
    /// key, so the Data Layer's per-tile replacement can't erase the other
    /// machine's renames wholesale.</summary>
    private Dictionary<string, string> Flatten()
    {
        // Each entry becomes one string key, prefixed with its kind and a NUL separator so the
        // kinds cannot collide. Hides carry a placeholder value and extras carry their list index.
        // Example: extras a.io [m1,m2] give "x\0a.io\0m1"="0" and "x\0a.io\0m2"="1".
        var flat = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, name) in ProviderNames) flat["p\0" + id] = name;
        foreach (var (key, name) in ModelNames) flat["m\0" + key] = name;
        foreach (var key in Hidden) flat["h\0" + key] = "1";
        foreach (var (id, list) in Extras)
            for (int i = 0; i < list.Count; i++) flat["x\0" + id + "\0" + list[i]] = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return flat;
    }

    /// <summary>Rebuild prefs from a flat map, the extras' per-provider ORDER
    /// reconciled across the two sides by their relative order in whichever
    /// live model list knows them — the per-key string merge picks one side's
    /// index per key, but the same extras added on both machines can carry
    /// index disagreements, and the sorted order must not depend on which
    /// device's settings arrive first.</summary>
    private static ProviderPrefs FromFlat(Dictionary<string, string> flat,
                                          ProviderPrefs[] order)
    {
        // Reverses Flatten by splitting each key on NUL and skipping keys with no separator.
        // Extras are first collected with their index so they can be ordered per provider.
        var prefs = new ProviderPrefs();
        var extras = new Dictionary<string, List<(int Index, string Model)>>(StringComparer.Ordinal);
        foreach (var (key, value) in flat)
        {
            var parts = key.Split('\0');
            if (parts.Length < 2) continue;
            switch (parts[0])
            {
                case "p": prefs.ProviderNames[parts[1]] = value; break;
                case "m": prefs.ModelNames[parts[1]] = value; break;
                case "h": prefs.Hidden.Add(parts[1]); break;
                // An extras key must have exactly a provider part and a model part. An index that
                // cannot be parsed counts as 0.
                case "x" when parts.Length == 3:
                {
                    if (!extras.TryGetValue(parts[1], out var list))
                        extras[parts[1]] = list = [];
                    list.Add((int.TryParse(value, out var index) ? index : 0, parts[2]));
                    break;
                }
            }
        }
        foreach (var (provider, list) in extras)
        {
            // The reference order is local's extras followed by remote's. IndexOf takes the first
            // occurrence, so local's order decides for models that both sides know.
            var known = order.SelectMany(o => o.ExtraModels(provider)).ToList();
            list.Sort((a, b) =>
            {
                var ka = known.IndexOf(a.Model); var kb = known.IndexOf(b.Model);
                // Models that neither side lists sort last; ties fall back to the flattened index,
                // then to ordinal order, so the result is deterministic. Example: local [c,a] and
                // remote [a,b] give known [c,a,a,b] and the order c,a,b.
                if (ka < 0) ka = int.MaxValue; if (kb < 0) kb = int.MaxValue;
                if (ka != kb) return ka.CompareTo(kb);
                var cmp = a.Index.CompareTo(b.Index);
                return cmp != 0 ? cmp : StringComparer.Ordinal.Compare(a.Model, b.Model);
            });
            prefs.Extras[provider] = list.Select(r => r.Model).ToList();
        }
        return prefs;
    }

    /// <summary>
    /// The effective prefs for a machine: the first published PUSH seeds
    /// thin-copy machines (there's no baseline to compare to), after which
    /// remote values fill in only keys neither side has TOUCHED (local ≠ base)
    /// — so "my other devices are ahead" neither stomps this device's own
    /// un-pushed rename (the push still wins by last-write-wins, the platform's
    /// model), nor goes unnoticed when one device genuinely edited a shared
    /// provider. Keys one side lacks re-arriving are the accepted per-key seam
    /// of whole-tile Data Layer replacement; a disjoint values-equal edit on
    /// another device (a rename to the SAME name) is indistinguishable from
    /// "untouched here" and still drops — see docs/design-tile-families.md.
    /// </summary>
    /// <param name="basePrefs">The last merge result (persisted across
    /// sessions); null on a first merge, treated as empty — so the earlier
    /// first-push-seeds behaviour is the degenerate case.</param>
    public static ProviderPrefs Merged(ProviderPrefs local, ProviderPrefs remote,
                                       ProviderPrefs? basePrefs,
                                       TileSyncMerge merge)
    {
        // Replace returns a clone of the remote. FirstContact overlays local onto remote, so local
        // wins every key both sides have and remote only fills gaps. Any other value falls through
        // to the three-way merge below.
        switch (merge)
        {
            case TileSyncMerge.Replace:
                return remote.Clone();
            case TileSyncMerge.FirstContact:
                // Seeded: fill in what ISN'T local, never stomp it.
                var flat = remote.Flatten();
                foreach (var (key, value) in local.Flatten()) flat[key] = value;
                return FromFlat(flat, [local, remote]);
        }
        // Keys are gathered from all three sides, so a key that exists only in base, meaning it
        // was deleted everywhere, is still considered.
        var left = local.Flatten(); var right = remote.Flatten();
        var baseFlat = (basePrefs ?? new ProviderPrefs()).Flatten();
        var keys = new HashSet<string>(left.Keys, StringComparer.Ordinal);
        keys.UnionWith(right.Keys); keys.UnionWith(baseFlat.Keys);
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            bool inLeft = left.TryGetValue(key, out var l);
            bool inBase = baseFlat.TryGetValue(key, out var b);
            // A key counts as untouched when local matches base in both presence and value.
            // Example: base N, local N, remote M gives M; base N, local L, remote M gives L; base
            // N with local missing gives no entry, so a local removal wins.
            if (inLeft == inBase && (!inLeft || l == b))
            {
                // Untouched here: the remote authoritative value (agreement,
                // or another device's edit we haven't seen), or its absence —
                // an entry or flag cleared remotely must not resurrect locally.
                if (right.TryGetValue(key, out var r)) merged[key] = r;
            }
            else if (inLeft && l is not null)
                merged[key] = l; // this device touched it (or added it): it wins
        }
        // Rebuilt through FromFlat, with local placed first in the ordering reference for extras.
        return FromFlat(merged, [local, remote]);
    }

    // ---- Equality (the store suppresses no-op writes) ----

    public bool Equals(ProviderPrefs? other)
    {
        // Counts are compared first as a cheap rejection. When the counts are equal, checking
        // every entry of this instance against the other is enough. Extras lists are compared in
        // order, so the same models in a different order count as a change.
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (ProviderNames.Count != other.ProviderNames.Count
            || ModelNames.Count != other.ModelNames.Count
            || Hidden.Count != other.Hidden.Count
            || Extras.Count != other.Extras.Count) return false;
        foreach (var (id, name) in ProviderNames)
            if (!other.ProviderNames.TryGetValue(id, out var o) || o != name) return false;
        foreach (var (key, name) in ModelNames)
            if (!other.ModelNames.TryGetValue(key, out var o) || o != name) return false;
        if (!Hidden.SetEquals(other.Hidden)) return false;
        foreach (var (id, list) in Extras)
            if (!other.Extras.TryGetValue(id, out var o) || !list.SequenceEqual(o, StringComparer.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Routes object equality to the typed comparison, so a non-ProviderPrefs argument is never
    /// equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is ProviderPrefs other && Equals(other);

    /// <summary>
    /// Hashes only the four counts. This is consistent with Equals, because equal prefs always have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ProviderNames.Count, ModelNames.Count,
                                                          Hidden.Count, Extras.Count);

    // ---- Effective prefs (the composer reads one instance) ----

    private static readonly object ActiveLock = new();
    /// <summary>
    /// _active is only ever replaced, never changed in place: SetActive stores a clone and the
    /// getter returns clones, so readers never see a half-finished update.
    /// </summary>
    private static ProviderPrefs _active = new();
    // Bumped under ActiveLock on every set that CHANGES the value, so the
    // launch-pool cache keys on a ref + this: a switch to a machine with
    // identical prefs doesn't bump it (nothing invalidates), switch-back-within-
    // TTL bumps it, and no per-switch prefs deep-compare is needed. Wraparound
    // is unreachable.
    private static int _activeVersion;

    /// <summary>A snapshot — mutate the result via <see cref="SetActive"/>, never the snapshot.</summary>
    public static ProviderPrefs Active
    {
        // Each read allocates a deep copy, so a caller can change the result freely without
        // affecting the shared value or other readers.
        get { lock (ActiveLock) return _active.Clone(); }
    }

    /// <summary>
    /// Read under the same lock that guards its increment.
    /// </summary>
    public static int Version { get { lock (ActiveLock) return _activeVersion; } }

    public static void SetActive(ProviderPrefs prefs)
    {
        // A value equal to the current one returns before any cloning or bumping, so repeated
        // identical sets leave Version unchanged. Otherwise the caller's object is cloned, so
        // later changes to it do not leak into the snapshot.
        lock (ActiveLock) { if (_active.Equals(prefs)) return; _active = prefs.Clone(); _activeVersion++; }
    }
}
