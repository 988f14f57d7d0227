using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Browser;

/// <summary>The browser profile chosen in the plugin, read from its choice payload.</summary>
public sealed record BrowserChoice(
    string Profile,
    ChromeProfile? Copy,
    DateTimeOffset? CopiedAt,
    bool NormalWindow,
    bool Changeable,
    string? Blocked = null,
    bool CanTakeOver = false,
    bool Hosted = false)
{
    /// <summary>True when the profile is blocked for the "cloud" reason.</summary>
    public bool Cloud => Blocked == "cloud";

    public static BrowserChoice? Parse(JsonNode? value)
    {
        // Any other schema, or a value that is not an object, gives null.
        if (value is not JsonObject || BrowserJson.Str(value, "schema") != "ixdazo-browser.choice.v1")
        {
            return null;
        }
        var profile = BrowserJson.Str(value, "profile");
        if (profile is null)
        {
            return null;
        }
        // The source profile is read only in copy mode.
        var copy = BrowserJson.Str(value, "mode") == "copy"
            ? ChromeProfile.Parse(value["source"])
            : null;
        var blocked = BrowserJson.Str(value, "blocked");
        // copied_at is in seconds with a fraction, e.g. 1.5 becomes 1500 ms; NaN, infinity and
        // values past the year 9999 are rejected before the cast.
        return new BrowserChoice(
            profile,
            copy,
            BrowserJson.Double(value, "copied_at") is { } epoch && double.IsFinite(epoch)
                && epoch * 1000 <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(epoch * 1000))
                : null,
            BrowserJson.Str(value, "window") == "normal",
            BrowserJson.Bool(value, "changeable") ?? false,
            string.IsNullOrEmpty(blocked) ? null : BrowserJson.Prefix(blocked, 40),
            BrowserJson.Bool(value, "can_take_over") ?? false,
            BrowserJson.Bool(value, "hosted") ?? false);
    }
}

/// <summary>The hosted-agent billing credential state. It carries only a
/// short hint of the key, never the secret value.</summary>
public sealed record BrowserCloud(
    bool KeySet,
    string? KeyHint = null,
    bool All = false,
    IReadOnlyList<string>? Skipped = null)
{
    public IReadOnlyList<string> SkippedList => Skipped ?? [];

    public static BrowserCloud? Parse(JsonNode? value)
    {
        if (value is not JsonObject || BrowserJson.Str(value, "schema") != "ixdazo-browser.cloud.v1")
        {
            return null;
        }
        var hint = BrowserJson.Str(value, "key_hint");
        // At most 50 entries are read; entries that are not strings are dropped.
        var skipped = value["skipped"] is JsonArray list
            ? list.Take(50).Select(BrowserJson.AsString).OfType<string>().Select(s => BrowserJson.Prefix(s, 60)).ToArray()
            : [];
        return new BrowserCloud(
            BrowserJson.Bool(value, "key_set") ?? false,
            hint is null ? null : BrowserJson.Prefix(hint, 8),
            BrowserJson.Bool(value, "all") ?? false,
            skipped);
    }

    /// <summary>
    /// Written out because the record's default equality would compare Skipped by reference; this
    /// compares contents, and a null list equals an empty one.
    /// </summary>
    public bool Equals(BrowserCloud? other) =>
        other is not null
        && KeySet == other.KeySet
        && KeyHint == other.KeyHint
        && All == other.All
        && SkippedList.SequenceEqual(other.SkippedList);

    /// <summary>
    /// Uses only the count, so values that are equal under Equals always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(KeySet, KeyHint, All, SkippedList.Count);
}

/// <summary>A browser plugin and its one-shot setup state, produced together.</summary>
public sealed record BrowserPluginInfo(string Base, JsonNode? Health, bool Legacy)
{
    /// <summary>
    /// Worked out again from Health on each read.
    /// </summary>
    public BrowserSetup Setup => BrowserHealth.Setup(Health);
}
