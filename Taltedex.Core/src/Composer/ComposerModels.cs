using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer;

/// <summary>
/// The composer's model contract: providers, active selection, capabilities, and pricing,
/// parsed tolerantly from desktop <c>/api/model/options</c> (keys/defaults parity with iOS
/// <c>ModelProviderOption</c> + <c>TaltedexModelOptionsSnapshot</c>, extended for pricing).
/// </summary>
public sealed record ModelOptions(
    IReadOnlyList<ModelProviderRow> Providers,
    string Model = "",
    string Provider = "")
{
    /// <summary>
    /// Parses an <c>/api/model/options</c> object. Missing keys produce parity defaults
    /// (empty string / <c>false</c>); rows without a usable <c>slug</c> are skipped.
    /// </summary>
    public static ModelOptions Parse(JsonNode json)
    {
        var providers = new List<ModelProviderRow>();
        // A missing "providers" array yields zero rows rather than failing.
        foreach (JsonNode? item in J.Arr(json, "providers") ?? new JsonArray())
        {
            string? slug = J.Str(item, "slug");
            if (slug is null) continue;  // a row the composer cannot address is dropped

            var caps = new Dictionary<string, ModelCapabilities>();
            foreach (KeyValuePair<string, JsonNode?> entry in J.Obj(item, "capabilities") ?? new JsonObject())
            {
                JsonNode? c = entry.Value;
                caps[entry.Key] = new ModelCapabilities(
                    J.Bool(c, "fast"), J.Bool(c, "reasoning"), J.Bool(c, "can_disable_reasoning"));
            }

            var pricing = new Dictionary<string, ModelPrice>();
            foreach (KeyValuePair<string, JsonNode?> entry in J.Obj(item, "pricing") ?? new JsonObject())
            {
                ModelPrice? price = ModelPrice.Parse(entry.Value);
                // A null price means free, so no entry is stored and lookups miss.
                if (price is not null) pricing[entry.Key] = price;  // null = free, omitted
            }

            var multipliers = new Dictionary<string, double>();
            JsonObject usageMultipliers = J.Obj(item, "usage_multipliers") ?? new JsonObject();
            foreach (KeyValuePair<string, JsonNode?> entry in usageMultipliers)
            {
                if (J.Num(usageMultipliers, entry.Key) is { } multiplier) multipliers[entry.Key] = multiplier;
            }

            providers.Add(new ModelProviderRow
            {
                Slug = slug,
                Name = J.Str(item, "name") ?? "",
                Models = (from model in J.Arr(item, "models") ?? new JsonArray()
                          select J.AsString(model))
                        .OfType<string>().ToArray(),
                Aliases = (from alias in J.Arr(item, "aliases") ?? new JsonArray()
                           select J.AsString(alias))
                         .OfType<string>().ToArray(),
                Capabilities = caps,
                Authenticated = J.Bool(item, "authenticated"),
                Pricing = pricing,
                PricingPending = J.Bool(item, "pricing_pending") ?? false,
                Usage = ProviderUsage.Parse(J.Get(item, "usage")),
                Plan = PlanUsage.Parse(J.Get(item, "plan_usage")),
                Limit = ProviderLimit.Parse(J.Get(item, "limit")),
                UsageBasis = J.Str(item, "usage_basis"),
                UsageBasisName = J.Str(item, "usage_basis_name"),
                UsageFreeModels = (from model in J.Arr(item, "usage_free_models") ?? new JsonArray()
                                   select J.AsString(model)).OfType<string>().ToArray(),
                UsageMultipliers = multipliers,
            });
        }
        // Missing top-level "model" or "provider" become empty strings, so no selection is active.
        return new ModelOptions(
            Providers: providers,
            Model: J.Str(json, "model") ?? "",
            Provider: J.Str(json, "provider") ?? "");
    }

    /// <summary>The row matching a provider slug or alias; null = unknown provider.</summary>
    public ModelProviderRow? Row(string? provider)
        => Providers.FirstOrDefault(r => r.Matches(provider));

    /// <summary>Native capabilities for one model, or null when provider/model is unknown.</summary>
    public ModelCapabilities? CapabilitiesOf(string? provider, string model)
    {
        ModelProviderRow? row = Row(provider);
        // The model is looked up by exact dictionary key. An unknown provider and an unknown model
        // both give null.
        return row is not null && row.Capabilities.TryGetValue(model, out ModelCapabilities? caps)
            ? caps : null;
    }

    /// <summary>
    /// Display-ready selection for a <c>(id, provider)</c> pair: the row's clean provider
    /// name (falling back to the provider's display name, then the raw provider), display
    /// model name, result provider the desktop's authoritative slug.
    /// </summary>
    public ModelChoice Describe(string id, string provider)
        => DescribeWith(id, provider, Row(provider));

    /// <summary>
    /// Display math given a pre-hoisted <paramref name="row"/> (null = unknown). Shared with
    /// the sheet's star/current rows, which hold the row already — one path, one contract,
    /// without a per-row linear provider scan.
    /// </summary>
    public static ModelChoice DescribeWith(string id, string provider, ModelProviderRow? row)
    {
        // A match through an alias still reports the row's own slug, so callers always get the
        // canonical provider.
        string resultProvider = row?.Slug ?? provider;
        string rowName = row?.Name ?? "";
        string displayName = ModelNames.ProviderDisplayName(provider);
        // Fallback order is the row name, then the provider display name, then the raw provider
        // string.
        string providerName = rowName.Length > 0 ? rowName
            : displayName.Length > 0 ? displayName : provider;
        return new ModelChoice(
            id,
            ModelNames.DisplayModelName(id) is { Length: > 0 } name ? name : "Model",
            resultProvider,
            ModelNames.PlainProviderName(providerName));
    }

    /// <summary>
    /// Every listed model as a display-ready choice, in document provider order; the sheet
    /// filters/regroups this set.
    /// </summary>
    public IReadOnlyList<ModelChoice> Choices =>
        (from item in (from row in Providers from model in row.Models select (row, model))
                      .Select(t => DescribeWith(t.model, t.row.Slug, t.row))
         select item).ToArray();
}

/// <summary>
/// One provider group of model-sheet rows (iOS <c>ModelSheetSection</c> parity): grouped by
/// RAW provider id so identity can never merge through display-name collisions.
/// </summary>
public sealed record ModelSection(string Provider, string Title, IReadOnlyList<ModelChoice> Models);

/// <summary>
/// Pre-resolved per-row copy and state for one model-sheet row (iOS <c>ModelSheetRow</c>).
/// The surface renders only this — all joining/naming lives in Core once.
/// </summary>
public sealed record ModelRowWords(
    string Title,
    bool Current,
    bool Starred,
    string AccessibleName,
    string StarName,
    string Tip);

/// <summary>
/// Plan parity with iOS <c>ModelSheetView.sections</c> + <c>resolvedModelSheetRow</c>:
/// filter the choice set by query across model id, model name, provider, and provider name,
/// then group by provider, dropping duplicates that share an id or a name within a group;
/// the first row keeps the slot unless a later duplicate is the active model.
/// </summary>
public static class ModelSheetModel
{
    public const string FavoritesTitle = "Favorites";

    /// <summary>
    /// Search-filtered grouped sections in stable document order, deduplicating by id or
    /// name within each provider. <paramref name="current"/> (the active
    /// (model, providerSlug)) makes the active model's row win a same-group duplicate so the
    /// sheet's Current flag binds to it.
    /// </summary>
    public static IReadOnlyList<ModelSection> Sections(
        IEnumerable<ModelChoice> models,
        string query,
        (string Model, string Provider)? current)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
        // blanks, so an empty or all-space query gives no words and the filter below is skipped.
        string[] words = query.ToLowerInvariant().Split(
            (char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // First-seen provider order is kept in its own list, because section output must follow
        // document order rather than dictionary enumeration.
        var order = new List<string>();
        var sections = new Dictionary<string, (string Title, List<ModelChoice> Models,
            Dictionary<string, int> ByName)>();
        foreach (ModelChoice model in models)
        {
            if (words.Length > 0)
            {
                string haystack = $"{model.Id} {model.Name} {model.Provider} {model.ProviderName}"
                    .ToLowerInvariant();
                // Every word must appear somewhere in the joined, lowercased text (AND, substring
                // match). Joining with spaces lets a word match across the field boundary.
                if (!words.All(haystack.Contains)) continue;
            }
            if (!sections.TryGetValue(model.Provider, out var section))
            {
                order.Add(model.Provider);
                // The section title comes from the first row seen for that provider. An empty
                // ProviderName falls back to the raw provider id.
                string title = string.IsNullOrEmpty(model.ProviderName)
                    ? model.Provider : model.ProviderName;
                section = (title, new List<ModelChoice>(), new Dictionary<string, int>());
                sections[model.Provider] = section;
            }
            // Ids and names share one index, so the "id:" and "name:" prefixes stop an id from
            // colliding with a name that has the same text. Names are trimmed and lowercased; ids
            // are compared exactly.
            string byName = "name:" + model.Name.Trim().ToLowerInvariant();
            // If the id misses, `at` comes from the name lookup, so a row that duplicates by name
            // alone can still be replaced.
            if ((section.ByName.TryGetValue("id:" + model.Id, out int at)
                || section.ByName.TryGetValue(byName, out at))
                && Current(model) && !Current(section.Models[at]))
            {
                // The replaced slot keeps the earlier row's index keys and the winner's own keys
                // are not added. Once a slot holds the current row, later duplicates never
                // displace it.
                section.Models[at] = model;  // the active model wins the duplicate's slot
            }
            else if (!section.ByName.ContainsKey("id:" + model.Id) && !section.ByName.ContainsKey(byName))
            {
                // Both keys point at the same slot, so a later match on either one finds this row.
                section.ByName["id:" + model.Id] = section.Models.Count;
                section.ByName[byName] = section.Models.Count;
                section.Models.Add(model);
            }
        }
        return (from key in order
                select new ModelSection(key, sections[key].Title, sections[key].Models))
               .ToArray();

        // Both id and provider must match. A null `current` means no row ever wins a duplicate.
        bool Current(ModelChoice m)
            => current is { } c && m.Id == c.Model && m.Provider == c.Provider;
    }

    /// <summary>
    /// Pre-resolved row copy/state off the already-joined choice (iOS
    /// <c>ModelSheetView.resolvedModelSheetRow</c>): the trimmed name wins, then the id;
    /// current accessibility names the resolved title.
    /// </summary>
    public static ModelRowWords Row(ModelChoice model, ModelChoice current, bool starred)
    {
        string chosen = model.Name.Trim();
        // A blank or whitespace-only name falls back to the id.
        string title = chosen.Length == 0 ? model.Id : chosen;
        bool isCurrent = model.Id == current.Id && model.Provider == current.Provider;
        return new ModelRowWords(
            Title: title,
            Current: isCurrent,
            Starred: starred,
            AccessibleName: isCurrent ? title + ", Current" : title,
            StarName: "Favorite " + title,
            Tip: model.Id);
    }

    /// <summary>
    /// The favorites pinning rule: keys kept in their given order, each resolved against
    /// <paramref name="models"/> by <c>Key</c> for display; keys with no matching model drop
    /// from the display.
    /// </summary>
    public static IReadOnlyList<ModelChoice> FavoriteRows(
        IEnumerable<ModelChoice> models, IEnumerable<string> keys)
    {
        var byKey = new Dictionary<string, ModelChoice>();
        // TryAdd keeps the first model for a repeated key instead of throwing.
        foreach (ModelChoice model in models) byKey.TryAdd(model.Key, model);
        // Unknown keys are dropped, and a key listed twice yields the same row twice.
        return (from key in keys select (byKey.GetValueOrDefault(key)) into model
                where model is not null
                select model).ToArray();
    }

    /// <summary>
    /// Degraded-mode favorites display: resolve keys to choices purely from the key
    /// strings — the provider before the first <c>::</c>, whatever follows as the model id —
    /// skipping keys without a provider part.
    /// </summary>
    public static IReadOnlyList<ModelChoice> FavoritesFromKeys(IEnumerable<string> keys) =>
        (from key in keys
         let at = key.IndexOf("::", StringComparison.Ordinal)
         where at > 0
         select ModelOptions.DescribeWith(
             key[(at + 2)..], key[..at], null)).ToArray();
}
