using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Heads;

/// <summary>
/// Enums travel as their member names in lowercase, so HeadForm.Round is stored as "round".
/// </summary>
public static class HeadWire
{
    /// The default enum spelling a dashboard profile editor stores
    public static string Name<T>(T value) where T : struct, Enum => value.ToString()!.ToLowerInvariant();

    /// <summary>
    /// Matching is exact against that lowercase spelling, so "Round" or an unknown name gives null,
    /// the same as a missing one, and the caller applies its own default.
    /// </summary>
    public static T? Parse<T>(string? text) where T : struct, Enum
    {
        if (text is null) return null;
        foreach (var value in Enum.GetValues<T>())
            if (Name(value) == text) return value;
        return null;
    }
}

/// A profile's head. `Theme Shape` draws the profile's own robot parametrically; every other theme is a
/// record of mk/ fields resolved against LL's built-in artwork.
///
/// Parse returns null on a malformed head rather than throwing, so callers can
/// fall back to a profile theme or an uploaded image instead of crashing the chat that drew it.
public sealed record Head
{
    public HeadTheme Theme { get; init; } = HeadTheme.Shape;
    public HeadColor Color { get; init; } = HeadColor.Mint;
    public int Seed { get; init; } = 1;
    public HeadForm Form { get; init; }
    public HeadLook Look { get; init; }
    public HeadSpecs Specs { get; init; }
    public HeadHat Hat { get; init; }
    public HeadMouth Mouth { get; init; }
    public bool Blush { get; init; }
    public HeadTile Tile { get; init; } = HeadTile.None;
    public MatrixSilhouette Silhouette { get; init; }
    /// LL's own head, carried as written
    public HeadRecord? Themed { get; init; }

    /// <summary>
    /// Record ToString prints only the cache key, so two heads that print alike draw alike.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(CacheKey);
        return true;
    }

    /// A dashboard profile's robot. Parametric Shape, or one of dashboard's own face
    /// icons, whose artwork svgHead draws - Settings > Profile's editor shows them too.
    public static Head? Parse(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var theme = obj["theme"] is JsonValue tv && tv.TryGetValue<string>(out var tn) ? tn : null;
        var shape = obj["shape"] is JsonValue sv && sv.TryGetValue<string>(out var sn) ? sn : null;
        var face = obj["face"] is JsonValue fv && fv.TryGetValue<string>(out var fn) ? fn : null;
        // A head is kept only if it names a known robot shape, a face icon or a HeadTheme.
        // Anything else, including no theme at all, is treated as malformed.
        if (!RobotShapes.Contains(shape) && !RobotFaces.Contains(face)
            && !Enum.GetValues<HeadTheme>().Select(HeadWire.Name).Contains(theme)) return null;
        // A field that is absent or not a JSON string reads as null and falls back to that field's
        // default.
        string? S(string key) => obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        var headTheme = HeadWire.Parse<HeadTheme>(S("theme")) ?? HeadTheme.Shape;
        // A missing or non-numeric version counts as 0, the oldest, so a shape head without one
        // loses its mouth, blush and tile.
        var v = HeadRecord.Number(obj["v"]) ?? 0;
        var mouth = HeadWire.Parse<HeadMouth>(S("mouth")) ?? HeadMouth.None;
        var blush = obj["blush"] is JsonValue b && b.TryGetValue<bool>(out var bv) && bv;
        var tile = HeadWire.Parse<HeadTile>(S("tile")) ?? HeadTile.None;
        // LL's shape heads before v5/v6 had no mouth or blush and no tile field; dashboard gained all three
        // at v5/v6, so a head below either threshold must keep its old rendering whatever it now reads.
        if (headTheme == HeadTheme.Shape && v < 5) { mouth = HeadMouth.None; blush = false; }
        // At v5 a shape head keeps its mouth and blush but not yet a tile.
        if (headTheme == HeadTheme.Shape && v < 6) tile = HeadTile.None;
        return new Head
        {
            Theme = headTheme,
            Color = HeadWire.Parse<HeadColor>(S("color")) ?? HeadColor.Mint,
            Seed = HeadRecord.ParseSeed(obj["seed"]),
            Form = HeadWire.Parse<HeadForm>(S("form")) ?? HeadForm.Round,
            Look = HeadWire.Parse<HeadLook>(S("look")) ?? HeadLook.Slits,
            Specs = HeadWire.Parse<HeadSpecs>(S("specs")) ?? HeadSpecs.None,
            Hat = HeadWire.Parse<HeadHat>(S("hat")) ?? HeadHat.None,
            Mouth = mouth,
            Blush = blush,
            Tile = tile,
        };
    }

    /// The avatar a profile actually wears: a parsed `Shape` head, else the record's drawable head, else
    /// the profile's default robot
    public static Head? Resolve(JsonNode? raw, string profile)
    {
        // A head that parses under any theme other than Shape is read again as a record, so its
        // artwork is not lost.
        if (Parse(raw) is { Theme: HeadTheme.Shape } shape) return shape;
        return HeadRecord.Parse(raw) is { } record ? FromRecord(record) ?? DefaultHead(profile) : DefaultHead(profile);
    }

    /// Whether a record names art the app can draw, or something uploaded instead.
    /// An unrecognised theme is not an error - appears on the wire and is drawn as an image
    public static Head? FromRecord(HeadRecord record)
    {
        // shape stores a serialised robot profile; draw it rather than treat it as unknown art
        if (record.Theme == "shape") return Parse(record.Stored());
        if (record.Theme == "matrix")
            return new Head
            {
                Theme = HeadTheme.Matrix, Color = HeadWire.Parse<HeadColor>(record.Color) ?? HeadColor.Mint,
                Seed = Math.Clamp(record.Seed, 1, int.MaxValue),
                Silhouette = MatrixSilhouettes.FromStored(record.Form),
                Look = HeadWire.Parse<HeadLook>(record.Look) ?? HeadLook.Slits,
                Mouth = HeadWire.Parse<HeadMouth>(record.Mouth) ?? HeadMouth.None,
                Blush = record.Blush,
            };
        // A theme with no built-in artwork returns null, so the caller treats the record as an
        // uploaded image.
        if (!ThemeHeadSvg.DrawnThemes.Contains(record.Theme)) return null;
        return new Head
        {
            Theme = HeadWire.Parse<HeadTheme>(record.Theme) ?? default,
            Color = HeadWire.Parse<HeadColor>(record.Color) ?? HeadColor.Mint,
            Seed = record.Seed,
            Themed = record,
        };
    }

    public static Head DefaultHead(string profile) => DefaultShapeHead(profile);

    public static string DefaultKey(string profile)
    {
        // Case and surrounding spaces don't change the robot: "  Bot " and "bot" share one. A
        // blank name uses "default".
        var key = profile.Trim().ToLowerInvariant();
        return key.Length > 0 ? key : "default";
    }

    /// An auto-generated robot for a profile with none of its own: the profile's name
    /// picks its colour, form and seed - no hat or specs, since those only read clearly dark on
    /// a light orb and the auto robot must look right on every chat surface
    public static Head DefaultShapeHead(string profile)
    {
        // A zero hash is treated as 1. The form comes from the first draw of this stream and the
        // colour from the hash itself.
        var hash = Math.Max(NameHash(DefaultKey(profile)), 1); var r = new SeededRandom(hash);
        HeadForm[] forms = [HeadForm.Round, HeadForm.Blob, HeadForm.Square, HeadForm.Pill, HeadForm.Hex, HeadForm.Cloud];
        // The remainder is at most 2147483646, so the cast cannot overflow. A remainder of 0
        // becomes 1, because seeds are kept at 1 or above.
        var seed = (int)(hash % 2147483647);
        return new Head
        {
            Theme = HeadTheme.Shape,
            Color = DefaultColours[(int)(hash % (uint)DefaultColours.Length)],
            Seed = seed == 0 ? 1 : seed,
            Form = forms[(int)Math.Floor(r.Next() * forms.Length)],
            Tile = HeadTile.None,
        };
    }

    /// A version-1 matrix face fixed by the profile's name: the silhouette has already settled and the
    /// features are coin flips with the odds the dashboard editor uses. Shared by every client that defaults
    /// per profile (taltedex-desktop 9.0.31, taltedex-web 2.26.1) but never drawn by LL itself - first-contact
    /// rendering lives on the client, unlike shape's
    public static Head DefaultMatrixHead(string profile)
    {
        var key = DefaultKey(profile);
        var hash = Math.Max(NameHash(key), 1);
        var random = new SeededRandom(hash);
        // The silhouette has its own stream keyed on "matrix:" plus the name, so it stays
        // independent of the feature draws below.
        var form = new SeededRandom(Math.Max(NameHash("matrix:" + key), 1));
        var silhouette = Pick(ref form,
        [
            (MatrixSilhouette.Round, 2.0), (MatrixSilhouette.Square, 2.0), (MatrixSilhouette.Tall, 1.5), (MatrixSilhouette.Wide, 1.5),
            (MatrixSilhouette.Pebble, 1.5), (MatrixSilhouette.Cloud, 1.5), (MatrixSilhouette.Arch, 1.5), (MatrixSilhouette.Shield, 1.5),
            (MatrixSilhouette.Drop, 1.5), (MatrixSilhouette.Leaf, 1.5), (MatrixSilhouette.Hex, 1.5), (MatrixSilhouette.Octagon, 1.5),
        ]);
        random.Next(); //with Blob on the table it drew two values (dashboard's picker, taltedex-web 2.43.7) - that 13-shape table is gone, but LL's stream still starts with one more value than gets read
        var look = Pick(ref random, [(HeadLook.Slits, 6.0), (HeadLook.Ovals, 3.0), (HeadLook.Dots, 2.0), (HeadLook.Happy, 1.0)]);
        // These draws are skipped but not read. Adding, removing or reordering any Next call
        // shifts every later pick and changes every profile's default face.
        for (var i = 0; i < 3; i++) random.Next();
        var mouth = Pick(ref random, [(HeadMouth.None, 12.0), (HeadMouth.Smile, 1.0)]);
        // Blush on about 8% of profiles. The mouth above smiles on 1 in 13.
        var blush = random.Next() < 0.08;
        var seed = (int)(hash % 2147483647);
        return new Head
        {
            Theme = HeadTheme.Matrix, Color = MatrixColours[(int)(hash % (uint)MatrixColours.Length)],
            Seed = seed == 0 ? 1 : seed, Silhouette = silhouette, Look = look, Mouth = mouth, Blush = blush,
        };
    }

    /// <summary>
    /// Weighted pick: a draw scaled to the weight total, minus each weight until it goes negative.
    /// With weights 6,3,2,1 a draw of 0.6 gives 7.2, then 1.2, then -1.8, so the second item is
    /// picked. The list must not be empty.
    /// </summary>
    private static T Pick<T>(ref SeededRandom random, (T Item, double Weight)[] list)
    {
        var n = random.Next() * list.Sum(static x => x.Weight);
        foreach (var (item, weight) in list)
        {
            n -= weight;
            if (n < 0) return item;
        }
        // Reached only if rounding leaves the draw at or above zero after the last weight.
        return list[0].Item;
    }

    /// FNV-1a (the same 32-bit hash dashboard's editor uses) - `hash = (hash ^ code) *
    /// 16777619` over the name's unicode code points
    public static uint NameHash(string text)
    {
        var hash = 0x811c9dc5u;
        // Runes count a surrogate pair as one code point, as iterating code points does. An empty
        // name hashes to the offset basis.
        foreach (var rune in text.EnumerateRunes())
        {
            hash ^= (uint)rune.Value;
            // The product wraps mod 2^32, as FNV-1a requires.
            hash *= 0x01000193u;
        }
        return hash;
    }

    public string CacheKey
    {
        get
        {
            if (Themed is { } record) return record.PictureKey;
            if (Theme == HeadTheme.Matrix)
                return $"matrix|{HeadWire.Name(Silhouette)}|{HeadWire.Name(Look)}|{HeadWire.Name(Mouth)}|{(Blush ? 1 : 0)}|{HeadWire.Name(Color)}|"
                    + MatrixHead.Facing(Seed).ToString();
            // Seed is keyed only for Blob. Other forms that differ only in seed share a key.
            return $"shape|{HeadWire.Name(Form)}|{HeadWire.Name(Look)}|{HeadWire.Name(Specs)}|{HeadWire.Name(Hat)}|{HeadWire.Name(Mouth)}|{(Blush ? 1 : 0)}|{HeadWire.Name(Color)}|{HeadWire.Name(Tile)}|{(Form == HeadForm.Blob ? Seed : 0)}";
        }
    }

    public Head Plain => this with
    {
        Look = HeadLook.Slits, Specs = HeadSpecs.None, Hat = HeadHat.None, Mouth = HeadMouth.None, Blush = false,
        Themed = Themed?.Plain,
    };

    /// LL/portal robot-shape choices are dotnet-only.
    private static readonly HashSet<string> RobotShapes =
        ["dome", "blob", "puff", "pebble", "shield", "diamond", "cat", "ghost", "cloud", "heart", "star", "drop"];

    /// Dashboard's face icons for home-screen shortcuts; LL's own `shape` wins
    private static readonly HashSet<string> RobotFaces =
        ["visor", "pill", "dots", "surprised", "happy", "content", "wink", "sleepy", "bars", "side", "angry", "worried", "heart", "sparkle", "dizzy", "scanner"];

    public static readonly HeadColor[] DefaultColours =
    [
        HeadColor.Red, HeadColor.Coral, HeadColor.Peach, HeadColor.Butter, HeadColor.Lime, HeadColor.Grass, HeadColor.Mint,
        HeadColor.Teal, HeadColor.Sky, HeadColor.Cobalt, HeadColor.Lilac, HeadColor.Grape, HeadColor.Rose, HeadColor.Pink,
        HeadColor.Magenta, HeadColor.Plum, HeadColor.Denim, HeadColor.Forest, HeadColor.Wine, HeadColor.Cocoa, HeadColor.Caramel,
    ];

    public static readonly HeadColor[] MatrixColours =
    [
        HeadColor.Red, HeadColor.Peach, HeadColor.Butter, HeadColor.Lime, HeadColor.Grass, HeadColor.Mint,
        HeadColor.Teal, HeadColor.Sky, HeadColor.Cobalt, HeadColor.Lilac, HeadColor.Grape, HeadColor.Pink,
    ];
}

/// mulberry32 - the dashboard editor and portal's picker both roll one of these per profile so a profile's
/// auto-generated matrix face is the same one everywhere (LL/portal have none yet)
public struct SeededRandom
{
    private uint _state;
    public SeededRandom(uint seed) => _state = seed;

    public double Next()
    {
        // All arithmetic is uint and wraps. The result lies in [0, 1).
        _state += 0x6D2B79F5;
        var t = (_state ^ (_state >> 15)) * (1u | _state);
        t = (t + ((t ^ (t >> 7)) * (61u | t))) ^ t;
        return (t ^ (t >> 14)) / 4294967296.0;
    }
}
