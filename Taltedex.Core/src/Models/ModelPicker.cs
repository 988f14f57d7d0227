using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Models;

/// <summary>One switchable target; `provider` is what `/model --provider` switches with.</summary>
public sealed record ModelChoice(
    string Id,
    string Name,
    string Provider,
    string? ProviderName = null)
{
    /// <summary>The picker's key for this choice.</summary>
    public string Key => ModelPrefs.Key(Provider, Id);
}

/// <summary>
/// What one model can do, as its provider reports it; null where the provider doesn't say.
/// </summary>
public sealed record ModelCapabilities(
    bool? Fast,
    bool? Reasoning,
    bool? CanDisableReasoning);

/// <summary>
/// Record equality compares the list and dictionary properties by reference, so two rows built from
/// equal but separate collections are not equal.
/// </summary>
public sealed record ModelProviderRow
{
    /// <summary>
    /// Slug is the only member without a default and must be set when the row is created.
    /// </summary>
    public required string Slug { get; init; }
    /// <summary>
    /// Matches refuses an empty provider, so a row left with this empty default is never matched
    /// through Name.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Collections default to empty instances, so readers need no null checks when the server
    /// leaves them out.
    /// </summary>
    public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();
    /// <summary>Spellings of <c>Slug</c> or <c>Name</c> that mean this provider.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    /// <summary>Per-model capabilities.</summary>
    public IReadOnlyDictionary<string, ModelCapabilities> Capabilities { get; init; }
        = new Dictionary<string, ModelCapabilities>();
    /// <summary>Whether the provider has credentials (the server's <c>authenticated</c>). Null when it doesn't say.</summary>
    public bool? Authenticated { get; init; }
    public IReadOnlyDictionary<string, ModelPrice> Pricing { get; init; }
        = new Dictionary<string, ModelPrice>();
    /// <summary>Whether the price isn't known yet but is still to come.</summary>
    public bool PricingPending { get; init; }
    /// <summary>
    /// Spend against a key's own budget — OpenRouter's <c>usage</c>, dollars used against its limit.
    /// </summary>
    public ProviderUsage? Usage { get; init; }
    /// <summary>Where a paid plan (<c>plan</c>) stands.</summary>
    public PlanUsage? Plan { get; init; }
    /// <summary>A metered limit the provider reports.</summary>
    public ProviderLimit? Limit { get; init; }
    /// <summary>On a usage-window plan: the model id that 1× is measured against.</summary>
    public string? UsageBasis { get; init; }
    /// <summary>Display name of <see cref="UsageBasis"/>; blank falls back to the id.</summary>
    public string? UsageBasisName { get; init; }
    /// <summary>Models a usage-window plan serves free.</summary>
    public IReadOnlyList<string> UsageFreeModels { get; init; } = Array.Empty<string>();
    /// <summary>Per-model usage multipliers relative to <see cref="UsageBasis"/>.</summary>
    public IReadOnlyDictionary<string, double> UsageMultipliers { get; init; }
        = new Dictionary<string, double>();

    /// <summary>Whether a provider name means this row. An empty name never does.</summary>
    public bool Matches(string provider)
        => provider.Length > 0 && (Slug == provider || Name == provider || Aliases.Contains(provider));
}
