namespace Taltedex.Core.Browser;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The add-on version this release recommends, and what the browser menu should say about it.
/// </summary>
public static class BrowserAddOn
{
    /// <summary>
    /// This one constant drives Need, IsOn, Restarted and the update wording in AddOnOff.
    /// </summary>
    public const string WantedVersion = "3.10.0";

    /// <remarks>
    /// Numbers are compared piece by piece, so "3.10.0" is at least "3.9.0".
    /// </remarks>
    public static bool VersionAtLeast(string version, string minimum)
    {
        var have = Pieces(version);
        var wanted = Pieces(minimum);
        // If either side does not parse, the answer is false, so an empty or odd version is never
        // new enough.
        if (have is null || wanted is null) return false;
        // Missing pieces count as 0, so "3.10" equals "3.10.0". "3.10.0" beats "3.9.0" because 10
        // > 9.
        for (var i = 0; i < Math.Max(have.Length, wanted.Length); i++)
        {
            var a = i < have.Length ? have[i] : 0;
            var b = i < wanted.Length ? wanted[i] : 0;
            if (a != b) return a > b;
        }
        return true;
    }

    /// <summary>Breaks "3.4.1" into [3, 4, 1], or null when a piece is not a number.</summary>
    internal static int[] Pieces(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return null;
        var pieces = trimmed.Split('.');
        var numbers = new int[pieces.Length];
        for (var i = 0; i < pieces.Length; i++)
        {
            // NumberStyles.None rejects signs and spaces, so "3.10.0-beta", "3..1" and "3. 1" all
            // give null.
            if (!int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out var number)) return null;
            numbers[i] = number;
        }
        return numbers;
    }

    /// <summary>
    /// What a protocol 3 add-on behind WantedVersion needs, or null when it is not protocol 3
    /// or already new enough.
    /// </summary>
    public static BrowserAddOnNeed? Need(JsonNode health)
    {
        // Add-ons that are not protocol 3 are never asked to update here.
        if (BrowserJson.Int(health, "protocol") != 3) return null;
        // A behind add-on that Setup calls Drift gets Drift. Any other behind add-on gets Off.
        return VersionAtLeast(Version(health), WantedVersion)
            ? null
            : (BrowserHealth.Setup(health) == BrowserSetup.Drift ? BrowserAddOnNeed.Drift : BrowserAddOnNeed.Off);
    }

    /// <summary>
    /// The reported version, shortened since the window's Status line has no room for a paragraph.
    /// </summary>
    public static string Version(JsonNode health) =>
        BrowserJson.Prefix((BrowserJson.Str(health, "version") ?? "").Trim(), 40);

    /// <summary>
    /// Whether this add-on really is wanted: the version is new enough, it is installed, and no
    /// drift is listed.
    /// </summary>
    /// <returns>True when the wanted one is installed, the version is here, and no drift listed.</returns>
    public static bool IsOn(JsonNode health) =>
        VersionAtLeast(Version(health), WantedVersion)
        && BrowserJson.Bool(health, "installed") == true
        && (health is null ? null : J.Get(health, "drift")) is not JsonArray { Count: > 0 };

    /// <summary>
    /// Whether a restart is enough, once the add-on's files are already in place — the same
    /// version as Need, since WantedVersion decides both.
    /// </summary>
    public static bool Restarted(JsonNode health) =>
        VersionAtLeast(Version(health), WantedVersion);
}
