/*
 * Builds the model-price screen: for each signed-in provider it lists the models with a price line
 * taken from the provider's own pricing, from a models.dev catalog fallback, or marks them as
 * included for subscriptions. ModelsDevPrices turns the models.dev JSON into per-provider,
 * per-model costs. It answers price and context-window lookups by mapping provider slugs to
 * catalog ids and matching model ids case-insensitively. ModelsDevCache holds one parsed catalog
 * in memory and on disk, and skips the network while that copy is younger than FreshFor. Callers
 * that arrive during a fetch share the same fetch.
 */
namespace Taltedex.Core.Composer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    public static class ModelPricesModel
    {
        public const string Title = "Model Prices";
        public const string PerMillion = "Per million tokens.";
        public const string NoPrice = "No price listed";
        public const string Included = "Included";
        public const string FallbackFailedFooter =
            "Couldn’t reach models.dev for list prices.";
        public const string LoadFailed = "Couldn’t load the models.";
        public const string Empty = "No signed-in provider lists models.";
        public const string Loading = "Loading models…";
        public const string LookingUp = "Looking up list prices…";
        public const string SearchPlaceholder = "Search Models";

        /// <summary>
        /// Matches case-insensitively: "Copilot", "team-oauth" or "claude-subscription-pro" all
        /// count, and callers then show every model as Included instead of looking up a price.
        /// </summary>
        public static bool IsSubscription(string slug)
        {
            var lowered = slug.ToLowerInvariant();
            return lowered
                == "openai-codex" || lowered == "copilot" || lowered == "copilot-acp"
                || lowered == "claude-code" || lowered == "moa"
                || lowered.EndsWith("-oauth") || lowered.StartsWith("claude-subscription");
        }

        /// <summary>
        /// Yields one section per provider whose Authenticated is not false (so null counts) and
        /// that keeps at least one model after filtering; providers with no surviving rows are
        /// dropped.
        /// </summary>
        public static IReadOnlyList<PriceSection> Sections(
            ModelOptions options,
            ModelsDevPrices fallback,
            bool fallbackFailed = false,
            string query = "",
            (string, string)? current = null)
        {
            // Splitting on a null separator array splits on whitespace, so "  gpt  mini " becomes
            // ["gpt", "mini"] and an all-blank query means no filter.
            var words = query.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var sections = new List<PriceSection>();
            foreach (var p in options.Providers)
            {
                if (p.Authenticated != false && p.Models.Count != 0)
                {
                    var label =
                        Taltedex.Core.Composer.UsageLimitsModel.ProviderTitle(p);
                    // A provider with a Plan is treated as a subscription even when its slug is
                    // not on the IsSubscription list.
                    bool sub = IsSubscription(p.Slug) || p.Plan is not null;
                    // The catalog is consulted only for non-subscription providers with no pricing
                    // of their own; a null fallback yields an empty table.
                    var prices = sub || p.Pricing.Count != 0
                        ? new Dictionary<string, ModelPrice>()
                        : fallback?.Prices(p.Slug, p.Models)
                            ?? new Dictionary<string, ModelPrice>();
                    // Maps "id:" and "name:" keys to an index in kept, so a model repeated by id
                    // or by lowercased display name collapses into one row.
                    var rows = new Dictionary<string, int>();
                    var kept = new List<PriceRow>();
                    foreach (var model in p.Models)
                    {
                        var title = ModelNames.DisplayModelName(model);
                        if (words.Length != 0)
                        {
                            var haystack =
                                $"{model} {title} {label} {p.Slug}".ToLowerInvariant();
                            // Every word must occur somewhere in the haystack, in any order: "mini
                            // gpt" matches "gpt-4o-mini".
                            if (!words.All(haystack.Contains)) continue;
                        }
                        // The provider's own price for a model wins over the catalog price for the
                        // same id.
                        var price =
                            p.Pricing.GetValueOrDefault(model) ?? prices.GetValueOrDefault(model);
                        var line = sub
                            ? Included : (price is { Known: true } known ? known.Line : NoPrice);
                        // A row is current only when both the model id and the provider (through
                        // Matches) agree with the current pair.
                        var current_ = current is { } c
                            && c.Item1 == model && p.Matches(c.Item2);
                        // The id joins slug and model with "::", so the same model under two
                        // providers gets distinct ids; an empty display name falls back to the raw
                        // model id.
                        var row = new PriceRow(p.Slug + "::" + model, model,
                            title.Length == 0 ? model : title, line,
                            sub || price?.Known == true, current_);
                        var names = new[] { "id:" + model, "name:" + row.Name.ToLowerInvariant() };
                        var spot = names.Select(k => rows.TryGetValue(k, out var at) ? at : -1)
                            .FirstOrDefault(t => t >= 0, -1);
                        if (spot >= 0)
                        {
                            var held = kept[spot];
                            // A current duplicate replaces a non-current one; otherwise a priced
                            // duplicate replaces an unpriced one, but a current row is never
                            // replaced. Example: an unpriced "gpt-x" followed by a priced "gpt-x"
                            // keeps the priced row in the first row's slot.
                            if ((current_ && !held.Current)
                                || (!held.Current && row.Priced && !held.Priced))
                                kept[spot] = row;
                        }
                        else
                        {
                            // Both keys point at the new index, so a later row can match by either
                            // its id or its name.
                            foreach (var name in names) rows[name] = kept.Count;
                            kept.Add(row);
                        }
                    }
                    if (kept.Count != 0)
                    {
                        string? footer = null;
                        // The first matching case sets the footer: subscription, the provider's
                        // own pricing, catalog prices, pricing still pending, then a failed
                        // catalog fetch.
                        if (sub)
                        {
                            footer = p.Plan is not null
                                ? "Included in your plan’s allowance (see Usage & Limits)."
                                : "Included with your subscription.";
                        }
                        else if (p.Pricing.Count > 0)
                        {
                            footer = PerMillion;
                        }
                        else if (prices.Count > 0)
                        {
                            footer =
                                "Per million tokens. List prices from models.dev.";
                        }
                        else if (p.PricingPending)
                        {
                            footer =
                                "Prices are still loading on the computer running Taltedex.";
                        }
                        else if (fallbackFailed && fallback == null
                            && ModelsDevPrices.CatalogId(p.Slug) != null)
                        {
                            footer = FallbackFailedFooter;
                        }
                        sections.Add(new PriceSection(p.Slug, label, kept, footer));
                    }
                }
            }
            // Without a current pair the sections keep provider order.
            if (current is null) return sections;
            string? currentSlug = options.Row(current.Value.Item2)?.Slug;
            var reordered = new List<PriceSection>();
            // This is a stable partition: the section of the current model's provider moves first
            // and the rest keep their order.
            reordered.AddRange(sections.Where(s => s.Id == currentSlug));
            reordered.AddRange(sections.Where(s => s.Id != currentSlug));
            return reordered;
        }

        /// <summary>
        /// Uses the same conditions under which Sections reads the catalog. It returns true if any
        /// signed-in provider with models has no pricing or plan, is not a subscription slug, and
        /// has a catalog id.
        /// </summary>
        public static bool NeedsFallback(ModelOptions options)
        {
            return options.Providers.Any(row =>
            {
                if (row.Authenticated == false || row.Models.Count == 0
                    || row.Pricing.Count > 0 || row.Plan is not null
                    || IsSubscription(row.Slug)) return false;
                return ModelsDevPrices.CatalogId(row.Slug) != null;
            });
        }

        /// <summary>
        /// True when some signed-in provider without its own pricing or plan might gain prices on a
        /// later request. Its slug checks are case-sensitive, unlike IsSubscription.
        /// </summary>
        public static bool WorthAskingAgain(ModelOptions options)
        {
            return options.Providers.Any(row =>
                row.Authenticated != false && row.Pricing.Count == 0 && row.Plan is null
                && (row.PricingPending || row.Slug == "openrouter"
                    || row.Slug == "quavavan" || row.Slug.StartsWith("custom")));
        }

        /// <summary>
        /// Returns null when options is null, the provider is unknown, or no known price exists;
        /// otherwise it returns Included, "Free", or the input and output sides, such as "A in · B
        /// out", or "B out" when input is empty.
        /// </summary>
        public static string? MenuSubtitle(
            ModelOptions options,
            string model,
            string provider,
            ModelsDevPrices? fallback = null)
        {
            var row = options?.Row(provider);
            if (row is null) return null;
            if (IsSubscription(row.Slug) || row.Plan is not null) return Included;
            // The catalog is tried only when the provider lists no prices at all; a model missing
            // from a non-empty Pricing gets no catalog backup.
            var backup = row.Pricing.Count == 0
                ? fallback?.Prices(row.Slug, new[] { model }).GetValueOrDefault(model)
                : null;
            var price = row.Pricing.GetValueOrDefault(model) ?? backup;
            if (price is null || !price.Known) return null;
            if (price.Free) return "Free";
            // "$X in" alone misleads the eye: output tokens bill separately and usually cost
            // more, so list both sides of the bill instead of quietly dropping output.
            var parts = new[]
            {
                price.Input.Length != 0 ? price.Input + " in" : null,
                price.Output.Length != 0 ? price.Output + " out" : null,
            }.OfType<string>();
            return string.Join(" · ", parts);
        }
    }

    /// Per-million list prices from models.dev.
    public sealed class ModelsDevPrices
    {
        /// <summary>
        /// Keys are lowercased provider slugs and values are models.dev top-level provider keys,
        /// several slugs sharing one key; a slug absent here never gets catalog prices or the
        /// failure footer.
        /// </summary>
        public static readonly Dictionary<string, string> CatalogIds = new()
        {
            ["openrouter"] = "openrouter",
            ["novita"] = "novita-ai",
            ["anthropic"] = "anthropic",
            ["openai"] = "openai",
            ["openai-api"] = "openai",
            ["zai"] = "zai", ["kimi"] = "kimi-for-coding", ["kimi-coding"] = "kimi-for-coding",
            ["moonshot"] = "kimi-for-coding", ["stepfun"] = "stepfun",
            ["kimi-coding-cn"] = "kimi-for-coding",
            ["minimax"] = "minimax", ["minimax-cn"] = "minimax-cn", ["deepseek"] = "deepseek",
            ["alibaba"] = "alibaba", ["ai-gateway"] = "vercel", ["opencode-zen"] = "opencode",
            ["opencode-go"] = "opencode-go", ["kilocode"] = "kilo",
            ["fireworks"] = "fireworks-ai", ["huggingface"] = "huggingface",
            ["gemini"] = "google", ["google"] = "google", ["xai"] = "xai", ["xiaomi"] = "xiaomi",
            ["nvidia"] = "nvidia", ["meta-ai"] = "meta", ["meta"] = "meta",
            ["groq"] = "groq", ["mistral"] = "mistral",
            ["togetherai"] = "togetherai", ["together"] = "togetherai",
            ["perplexity"] = "perplexity", ["cohere"] = "cohere",
            ["ollama-cloud"] = "ollama-cloud",
        };

        /// <summary>
        /// Keyed by catalog provider id and then by model id exactly as spelled in the JSON;
        /// lookups lowercase both sides through Lower and Entry.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, Cost>> Costs { get; }

        public ModelsDevPrices(
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, Cost>> costs)
        {
            this.Costs = costs;
        }

        /// <summary>
        /// Returns null when the root is not an object or when no provider keeps any model.
        /// Providers left with no usable models are dropped.
        /// </summary>
        public static ModelsDevPrices? Parse(string json)
        {
            var root = Taltedex.Core.J.Parse(json) as System.Text.Json.Nodes.JsonObject;
            if (root == null) return null;
            var costs =
                new Dictionary<string, IReadOnlyDictionary<string, Cost>>();
            foreach (var (providerId, node) in root)
            {
                var models =
                    new Dictionary<string, Cost>();
                var table =
                    Taltedex.Core.J.Obj(node, "models")
                    ?? new System.Text.Json.Nodes.JsonObject();
                foreach (var (modelId, model) in table)
                {
                    var modelObj = model;
                    var cost =
                        Taltedex.Core.J.Obj(modelObj, "cost");
                    // Context is read from the model's "limit" object; a missing "limit" goes into
                    // Num as null.
                    var context =
                        Taltedex.Core.J.Num(Taltedex.Core.J.Obj(modelObj, "limit"), "context");
                    var entry =
                        new Cost(Taltedex.Core.J.Num(cost, "input"),
                            Taltedex.Core.J.Num(cost, "output"),
                            Taltedex.Core.J.Num(cost, "cache_read"),
                            context is { } v && double.IsFinite(v) && v > 0 ? (int?)v : null);
                    // A model with only a cache_read cost, or with nothing usable, is skipped.
                    if (entry.Input == null && entry.Output == null && entry.Context == null)
                        continue;
                    models[modelId] = entry;
                }
                if (models.Count > 0)
                    costs[providerId] = models;
            }
            return costs.Count == 0 ? null : new ModelsDevPrices(costs);
        }

        public string Encoded()
        {
            // The output has the same nested shape that DecodeStored reads back from the cache
            // file.
            return System.Text.Json.JsonSerializer.Serialize(this.Costs);
        }

        /// <summary>
        /// Malformed JSON gives null, and so does a literal JSON null; other exception types are
        /// not caught.
        /// </summary>
        public static ModelsDevPrices? DecodeStored(string text)
        {
            try
            {
                var raw = System.Text.Json.JsonSerializer
                    .Deserialize<
                        Dictionary<string,
                            Dictionary<string, Cost>>>(text);
                return raw == null
                    ? null
                    : new ModelsDevPrices(raw.ToDictionary(
                        p => p.Key, p => (IReadOnlyDictionary<string, Cost>)p.Value));
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        public static string? CatalogId(string slug)
        {
            return CatalogIds.GetValueOrDefault(slug.ToLowerInvariant());
        }

        /// <summary>
        /// Keeps only models that have a catalog entry whose FromPerMillion price is Known; the
        /// result is empty when the slug has no catalog id or the catalog lacks that provider.
        /// </summary>
        public IReadOnlyDictionary<string, ModelPrice> Prices(
            string slug,
            IEnumerable<string> models)
        {
            var result = new Dictionary<string, ModelPrice>();
            var table = this.Table(slug);
            if (table == null) return result;
            foreach (var model in models)
            {
                var entry = ModelsDevPrices.Entry(table, model);
                if (entry == null) continue;
                var price = ModelPrice.FromPerMillion(entry.Input, entry.Output,
                    entry.CacheRead);
                if (price.Known) result[model] = price;
            }
            return result;
        }

        /// <summary>
        /// Tries the provider's own catalog table first, then a fixed list of major catalogs in
        /// order, and the first entry with a context wins. That list is looked up directly in
        /// Costs, not through CatalogIds.
        /// </summary>
        public int? ContextWindow(string slug, string model)
        {
            var table = this.Table(slug);
            if (table != null)
            {
                var here = ModelsDevPrices.Entry(table, model)?.Context;
                if (here != null) return here;
            }
            foreach (var name in new[]
            {
                "anthropic", "openai", "google", "xai", "deepseek", "mistral", "openrouter"
            })
            {
                if (this.Costs.TryGetValue(name, out var providerTable)
                    && ModelsDevPrices.Entry(ModelsDevPrices.Lower(providerTable), model)?.Context
                        is int found) return found;
            }
            return null;
        }

        private Dictionary<string, Cost>? Table(string slug)
        {
            var id = ModelsDevPrices.CatalogId(slug);
            if (id == null || !this.Costs.TryGetValue(id, out var table)) return null;
            return ModelsDevPrices.Lower(table);
        }

        private static Dictionary<string, Cost> Lower(
            IReadOnlyDictionary<string, Cost> table)
        {
            var values = new Dictionary<string, Cost>();
            // TryAdd keeps the first of any keys that differ only in case.
            foreach (var (id, cost) in table) values.TryAdd(id.ToLowerInvariant(), cost);
            return values;
        }

        /// <summary>
        /// Matches one trailing bracketed tag, so "model[beta]" reduces to "model".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Suffix = new(@"\[[^\]]*\]$");

        private static Cost? Entry(
            Dictionary<string, Cost> lower,
            string model)
        {
            // Candidates are tried in order, each lowercased. For example, "openai/gpt-x[1m]"
            // tries "openai/gpt-x[1m]", then "gpt-x[1m]", then "gpt-x".
            var basename = model.Split('/').Last();
            foreach (var key in new[] { model, basename, ModelsDevPrices.Suffix.Replace(basename, "") })
            {
                if (lower.TryGetValue(key.ToLowerInvariant(), out var cost)) return cost;
            }
            return null;
        }

        // Missing is missing, not zero: some models report no price at all.
        public sealed record Cost(
            double? Input,
            double? Output,
            double? CacheRead,
            int? Context)
        {
        }
    }

    public sealed class ModelsDevCache
    {
        private readonly string _file;
        private readonly System.Net.Http.HttpClient _http;
        /// <summary>
        /// At is the file's write time when the copy came from disk, and the fetch time after a
        /// network load; LoadAsync compares it with FreshFor.
        /// </summary>
        private (ModelsDevPrices Prices, DateTimeOffset At)? _memory;
        /// <summary>
        /// Lets a caller that arrives while a fetch is running await the same task instead of
        /// starting another.
        /// </summary>
        private Task<ModelsDevPrices?>? _inFlight;
        public static readonly Uri Url = new("https://models.dev/api.json");
        public static readonly TimeSpan FreshFor = TimeSpan.FromHours(24);

        public ModelsDevCache(string file, System.Net.Http.HttpClient? http = null)
        {
            _file = file;
            // A request that exceeds the 30-second default timeout surfaces as
            // TaskCanceledException, which Fetch turns into null.
            _http = http ?? new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30),
            };
        }

        /// The last good copy, read once. Never blocks the UI on a network call.
        public ModelsDevPrices? Stored()
        {
            // Once a copy is in memory, the file is not read again. An undecodable file returns
            // null and is reread on the next call. File errors other than IOException propagate.
            var memory = _memory;
            if (memory is not null) return memory.Value.Prices;
            try
            {
                if (!File.Exists(_file)) return null;
                var copy = ModelsDevPrices.DecodeStored(File.ReadAllText(_file));
                if (copy is null) return null;
                _memory = (copy,
                    (DateTimeOffset)File.GetLastWriteTimeUtc(_file));
                return copy;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// One fetch per day at most, shared by every screen that wants it, and the stale
        /// copy when that fetch fails.
        public async Task<ModelsDevPrices?> LoadAsync()
        {
            // Calling Stored first lets a disk copy fill _memory, so its file time decides
            // freshness, and keeps it as the fallback.
            var old = this.Stored();
            var memory = _memory;
            if (memory.HasValue
                && DateTimeOffset.UtcNow - memory.Value.At < ModelsDevCache.FreshFor)
            {
                return memory.Value.Prices;
            }
            _inFlight ??= this.Fetch();
            var fresh = await _inFlight;
            // Clearing the task means the next stale check starts a new fetch. A failed fetch
            // leaves _memory untouched, so the next call tries the network again.
            _inFlight = null;
            if (fresh != null) _memory = (fresh, DateTimeOffset.UtcNow);
            // On failure the caller gets the stale copy, or null if none exists.
            return fresh ?? old;
        }

        private async Task<ModelsDevPrices?> Fetch()
        {
            try
            {
                // HTTP errors and timeouts return null; any other exception propagates to the
                // awaiting callers.
                var text = await _http.GetStringAsync(ModelsDevCache.Url);
                var fresh = ModelsDevPrices.Parse(text);
                // The file is written only after a successful parse, so a bad response never
                // overwrites the stored copy.
                if (fresh is null) return null;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                    await File.WriteAllTextAsync(_file, fresh.Encoded());
                }
                catch (IOException)
                {
                    // A failed cache write loses nothing in memory.
                }
                return fresh;
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }
    }

    public sealed record ApprovalModeRow(string Mode, string Name, string Line);
}
