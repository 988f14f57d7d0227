using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>
/// One rate-limit window the provider reported: whether it covers the whole account
/// or named models, when it resets, and which models.
/// </summary>
public sealed record ProviderLimit(bool Account, DateTimeOffset? ResetsAt, IReadOnlyList<string> Models)
{
    /// <summary>
    /// One provider rate-limit window. <c>scope</c> is <c>"account"</c> for one shared
    /// window or otherwise a per-model window whose covered models are the keys of
    /// <c>models</c>. <c>resets_at</c> is when the window resets.
    /// </summary>
    public static ProviderLimit? Parse(JsonNode? json)
    {
        // No scope means no limit at all.
        if (J.Str(json, "scope") is not { } s) return null;
        // Any scope but "account" is per-model. Model names are sorted ordinally, so the list does
        // not follow the JSON's key order. An unreadable reset time becomes null.
        return new ProviderLimit(s == "account", UsageDates.Parse(J.Str(json, "resets_at")),
            [.. (J.Obj(json, "models") ?? []).Select(static p => p.Key).Order(StringComparer.Ordinal)]);
    }
}
