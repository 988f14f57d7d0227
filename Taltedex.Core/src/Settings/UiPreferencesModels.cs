/*
 * Names the desktop preference keys and models a backend's stored preferences. A snapshot carries
 * existence, generation, revision and string values per key. Missing stands for a backend with no
 * stored preferences.
 */
namespace Taltedex.Core.Settings;

/// <summary>Taltedex-owned settings keys that HQ Desktop uses.</summary>
public static class UiPreferencesKeys
{
    public const string FavoriteModels = "taltedex.desktop.favorite-models";
    public const string VisibleModels = "taltedex.desktop.visible-models";
    public const string KnownModels = "taltedex.desktop.known-models";
    public const string CollapsedProviders = "taltedex.desktop.collapsed-providers";
    public const string ModelPresets = "taltedex.desktop.model-presets";

    /// <summary>
    /// Groups the five model keys above in declaration order.
    /// </summary>
    public static readonly string[] ManagedModelKeys =
    {
        FavoriteModels, VisibleModels, KnownModels, CollapsedProviders, ModelPresets,
    };

    public static readonly string[] AllowedPrefixes =
    {
        "taltedex.desktop.", "taltedex.webapp.",
    };
}

/// <summary>Point-in-time view of preferences on a backend.</summary>
public sealed record UiPreferencesSnapshot(
    bool Exists,
    string Generation,
    int Revision,
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// Single shared empty snapshot with Exists false, empty generation, revision 0 and an
    /// ordinal-keyed empty map.
    /// </summary>
    public static readonly UiPreferencesSnapshot Missing =
        new(false, "", 0, new Dictionary<string, string>(StringComparer.Ordinal));
}
