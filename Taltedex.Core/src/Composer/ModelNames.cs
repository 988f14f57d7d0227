using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composer;

/// <summary>
/// How model ids, provider slugs and reasoning efforts read: the names the picker, menus, notes
/// and settings show instead of raw wire values.
/// </summary>
public static class ModelNames
{
    /// <summary>The levels a model that reasons offers, lowest first ("none" is added only where
    /// the model can turn reasoning off).</summary>
    public static readonly IReadOnlyList<string> ReasoningEfforts = ["minimal", "low", "medium", "high", "xhigh"];

    /// <summary>Every effort the gateway's <c>reasoning</c> setting takes.</summary>
    public static readonly IReadOnlyList<string> ReasoningEffortValues = ["none", .. ReasoningEfforts];

    /// <summary>Provider slugs whose names don't title-case cleanly.</summary>
    private static readonly Dictionary<string, string> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["anthropic"] = "Anthropic",
        ["openai"] = "OpenAI",
        ["openai-codex"] = "OpenAI Codex",
        ["openrouter"] = "OpenRouter",
        ["google"] = "Google",
        ["gemini"] = "Google Gemini",
        ["xai"] = "xAI",
        ["deepseek"] = "DeepSeek",
        ["mistral"] = "Mistral",
        ["groq"] = "Groq",
        ["ollama"] = "Ollama",
        ["nous"] = "Nous Portal",
        ["zai"] = "Z.ai",
        ["moonshot"] = "Moonshot AI",
        ["kimi-coding"] = "Kimi",
        ["minimax"] = "MiniMax",
        ["copilot"] = "GitHub Copilot",
        ["huggingface"] = "Hugging Face",
        ["gmi"] = "GMI Cloud",
    };

    /// <summary>Words that read as acronyms inside model ids.</summary>
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
        { "gpt", "glm", "oss", "ai", "vl", "moe" };

    private static readonly Regex Via = new(@"\s*\(via [^)]*\)\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A model id as people read it: the provider prefix and any <c>:variant</c> suffix are
    /// dropped, words are capitalised and a run of numbers becomes a version, so
    /// "anthropic/claude-sonnet-4-5" reads "Claude Sonnet 4.5". Empty for an empty id.
    /// </summary>
    public static string DisplayModelName(string id)
    {
        string bare = (id ?? "").Trim();
        if (bare.LastIndexOf('/') is var slash and >= 0) bare = bare[(slash + 1)..];
        if (bare.IndexOf(':') is var colon and > 0) bare = bare[..colon];
        if (bare.Length == 0) return "";
        var words = new List<string>();
        foreach (string part in bare.Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // "4" then "5" is version 4.5; "4.1" stays as written.
            if (words.Count > 0 && IsNumber(part) && IsNumber(words[^1])) words[^1] += "." + part;
            else words.Add(Word(part));
        }
        return string.Join(' ', words);
    }

    private static bool IsNumber(string word) => word.Length > 0 && word.All(c => char.IsDigit(c) || c == '.');

    private static string Word(string part) =>
        Acronyms.Contains(part) ? part.ToUpperInvariant()
        // A letter and digits ("r1", "o3") read as one code.
        : part.Length <= 3 && part.Any(char.IsDigit) && char.IsLetter(part[0]) ? part.ToUpperInvariant()
        : char.ToUpperInvariant(part[0]) + part[1..];

    /// <summary>The known display name of a provider slug; empty when the slug isn't one.</summary>
    public static string ProviderDisplayName(string provider) =>
        Providers.GetValueOrDefault((provider ?? "").Trim()) ?? "";

    /// <summary>A registry provider name without its trailing "(via X)", so the variants of one
    /// company read as one name.</summary>
    public static string PlainProviderName(string name) => Via.Replace(name ?? "", "").Trim();

    /// <summary>How a reasoning effort reads: "xhigh" is "Extra High", others capitalised.</summary>
    public static string EffortLabel(string level) => (level ?? "").Trim().ToLowerInvariant() switch
    {
        "" => "",
        "xhigh" => "Extra High",
        var known => TitleCase(known),
    };

    /// <summary>
    /// An effort read back from the gateway's <c>reasoning</c> setting: false (or "false") means
    /// none; a known effort is lowercased; anything else is null.
    /// </summary>
    public static string? NormalizeConfigEffort(JsonNode? raw)
    {
        if (raw is JsonValue value && value.TryGetValue(out bool on)) return on ? null : "none";
        string text = (J.AsString(raw) ?? "").Trim().ToLowerInvariant();
        if (text == "false") return "none";
        return ReasoningEffortValues.Contains(text) ? text : null;
    }

    /// <summary>
    /// The model the picker shows as current: the chat's own when it names one, else the catalog's
    /// selection. A chat model without a provider borrows the catalog's provider for that same model.
    /// </summary>
    public static (string Model, string Provider) CurrentPickerSelection(
        (string Model, string Provider) session, (string Model, string Provider)? catalog)
    {
        if (session.Model.Length == 0) return catalog ?? ("", "");
        if (session.Provider.Length == 0 && catalog is { } c && c.Model == session.Model)
            return (session.Model, c.Provider);
        return session;
    }

    /// <summary>The model pill's label: the display name, or the id when it has none.</summary>
    public static string FormatModelPillLabel(string model) =>
        DisplayModelName(model) is { Length: > 0 } name ? name : model;

    /// <summary>Capitalises each word ("night owl" reads "Night Owl").</summary>
    public static string TitleCase(string text) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text ?? "");
}
