using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One toolset as the taltedex config dashboard reports it: a toolset is a named, reusable
/// bundle of tools that the agent can enable.
///
/// The dashboard authors <c>Label</c> with a leading decorative emoji. That emoji is
/// presentation, so it is stripped at this boundary where the row is still structured.
/// </summary>
public sealed record Toolset(
    string Name,
    string Label,
    string Description,
    bool Enabled,
    bool Configured,
    IReadOnlyList<string> Tools)
{
    /// <summary>Toolsets the dashboard's grid omits: the messaging connectors and the
    /// internal ones.</summary>
    public static readonly IReadOnlySet<string> Hidden = new HashSet<string>()
    {
        "discord", "discord_admin", "yuanbao", "context_engine", "moa",
    };

    /// <summary>Reads one toolset row. A row without a text name reads null; non-string
    /// entries in tools are ignored, missing toggles take their defaults.</summary>
    public static Toolset? Read(JsonNode? row)
    {
        var name = J.Text(row, "name");
        if (name is null) return null;
        var label = StripLabel(J.Text(row, "label") ?? name);
        return new Toolset(
            name,
            label,
            J.Str(row, "description") ?? "",
            J.Bool(row, "enabled") ?? false,
            J.Bool(row, "configured") ?? true,
            [.. (J.Arr(row, "tools") ?? []).Select(t => t is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>()]);
    }

    /// <summary>Removes a label's leading decorative glyphs: emoji, the spaces after them,
    /// and their joiners and presentation selectors. A label made only of such glyphs is
    /// returned unchanged.</summary>
    public static string StripLabel(string label)
    {
        // Starts at the full length, so a label made only of glyphs slices to empty and is
        // returned whole below.
        var stop = label.Length;
        // Walks text elements, not chars, so a flag or joined emoji sequence is judged and cut as
        // one unit.
        var te = StringInfo.GetTextElementEnumerator(label);
        while (te.MoveNext())
        {
            var element = (string)te.Current!;
            if (!IsEmojiOrSpace(element)) break;
            // ElementIndex is a UTF-16 offset, so stop lands just past the last decorative
            // element.
            stop = te.ElementIndex + element.Length;
        }
        var core = label[stop..];
        return core.Length == 0 ? label : core;
    }

    private static bool IsEmojiOrSpace(string element)
    {
        foreach (var rune in element.EnumerateRunes())
        {
            int cp = rune.Value;
            // Digits, '#' and '*' count as decorative only inside a keycap sequence, so those are
            // stripped with the emoji.
            if (Rune.IsWhiteSpace(rune) || cp is 0xFE0F or 0x200D
                || (cp is >= '0' and <= '9' or '#' or '*' or 0x20E3 && element.Contains('\u20E3'))) continue;
            bool emoji = cp is >= 0x1F000
                    or >= 0x2600 and <= 0x27BF
                    or >= 0x2190 and <= 0x21FF
                    or >= 0x2B00 and <= 0x2BFF
                    or >= 0x2300 and <= 0x23FF
                    or 0xA9 or 0xAE
                || cp is >= 0x1F1E6 and <= 0x1F1FF;
            if (emoji || cp is 0x203C or 0x2049) continue;
            // One rune outside these sets makes the whole element content and ends stripping.
            return false;
        }
        return true;
    }

    /// <summary>Compact dashboard count: raw below 1000, else <c>10K</c>/<c>1.5M</c> with
    /// one decimal, switching to whole counts at ≥10 of the unit (so 42,000 reads "42K" but
    /// 1,250,000 reads "1.3M"). Negative counts clamp to 0.</summary>
    public static string Compact(long count)
    {
        // Invariant culture keeps '.' as the decimal mark in every locale.
        var inv = CultureInfo.InvariantCulture;
        string Short(double value, string unit)
        {
            static long RoundAwayFromZero(double x) => (long)Math.Round(x, MidpointRounding.AwayFromZero);
            double tenths = Math.Round(value * 10, MidpointRounding.AwayFromZero) / 10;
            // A whole tenths value drops the decimal. 9,960 gives 9.96, which rounds to 10.0
            // tenths and reads "10K". 1,000 reads "1K", not "1.0K".
            return (value < 10 && tenths != Math.Round(tenths)
                ? tenths.ToString("0.0", inv)
                : RoundAwayFromZero(value).ToString(inv)) + unit;
        }

        long c = Math.Max(0, count);
        if (c < 1_000) return c.ToString(inv);
        if (c < 999_500) return Short(c / 1_000.0, "K");
        if (c < 999_500_000) return Short(c / 1_000_000.0, "M");
        // Every count from a billion up stays in B, so 5,000,000,000,000 reads "5000B".
        return Short(c / 1_000_000_000.0, "B");
    }
}
