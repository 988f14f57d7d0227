using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Settings;

/// <summary>
/// How the Settings Behavior card edits the two keys behind Auto-Archive Stale Chats. The toggle writes both halves together, keeping the stored day count.
/// </summary>
public static class AutoArchive
{
    public const string EnabledKey = "sessions.auto_archive";
    public const string DaysKey = "sessions.auto_archive_days";

    public const string Title = "Auto-Archive Stale Chats";
    public const string DaysLabel = "Archive After";
    public const string DaysUnit = "days";
    public const string DaysPlaceholder = "30";
    public const string Footer = "Pinned chats are never archived, and nothing is deleted.";

    public const string LoadFailedTitle = "Couldn’t Load Settings";
    public const string SaveFailedTitle = "Couldn’t Save Your Change";

    public static bool Enabled(GatewayConfigStore store) =>
        store.Value(EnabledKey) is JsonValue v && v.TryGetValue(out bool raw) && raw;

    /// <summary>The stored day count, or 30 when the key is missing or not a finite number; never below one. The magnitude guard runs before the cast to long.</summary>
    public static long StoredDays(GatewayConfigStore store)
    {
        long? raw = null;
        // The magnitude check keeps the cast inside long's range. For example 45.9 gives 45.
        if (Number(store.Value(DaysKey)) is { } v && double.IsFinite(v) && Math.Abs(v) < 9.2e18)
            raw = (long)Math.Truncate(v);
        // Zero or negative counts become 1, for example -3 gives 1.
        return Math.Max(1, raw ?? 30);
    }

    static double? Number(JsonNode node)
    {
        if (node is JsonValue v)
        {
            // Reading the JSON text accepts any numeric representation the value holds.
            if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
                double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d))
                return d;
            // Numeric strings count too, so "45" gives 45. Separators and surrounding spaces are
            // rejected.
            if (v.TryGetValue(out string s) && double.TryParse(s,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                return parsed;
        }
        return null;
    }

    /// <summary>Flip the feature. Both halves are written, the days with the stored count, so turning it off keeps the day count.</summary>
    public static void Toggle(GatewayConfigStore store, bool on)
    {
        // Read before the first Set, which changes the draft.
        long days = StoredDays(store);
        store.Set(EnabledKey, JsonValue.Create(on));
        // Both writes land in the same debounce window and go out as one save.
        store.Set(DaysKey, JsonValue.Create(days));
    }

    /// <summary>
    /// Plain signed digits only. "12.5", "1e3" and values beyond long's range give null.
    /// </summary>
    static long? SwiftInt(string text) =>
        Regex.IsMatch(text, "^[+-]?[0-9]+$") && long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : null;

    /// <summary>Apply the text the day field committed. While the feature is on, a different positive whole number is written; text that isn't one falls back to the stored count.</summary>
    public static string CommitDays(GatewayConfigStore store, string text)
    {
        long current = StoredDays(store);
        // With the feature off, or the same number typed, nothing is written.
        if (SwiftInt(text.Trim()) is { } v && Enabled(store) && v >= 1 && v != current)
        {
            // The enabled key is written again so both keys go out in the same save.
            store.Set(EnabledKey, JsonValue.Create(true));
            store.Set(DaysKey, JsonValue.Create(v));
            return text;
        }
        // Empty text stays empty. Other text that isn't a whole number of at least 1 shows the
        // stored count, so "abc" shows "30" when nothing is stored.
        if (text.Length > 0)
            return SwiftInt(text) is { } typed && typed >= 1
                ? text
                : current.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return text;
    }
}
