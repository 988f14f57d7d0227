using System;
using System.Linq;
using System.Text;

namespace Taltedex.Core.Heads;

/// <summary>
/// A head style: a tagged union over the themes the card can wear.
/// Theme switches the grid, the other fields are that theme's paint.
/// v6 adds new fields after v5 without changing any earlier index.
/// </summary>
// v6: Form, Look, Specs and Hat add to v5, unchanged indices
// for everything earlier.
public sealed record HeadRecord
{
    /// <summary>
    /// Stored writes this value. Parse upgrades heads whose "v" is below 4, 5 or 6.
    /// </summary>
    public const int Version = 6;

    public string Theme { get; set; } = "robot";
    public string Color { get; set; } = "ink";
    public int Seed { get; set; } = 1;
    public string Shape { get; set; } = "dome";
    public string Face  { get; set; } = "visor";
    public string Visor { get; set; } = "band";
    public string Shell { get; set; } = "ink";
    public string Antenna { get; set; } = "bulb";
    public string EarsKind { get; set; } = "headset";
    public string Mouth   { get; set; } = "none";
    public bool   Blush   { get; set; }
    public string Hair    { get; set; } = "bob";
    public string Pattern { get; set; } = "face";
    public string Tile    { get; set; } = "dark";
    public bool   Eyes    { get; set; } = true;
    public string Glyph   { get; set; } = "✨";
    public string Form    { get; set; } = "round";
    public string Look    { get; set; } = "slits";
    public string Specs   { get; set; } = "none";
    public string Hat     { get; set; } = "none";

    /// <summary>The stand before anybody has decided a head for it.</summary>
    public static HeadRecord Icon => new();

    public const int MirrorSize = 288;

    /// <summary>Base64 of the chunk <see cref="WithDarkFlipMark"/> inserts after the PNG header.</summary>
    public const string DarkFlipMark = "AAAAGHRFWHRoZXJtZXMtaHEAaW52ZXJ0LW9uLWRhcmu4VO/y";

    public static readonly string[] Themes = ["robot", "persona", "dots", "orb", "pixel", "glyph", "shape", "matrix"];

    public static readonly string[] Shapes = [
        "dome", "blob", "puff", "pebble", "shield", "diamond",
        "cat", "ghost", "cloud", "heart", "star", "drop"];

    /// <summary>
    /// The shapes every roll draws from: the first eight. <see cref="Shapes"/> stays
    /// the full set — it is what decodes.
    /// </summary>
    public static readonly string[] OfferedShapes = Shapes[..8];
    public static readonly string[] Faces  = [
        "visor", "pill", "dots", "surprised", "happy", "content", "wink", "sleepy",
        "bars", "side", "angry", "worried", "heart", "sparkle", "dizzy", "scanner"];
    public static readonly string[] Visors = ["band", "goggles", "screen", "none"];
    public static readonly string[] Shells = ["ink", "color", "duo", "chrome"];
    public static readonly string[] Colors = [
        "ink",
        "mint",    "teal", "sky",   "lilac", "pink", "coral",
        "peach",   "butter", "lime", "paper",
        "red",     "grass", "forest", "cobalt", "denim", "grape", "plum",
        "magenta", "rose",  "wine", "caramel", "cocoa", "slate"];
    /// <summary>
    /// The theme colours are the first eleven of Colors, from ink to paper.
    /// </summary>
    public static readonly string[] ThemeColors = Colors[..11];

    /// <summary>The colours shape heads roll from.</summary>
    public static readonly string[] ShapeColors = [
        "red", "coral", "peach", "butter", "lime", "grass",
        "mint", "teal", "sky", "cobalt", "lilac",
        "grape", "rose", "pink", "magenta", "plum", "denim", "forest",
        "wine", "cocoa", "caramel",
        "ink", "slate", "paper"];

    /// <summary>
    /// Retired colours and their offered replacements. Saved heads keep the old
    /// name, so decoding keeps it; Roll offers only the replacement.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Retired = new()
    {
        ["butter"] = "peach", ["lime"]   = "grass",
        ["rose"]   = "pink",  ["caramel"] = "cocoa",
    };

    /// <summary>The shape colours a picker offers: the live ones only.</summary>
    public static readonly string[] PickerShapeColors = ShapeColors.Where(c => !Retired.ContainsKey(c)).ToArray();

    /// <summary>The theme colours a picker offers: the live ones only.</summary>
    public static readonly string[] PickerThemeColors = ThemeColors.Where(c => !Retired.ContainsKey(c)).ToArray();

    public static readonly string[] Antennas = ["none", "bulb", "twin", "bolt", "ring"];
    public static readonly string[] Ears = ["none", "headset", "bolts", "fins"];
    public static readonly string[] Mouths = ["none", "smile", "open", "cat", "grille"];
    public static readonly string[] Hairs  = ["bob", "long", "twin", "pixie", "buns", "pony"];
    public static readonly string[] Patterns = ["face", "grid", "bloom", "ring", "spark", "wave"];
    public static readonly string[] Tiles  = ["dark", "light", "color", "none"];

    // v6 cards: a FORM and gaze LOOK instead of visors. Indices never
    // shift below this line.
    public static readonly string[] Forms = ["round", "blob", "square", "pill", "triangle", "hex", "cloud", "drop", "star", "heart"];
    public static readonly string[] Looks = ["slits", "dots", "ovals", "googly", "happy", "sleepy", "stars", "hearts"];
    public static readonly string[] SpecsList = ["none", "shades", "aviators", "round", "monocle"];
    public static readonly string[] Outlines = [.. System.Linq.Enumerable.Select(System.Enum.GetValues<MatrixSilhouette>(), HeadWire.Name)];
    public static readonly string[] Hats   = ["none", "crown", "halo", "sprout", "party", "bow", "beanie"];
    public static readonly string[] Glyphs =
        ["✨","🦊","🧠","🛰\uFE0F","🌵","🐙","⚡\uFE0F","🍋","🪐","🔧","📚","🎧","🦉","🧪","🚀","🎨","🧭","🫧"];

    /// <summary>
    /// The colour an offering must use instead of <paramref name="colour"/>:
    /// itself for a live colour, its replacement for a retired one.
    /// </summary>
    public static string Offered(string colour) => Retired.TryGetValue(colour, out var to) ? to : colour;

    /// <summary>
    /// Records print through PrintMembers, so ToString shows only the picture key inside the
    /// braces.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(PictureKey);
        return true;
    }

    /// <summary>A JSON number, or a string that parses as one.</summary>
    internal static double? Number(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is System.Text.Json.Nodes.JsonValue v)
        {
            if (Numeric(v) is double n) return n;
            if (v.TryGetValue(out string? text) &&
                double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        return null;
    }

    internal static double? Numeric(System.Text.Json.Nodes.JsonValue v)
    {
        if (v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // The value is re-read from its JSON text, so any stored number representation comes back
        // as a double.
        return double.Parse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A whole, finite seed clamped to 1..int.MaxValue; 1 otherwise.</summary>
    internal static int ParseSeed(System.Text.Json.Nodes.JsonNode? node)
    {
        // Only real JSON numbers count; a seed given as a string falls to 1. For example, 2.5
        // gives 1, 0 or -7 gives 1, and 3e12 is clamped to int.MaxValue. An out-of-range literal
        // that parses to infinity fails the finite check.
        if (node is System.Text.Json.Nodes.JsonValue v && Numeric(v) is double n &&
            double.IsFinite(n) && System.Math.Truncate(n) == n)
            return (int)System.Math.Min(System.Math.Max(n, 1), int.MaxValue);
        return 1;
    }

    /// <summary>
    /// Read a stored style. Unknown values fall back per field; null when the JSON
    /// has no known theme, shape or face.
    /// </summary>
    public static HeadRecord? Parse(System.Text.Json.Nodes.JsonNode? raw)
    {
        if (raw is not System.Text.Json.Nodes.JsonObject value) return null;

        string? Text(string key) =>
            value[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;
        bool Known(string[] list, string key) => Text(key) is { } s && list.Contains(s);
        string Pick(string[] list, string key, string fallback) =>
            Text(key) is { } s && list.Contains(s) ? s : fallback;
        bool Flag(string key, bool expected) =>
            value[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out bool b) && b == expected;

        // A record is only accepted when at least one of theme, shape or face is a known value.
        // Every other field then falls back on its own.
        if (!Known(Themes, "theme") && !Known(Shapes, "shape") && !Known(Faces, "face")) return null;

        // These fallbacks differ from the property defaults (mint, blob and pill here; ink, dome
        // and visor there). Parse results and new records therefore differ when fields are
        // missing.
        var r = new HeadRecord
        {
            Seed = ParseSeed(value["seed"]),
            Theme = Pick(Themes, "theme", "robot"),
            Color = Pick(Colors, "color", "mint"),
            Shape = Pick(Shapes, "shape", "blob"),
            Face = Pick(Faces, "face", "pill"),
            Visor = Pick(Visors, "visor", "band"),
            Shell = Pick(Shells, "shell", "ink"),
            Antenna = Pick(Antennas, "antenna", "none"),
            EarsKind = Pick(Ears, "ears", Flag("headset", true) ? "headset" : "none"),
            Mouth = Pick(Mouths, "mouth", "none"),
            Blush = Flag("blush", true),
            Hair = Pick(Hairs, "hair", "bob"),
            Pattern = Pick(Patterns, "pattern", "face"),
            Tile = Pick(Tiles, "tile", "dark"),
            Eyes = !Flag("eyes", false),
            Glyph = CleanGlyph(value["glyph"]),
            Look = Pick(Looks, "look", "slits"),
            Specs = Pick(SpecsList, "specs", "none"),
            Hat = Pick(Hats, "hat", "none"),
        };
        r.Form = r.Theme == "matrix"
            ? HeadWire.Name(MatrixSilhouettes.FromStored(Text("form") ?? "round"))
            : Pick(Forms, "form", "round");

        // A missing or non-numeric "v" is read as 0, so every upgrade step below applies.
        var version = Number(value["v"]) ?? 0;
        // This is written as a negated comparison so that a missing "v" (0) or a string "NaN" also
        // counts as an old head and is upgraded.
        if (r.Theme == "dots" && r.Pattern == "face" && !(version >= 4))
        {
            // before v4 a face-pattern dots head draws a seeded face and mouth
            (string Face, string Mouth)[] pairs = [
                ("pill", "smile"), ("happy", "smile"), ("surprised", "open"),
                ("wink", "smile"), ("sleepy", "grille"), ("pill", "cat")];
            // The first value is thrown away and the second picks the pair, so an old dots head
            // always gets the same face for its seed. Changing the draw order would change every
            // pre-v4 face.
            var random = new SeededRandom((uint)r.Seed);
            random.Next();
            var pair = pairs[(int)System.Math.Floor(random.Next() * pairs.Length)];
            r.Face = pair.Face;
            r.Mouth = pair.Mouth;
        }
        // Shape heads saved before v5 had no mouth or blush.
        if (r.Theme == "shape" && !(version >= 5))
        {
            r.Mouth = "none";
            r.Blush = false;
        }
        // Shape heads saved before v6 had no tile.
        if (r.Theme == "shape" && !(version >= 6)) r.Tile = "none";
        return r;
    }

    /// <summary>
    /// The key holds only what the theme draws. Two records that differ in fields the theme ignores
    /// share a key. Seed enters only where the drawing uses it: blob or cloud robots, blob shapes,
    /// and the dots, orb and pixel themes. Any theme not listed falls to the shape form.
    /// </summary>
    public string PictureKey => Theme switch
    {
        "robot"  => $"robot|{Shape}|{Face}|{Visor}|{Shell}|{Color}|{Antenna}|{EarsKind}|{Mouth}|{(Blush ? 1 : 0)}|{(Shape is "blob" or "cloud" ? Seed : 0)}",
        "persona" => $"persona|{Hair}|{Face}|{Shell}|{Color}|{EarsKind}|{Mouth}|{(Blush ? 1 : 0)}|{Tile}",
        "dots"   => Pattern == "face"
            ? $"dots|face|{Face}|{Mouth}|{(Blush ? 1 : 0)}|{Color}|{Tile}"
            : $"dots|{Pattern}|{Color}|{Tile}|{(Eyes ? 1 : 0)}|{Seed}",
        "orb"    => $"orb|{Color}|{Tile}|{(Eyes ? 1 : 0)}|{Seed}",
        "pixel"  => $"pixel|{Color}|{Tile}|{Seed}",
        "glyph"  => $"glyph|{Glyph}|{Color}|{Tile}",
        "matrix" => $"matrix|{HeadWire.Name(MatrixSilhouettes.FromStored(Form))}|{Look}|{Mouth}|{(Blush ? 1 : 0)}|{Color}|{Facing}",
        _        => $"shape|{Form}|{Look}|{Specs}|{Hat}|{Mouth}|{(Blush ? 1 : 0)}|{Color}|{Tile}|{(Form == "blob" ? Seed : 0)}",
    };

    /// <summary>The canonical stored form of this style.</summary>
    public System.Text.Json.Nodes.JsonObject Stored() => new()
    {
        ["v"] = Version, ["theme"] = Theme, ["color"] = Color,
        ["seed"] = Seed, ["shape"] = Shape, ["face"] = Face,
        ["visor"] = Visor, ["shell"] = Shell, ["antenna"] = Antenna,
        ["ears"] = EarsKind, ["mouth"] = Mouth, ["blush"] = Blush,
        ["hair"] = Hair, ["pattern"] = Pattern, ["tile"] = Tile,
        ["eyes"] = Eyes, ["glyph"] = Glyph, ["form"] = Form, ["look"] = Look,
        ["specs"] = Specs, ["hat"] = Hat, ["headset"] = EarsKind == "headset",
    };

    /// <summary>The style as saved: persona heads become shape heads, headwear is dropped and matrix heads lose their neck gear.</summary>
    public HeadRecord ForSaving
    {
        get
        {
            // The copy keeps the setters below from changing this record.
            var s = Theme == "persona" ? ThemedAsShape : this with { };
            s.Hat = "none"; // retired: headwear no longer renders
            if (s.Theme == "matrix")
            {
                s.Form = HeadWire.Name(MatrixSilhouettes.FromStored(s.Form));
                s.Specs = "none"; s.Antenna = "none"; s.EarsKind = "none";
            }
            return s;
        }
    }

    /// <summary>The head built from the saved style, or the default head.</summary>
    public Head Head => Taltedex.Core.Heads.Head.FromRecord(ForSaving) ?? Taltedex.Core.Heads.Head.DefaultHead("default");

    /// <summary>This style with a plain face: no mouth, blush, specs or hat.</summary>
    public HeadRecord Plain => this with
    { Face = Theme == "dots" ? "pill" : "visor", Mouth = "none", Blush = false,
      Look = "slits", Specs = "none", Hat = "none" };

    public void SetShapes(Head head)
    {
        Theme = "shape";
        Color = HeadWire.Name(head.Color); Seed = head.Seed;
        Form = HeadWire.Name(head.Form); Look = HeadWire.Name(head.Look); Specs = HeadWire.Name(head.Specs);
        Mouth = HeadWire.Name(head.Mouth); Blush = head.Blush; Tile = HeadWire.Name(head.Tile);
        Hat = "none";
    }

    public void SetMatrix(Head head)
    {
        Theme = "matrix";
        Color = HeadWire.Name(head.Color); Seed = head.Seed;
        Form = HeadWire.Name(head.Silhouette); Look = HeadWire.Name(head.Look);
        Specs = "none"; Mouth = HeadWire.Name(head.Mouth); Blush = head.Blush;
        Antenna = "none"; EarsKind = "none"; Tile = "none"; Hat = "none";
    }

    /// <summary>A profile's standard shape head.</summary>
    public static HeadRecord DefaultRecord(string profile) { var r = new HeadRecord(); r.SetShapes(Taltedex.Core.Heads.Head.DefaultShapeHead(profile)); return r; }
    public static HeadRecord DefaultMatrixRecord(string profile) { var r = new HeadRecord(); r.SetMatrix(Taltedex.Core.Heads.Head.DefaultMatrixHead(profile)); return r; }

    public int Facing => MatrixHead.Facing(Seed);

    /// <summary>This style as a shape head; any other theme loses its tile, and a matrix outline becomes a shape form.</summary>
    public HeadRecord ThemedAsShape
    {
        get
        {
            var s = this with { };
            if (s.Theme != "shape") s.Tile = "none";
            if (s.Theme == "matrix")
                s.Form = MatrixSilhouettes.ShapesForm(MatrixSilhouettes.FromStored(s.Form));
            s.Theme = "shape";
            return s;
        }
    }

    private static T Any<T>(System.Func<double> random, System.Collections.Generic.IReadOnlyList<T> list) =>
        list[(int)System.Math.Floor(random() * list.Count)];

    private static string Weighted(System.Func<double> random,
        (string Name, double Weight)[] list)
    {
        // The list is walked by subtracting weights. For example, with band 5, goggles 2, screen 2
        // and none 1, the total is 10; a draw of 0.65 gives 6.5, then 1.5 after band, then below
        // zero at goggles. If the walk never goes below zero, the first name is returned.
        var r = random() * System.Linq.Enumerable.Sum(list, x => x.Weight);
        foreach (var (name, weight) in list)
        { r -= weight; if (r < 0) return name; }
        // An empty list throws here.
        return list[0].Name;
    }

    /// <summary>
    /// Roll always makes the same draws in the same order, whatever the theme, so a seeded round
    /// reproduces the same heads. Discarded draws still consume a value so that every later draw
    /// keeps its position; removing or reordering any draw changes every head rolled after it.
    /// </summary>
    public static HeadRecord Roll(System.Func<double> random, string theme = "shape")
    {
        var persona = theme == "persona";
        var r = new HeadRecord { Theme = theme };
        // The colour list depends on the theme, and a retired colour is swapped for its
        // replacement.
        r.Color = Offered(Any(random, theme == "shape" ? ShapeColors : ThemeColors));
        // The seed is in the range 1..1,000,000.
        r.Seed  = 1 + (int)System.Math.Floor(random() * 1_000_000);
        r.Shape = Any(random, OfferedShapes);
        r.Face = persona
            ? Weighted(random, [("visor", 5), ("happy", 2), ("content", 1.5), ("wink", 1.5),
                ("surprised", 1), ("side", 1), ("sleepy", .8), ("sparkle", .8), ("angry", .6),
                ("worried", .6), ("heart", .5)])
            : Weighted(random, [("visor", 3), ("pill", 3), ("dots", 2), ("happy", 2),
                ("content", 1.5), ("bars", 1.2), ("side", 1), ("wink", 1), ("angry", .8),
                ("worried", .8), ("surprised", 1), ("sleepy", .8), ("sparkle", .7),
                ("heart", .5), ("dizzy", .4), ("scanner", .8)]);
        r.Visor = Weighted(random, [("band", 5), ("goggles", 2), ("screen", 2), ("none", 1)]);
        r.Shell = persona
            ? Weighted(random, [("ink", 4), ("color", 4), ("chrome", 1.5), ("duo", 2)])
            : Weighted(random, [("ink", 5), ("color", 2), ("duo", 1.5), ("chrome", 1)]);
        r.Antenna = Weighted(random, [("bulb", 4), ("none", 2.5), ("twin", 1.5), ("bolt", 1), ("ring", 1)]);
        r.EarsKind = Weighted(random, [("none", 4), ("headset", 3), ("bolts", 1.5), ("fins", 1.5)]);
        r.Mouth = persona
            ? Weighted(random, [("smile", 4), ("none", 2), ("cat", 1.5), ("open", 1)])
            : Weighted(random, [("none", 7), ("smile", 1.5), ("grille", 1), ("open", .5), ("cat", .5)]);
        r.Blush = random() < (persona ? 0.5 : 0.15);
        r.Hair = Any(random, Hairs);
        r.Pattern = Any(random, Patterns);
        r.Tile = Weighted(random, [("dark", 3), ("light", 2), ("color", 2)]);
        r.Eyes = random() < 0.5;
        r.Glyph = Any(random, Glyphs);
        // Card heads roll a FORM and a gaze instead of visors
        r.Form = Any(random, Forms);
        r.Look = Weighted(random, [("slits", 6), ("dots", 2), ("ovals", 2)]);
        r.Specs = "none"; r.Hat = "none";
        if (theme == "shape")
        {
            r.Tile = Weighted(random, [("none", 8), ("dark", 1.5), ("color", 1), ("light", .5)]);
            r.Look = Weighted(random, [("slits", 5), ("dots", 1.5), ("ovals", 1.5), ("googly", 1.5), ("happy", 1), ("sleepy", .7), ("stars", .6), ("hearts", .6)]);
            r.Specs = Weighted(random, [("none", 6), ("shades", 1.5), ("aviators", 0.7), ("round", 0.9), ("monocle", 0.5)]);
            // The hat draw is thrown away, but it still consumes a value so the mouth and blush
            // draws below stay aligned.
            var _ = Weighted(random, [("none", 5), ("crown", 1), ("halo", .8), ("sprout", 1), ("party", .8), ("bow", .8), ("beanie", .8)]);
            r.Hat = "none";
            r.Mouth = Weighted(random, [("none", 5), ("smile", 2.5), ("open", .7), ("cat", .7), ("grille", .5)]);
            r.Blush = random() < 0.25;
        }
        if (theme == "dots")
        {
            if (random() < 0.45) r.Pattern = "face";
            r.Mouth = Weighted(random, [("smile", 4), ("none", 2), ("cat", 1), ("open", 1), ("grille", 1)]);
            r.Blush = random() < 0.2;
        }
        if (theme == "matrix")
        {
            // Matrix heads roll from the shape colours without slate and paper, then swap out
            // retired colours.
            r.Color = Offered(Any(random, System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(ShapeColors, c => c is not ("slate" or "paper")))));
            r.Tile = "none";
            r.Form = Any(random, Outlines);
            r.Look = Weighted(random, [("slits", 5), ("ovals", 2), ("dots", 2), ("happy", 1), ("googly", 1), ("sleepy", .7), ("stars", .6), ("hearts", .6)]);
            r.Specs = "none";
            r.Antenna = "none"; r.EarsKind = "none"; // v6: neck gear retires on the grid
            // The mouth draw is thrown away, but it still consumes a value so the blush draw keeps
            // its place in the sequence.
            var _ = Weighted(random, [("none", 6), ("smile", 2), ("open", .6), ("cat", .6), ("grille", .6)]);
            r.Mouth = "none";
            r.Blush = random() < 0.15;
        }
        return r;
    }

    /// <summary>One offering of heads to pick from: half steered by the round's topic word, half wild roll.</summary>
    public static System.Collections.Generic.List<HeadRecord> Ideas(string theme, string about,
        System.Func<double> random, int count = 10)
    {
        var topic = HeadTopics.Topic(about);
        // Half of the heads are steered, rounded up: 10 gives 5 and 7 gives 4. With no topic,
        // every head is a plain roll.
        var steered = (int)System.Math.Ceiling(count / 2.0);
        var ideas = new System.Collections.Generic.List<HeadRecord>();
        for (var i = 0; i < count; i++)
        {
            var idea = Roll(random, theme);
            if (topic is not null && i < steered)
            {
                // shape and matrix heads keep their rolled tile
                var tile = idea.Tile;
                idea.Apply(topic);
                idea.Theme = theme;
                // Apply can overwrite the tile from the topic, so shape and matrix heads put back
                // the tile they rolled.
                if (theme == "shape" || theme == "matrix") idea.Tile = tile;
                // Only slot 0 takes its outline from the topic glyph.
                if (theme == "matrix") idea.ApplyMatrix(topic, i == 0);
            }
            ideas.Add(idea);
        }
        return ideas;
    }

    public static System.Collections.Generic.List<HeadRecord> Ideas(string profile,
        string about, int round, string theme = "shape")
    {
        // The generator is seeded from profile, theme and round, so asking for the same round
        // again replays the same draws.
        var random = new SeededRandom(Taltedex.Core.Heads.Head.NameHash($"{profile}|{theme}|{round}"));
        return Ideas(theme, about, () => random.Next(), 10);
    }

    /// <summary>Apply glyph/color/face/pattern/visor/…; ignores tokens the style doesn't know.</summary>
    public void Apply(System.Collections.Generic.IReadOnlyDictionary<string, string> parts)
    {
        // Values are not checked against the lists; any token not listed is skipped.
        foreach (var (token, value) in parts)
        {
            switch (token)
            {
                case "glyph": Glyph = value; break;
                case "color": Color = value; break;
                case "face": Face = value; break;
                case "pattern": Pattern = value; break;
                case "visor": Visor = value; break;
                case "hair": Hair = value; break;
                case "ears": EarsKind = value; break;
                case "mouth": Mouth = value; break;
                case "shape": Shape = value; break;
                case "antenna": Antenna = value; break;
                case "tile": Tile = value; break;
            }
        }
    }

    /// <summary>
    /// Retell a topic on a matrix card: the outline from the glyph, the eyes
    /// from the face. <paramref name="outline"/> is true only for the round's first slot;
    /// later picks keep their own rolled outline.
    /// </summary>
    public void ApplyMatrix(System.Collections.Generic.IReadOnlyDictionary<string, string> topic, bool outline)
    {
        var icons = new System.Collections.Generic.Dictionary<string, string>
        {
            ["🛡\uFE0F"] = "shield", ["🌵"] = "leaf", ["⛅\uFE0F"] = "cloud",
            ["🌙"] = "cloud", ["🪐"] = "round", ["🧭"] = "round",
            ["💻"] = "square", ["📊"] = "square", ["📅"] = "square",
            ["✉\uFE0F"] = "wide", ["🕹\uFE0F"] = "wide", ["🏡"] = "arch",
            ["🚀"] = "drop", ["🍳"] = "pebble", ["🛠\uFE0F"] = "hex"
        };
        // A glyph missing from the map, or any slot after the first, keeps the rolled form.
        if (outline && topic.TryGetValue("glyph", out var icon) && icons.TryGetValue(icon, out var form))
            Form = form;
        Antenna = "none"; EarsKind = "none"; // v6: neck gear retires on the grid
        Mouth = "none";
        var looks = new System.Collections.Generic.Dictionary<string, string>
        {
            ["happy"] = "happy", ["sleepy"] = "sleepy", ["heart"] = "hearts",
            ["sparkle"] = "stars", ["dots"] = "dots", ["surprised"] = "ovals"
        };
        // Faces with no matching look leave the rolled look in place.
        if (topic.TryGetValue("face", out var face) && looks.TryGetValue(face, out var look))
            Look = look;
    }

    /// <summary>The chosen style with this record's colour, seed and glyph, as saved.</summary>
    public HeadRecord ApplyingStyle(HeadRecord style)
    {
        // Colour, seed and glyph come from this record; everything else comes from the chosen
        // style.
        var s = style with { Color = Color, Seed = Seed, Glyph = Glyph, Hat = "none" };
        return s.ForSaving;
    }

    /// <summary>Apply a described change; tokens Apply knows go through Apply.</summary>
    public void ApplyDescribed(System.Collections.Generic.IReadOnlyDictionary<string, string> parts)
    {
        foreach (var (token, value) in parts)
        {
            switch (token)
            {
                case "theme": Theme = value; break;
                case "form":  Form  = value; break;
                case "look":  Look  = value; break;
                case "specs": Specs = value; break;
                case "shell": Shell = value; break;
                // Only the exact text "true" turns these on; any other value turns them off.
                case "blush": Blush = value == "true"; break;
                case "eyes": Eyes = value == "true"; break;
                // "outline" and other tokens not listed here go through Apply, which ignores them.
                // The outline is read separately below.
                default: Apply(new System.Collections.Generic.Dictionary<string, string> { [token] = value }); break;
            }
        }
        Hat = "none";
        if (Theme == "matrix")
        {
            // the named outline when one was given, else the stored form as an outline
            Form = parts.TryGetValue("outline", out var outline)
                ? outline : HeadWire.Name(MatrixSilhouettes.FromStored(Form));
        }
        else if (Theme == "shape" && !System.Linq.Enumerable.Contains(Forms, Form))
        {
            Form = MatrixSilhouettes.ShapesForm(MatrixSilhouettes.FromStored(Form));
        }
    }

    /// <summary>
    /// True when the given data URL is a PNG of the mirror size. This checks only
    /// the IHDR width and height; no pixel payload is decoded.
    /// </summary>
    public static bool IsHeadMirror(string? dataUrl)
    {
        if (dataUrl is null || !dataUrl.StartsWith("data:image/png;base64,", System.StringComparison.Ordinal))
            return false;
        var b64 = dataUrl["data:image/png;base64,".Length..];
        byte[] bytes;
        // 32 base64 characters decode to 24 bytes, which covers the 8-byte signature plus the IHDR
        // length, type, width and height. A shorter string decodes to fewer bytes and is rejected
        // below.
        try { bytes = System.Convert.FromBase64String(b64[..System.Math.Min(32, b64.Length)]); }
        catch (System.FormatException) { return false; }
        if (bytes.Length < 24) return false;
        static uint Int(byte[] p, int at) =>
            (uint)p[at] << 24 | (uint)p[at + 1] << 16 | (uint)p[at + 2] << 8 | p[at + 3];
        // Width is at offset 16 and height at offset 20, both big-endian as PNG stores them. Both
        // must equal MirrorSize.
        if (Int(bytes, 16) != MirrorSize || Int(bytes, 20) != MirrorSize) return false;
        return true;
    }

    /// <summary>The PNG with the dark-flip chunk inserted after its header; anything else unchanged.</summary>
    public static byte[] WithDarkFlipMark(byte[] png)
    {
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // 33 bytes is the 8-byte signature plus the 25-byte IHDR chunk (length, type, 13 data
        // bytes, CRC). The mark goes straight after IHDR. Input that is too short or has the wrong
        // signature is returned as the same array.
        if (png.Length <= 33 || !png.AsSpan(0, 8).SequenceEqual(signature)) return png;
        var mark = System.Convert.FromBase64String(DarkFlipMark);
        return [.. png.AsSpan(0, 33), .. mark, .. png.AsSpan(33)];
    }

    /// <summary>Read the JSON's glyph with the same cleaning rules.</summary>
    public static string CleanGlyph(System.Text.Json.Nodes.JsonNode? raw) =>
        raw is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? text)
            ? CleanGlyph(text) : Icon.Glyph;

    /// <summary>The first emoji in the text; otherwise up to two plain letters or digits, or the default icon.</summary>
    public static string CleanGlyph(string text)
    {
        var t = text.Trim();
        // The cut counts UTF-16 units, so it can split a surrogate pair. The check below drops the
        // orphaned half.
        if (t.Length > 64) t = t[..64];
        // drop a lone high surrogate left by the cut
        if (t.Length > 0 && char.IsHighSurrogate(t[^1])) t = t[..^1];
        var elements = TextElements(t);
        // The first emoji element wins even when letters come before it.
        var emoji = elements.FirstOrDefault(IsEmoji);
        if (emoji is not null) return emoji;
        // Only elements made of a single rune that is a letter or digit are kept, and at most two
        // of them. For example, "  ab-c " gives "ab". Text with none of these gives the default
        // glyph.
        var clipped = string.Concat(elements
            .Where(p => p.EnumerateRunes().ToList() is { Count: 1 } runes &&
                        (System.Text.Rune.IsLetter(runes[0]) || System.Text.Rune.IsNumber(runes[0])))
            .Take(2));
        return clipped.Length > 0 ? clipped : Icon.Glyph;
    }

    public static System.Collections.Generic.List<string> TextElements(string text)
    {
        var elements = new System.Collections.Generic.List<string>();
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) elements.Add((string)e.Current);
        return elements;
    }

    public static bool IsEmoji(string part)
    {
        // ASCII runes never count, so keycap sequences built on an ASCII digit are not emoji here.
        // Being multi-rune, they are dropped by the letter check too.
        return System.Linq.Enumerable.Any(part.EnumerateRunes(), r => r.Value > 0x7F && IsEmojiScalar(r.Value));
    }

    private static bool IsEmojiScalar(int v) => v is
        0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139
        or (>= 0x2194 and <= 0x2199) or 0x21A9 or 0x21AA
        or 0x231A or 0x231B or 0x2328 or 0x23CF
        or (>= 0x23E9 and <= 0x23F3) or (>= 0x23F8 and <= 0x23FA) or 0x24C2
        or 0x25AA or 0x25AB or 0x25B6 or 0x25C0 or (>= 0x25FB and <= 0x25FE)
        or (>= 0x2600 and <= 0x27BF) or 0x2934 or 0x2935
        or (>= 0x2B05 and <= 0x2B07) or 0x2B1B or 0x2B1C or 0x2B50 or 0x2B55
        or 0x3030 or 0x303D or 0x3297 or 0x3299
        or (>= 0x1F000 and <= 0x1FAFF);
}
