namespace Taltedex.Core.Heads;

/// <summary>
/// The words the head picker shows for each stored value: theme, shape, visor, shell, pattern,
/// form, outline, colour, antenna, ears and backdrop, plus a head told in a line.
/// </summary>
public static class HeadLabels
{
    /// <summary>Every theme's name; persona heads are still named, though the picker no longer offers them.</summary>
    public static readonly Dictionary<string, string> Themes = Labelled(HeadRecord.Themes,
        ("glyph", "Emoji"), ("shape", "Shapes"), ("dots", "Dot Lamps"));

    /// <summary>The themes the picker offers: all but persona, which saves as a shape head.</summary>
    public static readonly string[] OfferedThemes = [.. HeadRecord.Themes.Where(t => t != "persona")];

    public static readonly Dictionary<string, string> Shapes = Labelled(HeadRecord.Shapes, ("shield", "Bucket"), ("diamond", "Gem"));
    public static readonly Dictionary<string, string> Visors = Labelled(HeadRecord.Visors, ("none", "No Visor"));
    public static readonly Dictionary<string, string> Shells = Labelled(HeadRecord.Shells, ("duo", "Two-Tone"), ("color", "Colored"));
    public static readonly Dictionary<string, string> Patterns = Labelled(HeadRecord.Patterns, ("face", "Eyes"), ("grid", "Ripple"));
    public static readonly Dictionary<string, string> Forms = Labelled(HeadRecord.Forms);
    public static readonly Dictionary<string, string> Outlines = Labelled(HeadRecord.Outlines);
    public static readonly Dictionary<string, string> Colors = Labelled(HeadRecord.Colors);
    public static readonly Dictionary<string, string> Antennas = Labelled(HeadRecord.Antennas, ("none", "No Antenna"), ("ring", "Halo"));
    public static readonly Dictionary<string, string> Ears = Labelled(HeadRecord.Ears, ("none", "No Ears"));
    public static readonly Dictionary<string, string> Tiles = Labelled(HeadRecord.Tiles, ("none", "No Backdrop"));

    /// <summary>Each value's title-cased word, with the given words in place of some.</summary>
    private static Dictionary<string, string> Labelled(string[] values, params (string Value, string Label)[] words)
    {
        var labels = values.ToDictionary(v => v, Title, StringComparer.Ordinal);
        foreach (var (value, label) in words) labels[value] = label;
        return labels;
    }

    private static string Title(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>A value's label in <paramref name="labels"/>; a value it doesn't list reads title-cased.</summary>
    public static string Name(IReadOnlyDictionary<string, string> labels, string value) =>
        labels.TryGetValue(value, out var label) ? label : Title(value);

    /// <summary>The head in a short phrase, for an idea card: "Mint Round Shapes".</summary>
    public static string Summary(HeadRecord head) => head.Theme switch
    {
        "shape" => $"{Name(Colors, head.Color)} {Name(Forms, head.Form)} {Name(Themes, head.Theme)}",
        "matrix" => $"{Name(Colors, head.Color)} {Name(Outlines, HeadWire.Name(MatrixSilhouettes.FromStored(head.Form)))} {Name(Themes, head.Theme)}",
        "robot" => $"{Name(Colors, head.Color)} {Name(Shapes, head.Shape)} {Name(Themes, head.Theme)}",
        "glyph" => $"{head.Glyph} {Name(Themes, head.Theme)}",
        _ => $"{Name(Colors, head.Color)} {Name(Themes, head.Theme)}",
    };

    /// <summary>
    /// The head told in full for a screen reader: its summary, then the parts its theme draws.
    /// A missing head reads "No head".
    /// </summary>
    public static string Describe(HeadRecord? head)
    {
        if (head is null) return "No head";
        var parts = new List<string> { Summary(head) };
        switch (head.Theme)
        {
            case "robot":
                parts.Add(Name(Visors, head.Visor));
                parts.Add(Name(Shells, head.Shell) + " shell");
                parts.Add(Name(Antennas, head.Antenna));
                parts.Add(Name(Ears, head.EarsKind));
                break;
            case "dots":
                parts.Add(Name(Patterns, head.Pattern));
                break;
            case "shape":
            case "matrix":
                parts.Add(head.Look + " eyes");
                if (head.Mouth != "none") parts.Add(head.Mouth + " mouth");
                break;
        }
        if (head.Blush) parts.Add("blush");
        if (head.Theme != "matrix") parts.Add(Name(Tiles, head.Tile));
        return string.Join(", ", parts);
    }
}
