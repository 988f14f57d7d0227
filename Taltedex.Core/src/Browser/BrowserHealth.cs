namespace Taltedex.Core.Browser;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Turns add-on health into what the menu item and the window should say.
/// </summary>
public static class BrowserHealth
{
    /// <summary>The settings key the offer is remembered under.</summary>
    public const string PopupsOfferKey = "browser.popupsUpdateOffered";

    /// <summary>
    /// The order matters. Installed wins first. Drift applies only to protocol 3 with nothing
    /// missing. Otherwise, having any numeric protocol at all decides Update over Missing.
    /// </summary>
    public static BrowserSetup Setup(JsonNode health)
    {
        var protocol = BrowserJson.Int(health, "protocol");

        if (BrowserJson.Bool(health, "installed") == true)
            return protocol != 3 || BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "control") != true
                ? BrowserSetup.Update
                // Installed is the one to trust even beside a drift list.
                : BrowserSetup.Ready;
        // An older add-on sends no protocol number, which is never 3.
        if (protocol == 3 && !HasMissing(health)
            && (health is null ? null : J.Get(health, "drift")) is JsonArray { Count: > 0 })
            return BrowserSetup.Drift;
        // A protocol that is present but not 3, or a protocol 3 add-on with no drift, lands here
        // as Update rather than Missing.
        return BrowserJson.Double(health, "protocol") is null
            ? BrowserSetup.Missing
            : BrowserSetup.Update;
    }

    /// <summary>
    /// An absent, null, blank-string or empty-array "missing" means nothing is missing. Any other
    /// value, even false or 0, counts as something missing.
    /// </summary>
    private static bool HasMissing(JsonNode health) =>
        health is JsonObject obj && obj.TryGetPropertyValue("missing", out var missing) && missing switch
        {
            null => false,
            JsonValue { } v when v.GetValueKind() == System.Text.Json.JsonValueKind.Null => false,
            JsonValue { } v when v.GetValueKind() == System.Text.Json.JsonValueKind.String => !string.IsNullOrWhiteSpace(v.GetValue<string>()),
            JsonArray list => list.Count > 0,
            _ => true,
        };

    /// <returns>
    /// The reported drift words, each shortened with the "(…Error…)" bit left out, joined by "; "
    /// with its own full stop taken off the end, or null when there is none
    /// </returns>
    /// <remarks>
    /// The "(…Error…)" bit is a programmer's word, not anything a bot owner should read.
    /// </remarks>
    public static string DriftWords(JsonNode health, int limit = 240)
    {
        // An absent "drift", or one that is not an array, gives null.
        if ((health is null ? null : J.Get(health, "drift")) is not JsonArray drift) return null;
        var names = new List<string>();
        foreach (var item in drift)
        {
            var text = BrowserJson.AsString(item);
            if (text is null) continue;
            // For example, "Click failed (TimeoutError: x)." becomes "Click failed.", and the dot
            // goes later.
            var name = ErrorName.Replace(text, "").Trim();
            if (name.Length > 0) names.Add(name);
        }
        var words = string.Join("; ", names);
        while (words.EndsWith('.')) words = words[..^1];
        // The result is at most limit characters including the ellipsis, e.g. 239 plus "…" for
        // 240. A limit below 1 makes the range invalid.
        if (words.Length > limit) words = words[..(limit - 1)].TrimEnd() + "…";
        // If every item was only an error bit or blank, the result is null rather than an empty
        // string.
        return words.Length == 0 ? null : words;
    }

    /// <summary>Whether the add-on reports the "choice" feature.</summary>
    public static bool OffersChoice(JsonNode health) =>
        BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "choice") == true;

    /// <summary>Whether the add-on reports the "cloud" feature.</summary>
    public static bool OffersCloud(JsonNode health) =>
        BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "cloud") == true;

    /// <summary>
    /// Whether the add-on reports the "cloud_all" feature. Gated on the same "cloud" flag as
    /// OffersCloud, so it is only ever true beside cloud.
    /// </summary>
    public static bool OffersCloudForAll(JsonNode health) =>
        OffersCloud(health) && BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "cloud_all") == true;

    /// <summary>
    /// This reads the "hosted" flag under features. Hosted, below, reads the top-level one.
    /// </summary>
    public static bool KnowsHosted(JsonNode health) =>
        BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "hosted") == true;

    public static bool Hosted(JsonNode health) => BrowserJson.Bool(health, "hosted") == true;

    /// <summary>Whether the add-on reports the "dialogs" feature, so it relays popups itself.</summary>
    public static bool RelaysPopups(JsonNode health) =>
        BrowserJson.Bool(health is null ? null : J.Get(health, "features"), "dialogs") == true;

    /// <summary>
    /// The version to offer a popups update for once, or null when there is nothing to offer:
    /// the setup does not call for it, the add-on relays popups itself, or this one version was
    /// already offered.
    /// </summary>
    public static string PopupsUpdate(JsonNode health, string offered)
    {
        // A popups offer is made only when Setup says Update and the add-on does not relay popups
        // itself.
        if (Setup(health) != BrowserSetup.Update || RelaysPopups(health)) return null;
        // A missing version is offered as "older". The value is shortened before comparing, so the
        // returned string is the one to remember as offered.
        var version = BrowserJson.Prefix(BrowserJson.Str(health, "version") ?? "older", 40);
        return version == offered ? null : version;
    }

    // A parenthesised "(…Error…)", "(…Exception…)" or "(…Warning…)" part, with the space before it.
    private static readonly Regex ErrorName = new(
        @"\s*\((?:[A-Za-z_][\w.]*)?(?:Error|Exception|Warning)\b[^()]*\)",
        RegexOptions.CultureInvariant);
}
