/*
 * Turns server JSON nodes into immutable records for the model settings screen, and formats them
 * as display strings. The records cover providers and their model lists, the main model, its
 * fallback chain and auxiliary task assignments. Each record's static Parse reads one node.
 * Providers and auxiliary entries come back null when their identifying key is missing or empty,
 * so callers can skip bad entries. FallbackModel also writes its list back as JSON objects.
 * ModelSettingsWords turns slugs and task keys into labels, falling back to a title-cased key or a
 * plain provider name when nothing matches.
 */
namespace Taltedex.Core.Settings;

/// <summary>The trip the server sends back before it rebuilds the active model.</summary>
public sealed class ModelConfirmRequiredException(string message) : Exception(message);

/// <summary>
/// One provider from <c>model.options</c> - a slug and its card model list, enough to
/// fill the provider dropdown and its model dropdown in the app.
/// </summary>
/// <param name="Slug">The provider's config key.</param>
/// <param name="Name">The name shown for it.</param>
/// <param name="Models">Its model card, before any model.json add or remove.</param>
/// <param name="Authenticated">Whether the gateway can see a usable key for it, or null when the slug carries none. False is the mark the app goes looking for it by.</param>
/// <param name="AuthType">api_key, oauth, and so on.</param>
/// <param name="KeyEnv">The one environment variable holding its key, when it has one.</param>
/// <param name="ApiUrl">Where to reach it.</param>
/// <param name="IsCurrent">True when this is the provider now configured.</param>
public sealed record ModelProviderOption(
    string Slug,
    string Name,
    IReadOnlyList<string> Models,
    bool? Authenticated = null,
    string? AuthType = null,
    string? KeyEnv = null,
    string? ApiUrl = null,
    bool IsCurrent = false)
{
    /// <summary>
    /// Whether the model card can be offered for this provider as it stands. A false mark
    /// that carries a card is contradicted by the server's own default, so it is not
    /// trusted; a false mark over an empty card, or no mark at all, is taken as stated.
    /// </summary>
    public bool IsReady => Authenticated != false || Models.Count > 0;

    /// <summary>
    /// Returns null when the slug is missing or empty, so a caller can drop the entry. The name
    /// falls back to the slug. A missing is_current reads as false, while a missing authenticated
    /// stays null, which IsReady treats as ready.
    /// </summary>
    public static ModelProviderOption? Parse(System.Text.Json.Nodes.JsonNode? value)
    {
        var slug = J.Str(value, "slug");
        if (string.IsNullOrEmpty(slug)) return null;
        var models = new List<string>();
        foreach (var model in J.Arr(value, "models") ?? new())
        {
            // Non-string entries in the models array are skipped rather than failing the whole
            // provider.
            if (J.AsString(model) is { } text) models.Add(text);
        }
        return new ModelProviderOption(
            slug,
            J.Text(value, "name") ?? slug,
            models,
            J.Bool(value, "authenticated"),
            J.Str(value, "auth_type"),
            J.Text(value, "key_env"),
            J.Text(value, "api_url"),
            J.Bool(value, "is_current") ?? false);
    }
}

/// <summary>One slot of the main model: the provider and the model sent with every turn.</summary>
public sealed record MainModelInfo(string Provider, string Model)
{
    /// <summary>
    /// Never returns null: a missing provider or model becomes an empty string, so an unset main
    /// model is two empty strings.
    /// </summary>
    public static MainModelInfo Parse(System.Text.Json.Nodes.JsonNode? value) =>
        new(J.Str(value, "provider") ?? "", J.Str(value, "model") ?? "");
}

/// <summary>
/// One entry of the main model's fallback chain, tried in order when the primary fails.
/// On the wire it is a <c>provider:model</c> string in config.yaml and a
/// <c>{ "provider", "model" }</c> object from model.info.
/// </summary>
public sealed record FallbackModel(string Provider, string Model)
{
    /// <summary>
    /// Accepts both wire shapes in one array, even mixed together. Anything that is not an array
    /// yields an empty list. Entries that are neither a string nor an object with both provider and
    /// model are dropped.
    /// </summary>
    public static IReadOnlyList<FallbackModel> ParseList(System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is not System.Text.Json.Nodes.JsonArray array) return Array.Empty<FallbackModel>();
        var out_ = new List<FallbackModel>();
        foreach (var entry in array)
        {
            if (J.AsString(entry) is { } text)
            {
                // the first colon only, because a model name can carry one of its own
                var colon = text.IndexOf(':');
                // A colon at index 0, or no colon at all, leaves the provider empty and keeps the
                // whole text as the model. For example "p:m:x" gives provider "p" and model "m:x",
                // while ":m" gives provider "" and model ":m".
                out_.Add(colon <= 0
                    ? new FallbackModel("", text)
                    : new FallbackModel(text[..colon], text[(colon + 1)..]));
            }
            else if (J.Str(entry, "provider") is { } provider && J.Str(entry, "model") is { } model)
            {
                out_.Add(new FallbackModel(provider, model));
            }
        }
        return out_;
    }

    /// <summary>
    /// Always writes the object shape, never the colon string, so a list read from config.yaml
    /// strings comes back out as objects. An entry with no provider is written with an empty
    /// provider string.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray ToJson(IEnumerable<FallbackModel> list)
    {
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var entry in list)
        {
            array.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["provider"] = entry.Provider,
                ["model"] = entry.Model,
            });
        }
        return array;
    }
}

/// <summary>One auxiliary assignment returned by the server.</summary>
public sealed record AuxiliaryAssignment(string Task, string Provider, string Model, string BaseUrl = "")
{
    /// <summary>
    /// The lookup is ordinal, so task keys must match case exactly. A task missing here falls
    /// through to PrettyKey in Label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TaskLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["vision"] = "Vision",
            ["compression"] = "Compression",
            ["skills_hub"] = "Skills Hub",
            ["approval"] = "Approvals",
            ["mcp"] = "Connectors",
            ["title_generation"] = "Chat Titles",
            ["review"] = "Review",
            ["triage_specifier"] = "Triage",
            ["kanban_decomposer"] = "Kanban Planning",
            ["profile_describer"] = "Bot Descriptions",
            ["curator"] = "Curator",
        };

    /// <summary>
    /// The provider is trimmed and lowered first, so " Auto " or "MAIN" also count as following the
    /// main model, as does a blank provider.
    /// </summary>
    public bool FollowsMain => Provider.Trim().ToLowerInvariant() is "" or "auto" or "main";

    public static string Label(string task) =>
        TaskLabels.TryGetValue(task, out var label) ? label : ModelSettingsWords.PrettyKey(task);

    /// <summary>
    /// Returns null when the task key is missing or empty; the other fields default to empty
    /// strings.
    /// </summary>
    public static AuxiliaryAssignment? Parse(System.Text.Json.Nodes.JsonNode? value)
    {
        var task = J.Str(value, "task");
        if (string.IsNullOrEmpty(task)) return null;
        return new AuxiliaryAssignment(
            task,
            J.Str(value, "provider") ?? "",
            J.Str(value, "model") ?? "",
            J.Str(value, "base_url") ?? "");
    }
}

/// <summary>Display and serialization helpers for the model workbench.</summary>
public static class ModelSettingsWords
{
    public const string None = "None";
    public const string MainModelPlaceholder = "Main Model";

    /// <summary>
    /// Underscores and hyphens become spaces before title-casing, so "skills_hub" gives "Skills
    /// Hub". Input made only of those characters or whitespace trims to nothing and is returned
    /// unchanged.
    /// </summary>
    public static string PrettyKey(string raw)
    {
        var words = raw.Replace('_', ' ').Replace('-', ' ').Trim();
        return words.Length == 0 ? raw : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words);
    }

    /// <summary>The display name for a provider slug among <paramref name="providers"/>.</summary>
    public static string ProviderName(string? slug, IReadOnlyList<ModelProviderOption>? providers = null)
    {
        if (string.IsNullOrWhiteSpace(slug)) return None;
        // An exact slug match is preferred, then a case-insensitive one, so a slug that differs
        // only in case from the stored one still finds its display name.
        var match = providers?.FirstOrDefault(p => p.Slug == slug)
            ?? providers?.FirstOrDefault(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase));
        return match?.Name ?? Taltedex.Core.Composer.ModelNames.PlainProviderName(slug);
    }

    /// <summary>
    /// A model name and its provider's display name, for a button that carries both - the
    /// main model slot and the fallback slot. <see cref="None"/> when there is no model to show.
    /// </summary>
    public static string Describe(string? provider, string? model, IReadOnlyList<ModelProviderOption>? providers = null)
    {
        if (string.IsNullOrWhiteSpace(model)) return None;
        // The provider half is never empty: a blank provider shows as None after the dot.
        return Taltedex.Core.Composer.ModelNames.DisplayModelName(model) + " · " + ProviderName(provider, providers);
    }
}
