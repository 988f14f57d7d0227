/*
 * Converts a free-text head description into a dictionary of spec keys and values plus a list of
 * the words it recognised. The input first goes through HeadTopics.Plain. At most one topic entry
 * applies, the first that matches, and it seeds the values. Every word rule in Words then runs in
 * array order, and later matches overwrite earlier keys. After that, fix-up steps run in a fixed
 * order: an emoji in the raw text, the removal of a theme that no word or emoji chose, a default
 * face pattern, the shape-theme fallback and the backdrop rule. Each step reads what the previous
 * ones left in the dictionary.
 */
using System.Text.RegularExpressions;

namespace Taltedex.Core.Heads;

/// <summary>Turns a plain-English sentence into Head spec values ("a round purple one with big eyes").</summary>
/// <remarks><see cref="FirstEmoji"/> is exposed so callers can find the emoji that a description pins as the whole look.</remarks>
public static class HeadDescribe
{
    /// <summary>The topic names, in the same fixed priority order as the topic entries.</summary>
    public static readonly string[] TopicNames =
    [
        "shipping", "mail", "reading", "code", "writing", "ops", "plants", "money", "music",
        "planning", "news", "travel", "health", "food", "night", "security", "data", "support",
        "shopping", "art", "science", "space", "scouting", "games", "home", "weather", "learning",
    ];

    /// <summary>Ordered word rules: each match sets its parts, a later match overriding an earlier one, and the
    /// matched words come back as the <c>Understood</c> chips.</summary>
    public static readonly (Regex Pattern, Dictionary<string, string> Parts, string Name)[] Words =
    [
        W(@"\b(robot\w*|bot|android|mech\w*)\b", new() { ["theme"] = "robot" }, "robot"),
        W(@"\b(dots?|lamps?)\b", new() { ["theme"] = "dots" }, "dots"),
        W(@"\b(matrix|leds?)\b", new() { ["theme"] = "matrix" }, "matrix"),
        W(@"\b(orb|ball|sphere|bubble|glass|marble|aura)\b", new() { ["theme"] = "orb" }, "orb"),
        W(@"\b(pixel\w*|8.?bit|sprite|creature|monster|alien|invader|critter)\b", new() { ["theme"] = "pixel" }, "pixel"),
        W(@"\b(emoji|letters?|initials?|monogram)\b", new() { ["theme"] = "glyph" }, "emoji"),
        W(@"\b(shapes?|grok|geometric)\b", new() { ["theme"] = "shape" }, "shapes"),
        W(@"\b(purple|violet|lilac|lavender)\b", new() { ["color"] = "lilac" }, "purple"),
        W(@"\b(blue|sky|azure|navy)\b", new() { ["color"] = "sky" }, "blue"),
        W(@"\b(teal|cyan|aqua|turquoise)\b", new() { ["color"] = "teal" }, "teal"),
        W(@"\b(mint|seafoam)\b", new() { ["color"] = "mint" }, "mint"),
        W(@"\b(green|lime)\b", new() { ["color"] = "grass" }, "green"),
        W(@"\b(red|coral|crimson|scarlet)\b", new() { ["color"] = "coral" }, "red"),
        W(@"\b(orange|peach|amber|yellow|gold\w*|butter)\b", new() { ["color"] = "peach" }, "orange"),
        W(@"\b(pink|rose|magenta|bubblegum)\b", new() { ["color"] = "pink" }, "pink"),
        W(@"\b(white|cream|paper|beige|ivory)\b", new() { ["color"] = "paper" }, "white"),
        W(@"\b(black|ink|noir)\b", new() { ["color"] = "ink" }, "black"),
        W(@"\b(cat|kitty|kitten|feline)\b", new() { ["shape"] = "cat", ["mouth"] = "cat" }, "cat"),
        W(@"\b(triangle\w*|pyramid)\b", new() { ["form"] = "triangle" }, "triangle"),
        W(@"\b(cloud\w*|fluffy)\b", new() { ["form"] = "cloud" }, "cloud"),
        W(@"\b(drop\w*|droplet|tear\w*)\b", new() { ["form"] = "drop" }, "drop"),
        W(@"\b(blob\w*|bean)\b", new() { ["form"] = "blob" }, "blob"),
        W(@"\b(pill|capsule)\b", new() { ["form"] = "pill", ["shape"] = "pebble" }, "pill"),
        W(@"\b(ghost|spooky|phantom)\b", new() { ["shape"] = "ghost", ["outline"] = "arch" }, "ghost"),
        W(@"\b(round|ball.?head|circle)\b", new() { ["shape"] = "blob", ["form"] = "round" }, "round"),
        W(@"\b(square|block\w*|boxy|box|tv)\b", new() { ["shape"] = "puff", ["form"] = "square" }, "block"),
        W(@"\b(wide|flat)\b", new() { ["shape"] = "pebble", ["outline"] = "wide" }, "wide"),
        W(@"\b(bucket)\b", new() { ["shape"] = "shield" }, "bucket"),
        W(@"\b(hex\w*|gem)\b", new() { ["shape"] = "diamond", ["form"] = "hex" }, "hex"),
        W(@"\b(dispatch|taltedex|classic|original|logo)\b", new() { ["shape"] = "dome", ["face"] = "visor", ["visor"] = "band" }, "IxdaZo"),
        W(@"\b(lanky|tall head|long face)\b", new() { ["outline"] = "tall" }, "tall"),
        W(@"\b(pebble|stone|egg)\b", new() { ["outline"] = "pebble" }, "pebble"),
        W(@"\b(arch|arched|tombstone)\b", new() { ["outline"] = "arch" }, "arch"),
        W(@"\b(shield|badge|crest)\b", new() { ["outline"] = "shield" }, "shield"),
        W(@"\b(leaf|leafy|petal)\b", new() { ["outline"] = "leaf" }, "leaf"),
        W(@"\b(octagon\w*|stop.?sign)\b", new() { ["outline"] = "octagon" }, "octagon"),
        W(@"\b(sleepy|tired|drowsy|asleep)\b", new() { ["face"] = "sleepy", ["look"] = "sleepy" }, "sleepy"),
        W(@"\b(happy|cheerful|joy\w*|smiling|glad)\b", new() { ["face"] = "happy", ["look"] = "happy" }, "happy"),
        W(@"\b(calm|content|peaceful|chill|relaxed)\b", new() { ["face"] = "content" }, "calm"),
        W(@"\b(grumpy|angry|mad|fierce|stern|serious)\b", new() { ["face"] = "angry" }, "grumpy"),
        W(@"\b(worried|anxious|nervous|sad)\b", new() { ["face"] = "worried" }, "worried"),
        W(@"\b(wink\w*|cheeky|playful)\b", new() { ["face"] = "wink" }, "winking"),
        W(@"\b(love|loving|smitten|hearts?)\b", new() { ["face"] = "heart", ["form"] = "heart", ["look"] = "hearts" }, "smitten"),
        W(@"\b(sparkl\w*|starry|magic\w*|excited)\b", new() { ["face"] = "sparkle", ["look"] = "stars" }, "sparkly"),
        W(@"\b(dizzy|confused|broken)\b", new() { ["face"] = "dizzy" }, "dizzy"),
        W(@"\b(deadpan|bored|blank|neutral)\b", new() { ["face"] = "bars" }, "deadpan"),
        W(@"\b(surprised|shocked|wide.?eyed|curious)\b", new() { ["face"] = "surprised" }, "wide-eyed"),
        W(@"\b(side.?eye|suspicious|skeptical|sly)\b", new() { ["face"] = "side" }, "side-eye"),
        W(@"\b(scanner|cylon|laser)\b", new() { ["face"] = "scanner", ["visor"] = "band" }, "scanner"),
        W(@"\b(sun ?glasses|shades|cool)\b", new() { ["specs"] = "shades" }, "sunglasses"),
        W(@"\b(aviators?|pilot)\b", new() { ["specs"] = "aviators" }, "aviators"),
        W(@"\b(monocle|fancy|posh)\b", new() { ["specs"] = "monocle" }, "monocle"),
        W(@"\b(goggles|(?<!sun )glasses|spectacles|nerd\w*)\b", new() { ["visor"] = "goggles", ["specs"] = "round" }, "goggles"),
        W(@"\b(screen|monitor|display)\b", new() { ["visor"] = "screen" }, "screen"),
        W(@"\b(no visor|bare)\b", new() { ["visor"] = "none" }, "no visor"),
        W(@"\b((?<!no )visor)\b", new() { ["visor"] = "band" }, "visor"),
        W(@"\b(chrome|metal\w*|silver|steel)\b", new() { ["shell"] = "chrome" }, "chrome"),
        W(@"\b(two.?tone|duo)\b", new() { ["shell"] = "duo" }, "two-tone"),
        W(@"\b(colou?red|colou?rful|bright|painted)\b", new() { ["shell"] = "color" }, "colored"),
        W(@"\b(twin antenna\w*|two antenna\w*|antennae)\b", new() { ["antenna"] = "twin" }, "twin antennae"),
        W(@"\b(bolt|lightning|electric)\b", new() { ["antenna"] = "bolt" }, "bolt"),
        W(@"\b(halo|angel\w*)\b", new() { ["antenna"] = "ring" }, "halo"),
        W(@"\b(googly|silly|goofy)\b", new() { ["look"] = "googly" }, "googly eyes"),
        W(@"\b((?<!twin |two )antenna)\b", new() { ["antenna"] = "bulb" }, "antenna"),
        W(@"\b(headset|headphones?|earphones?)\b", new() { ["ears"] = "headset" }, "headset"),
        W(@"\b(bolts|screws)\b", new() { ["ears"] = "bolts" }, "bolts"),
        W(@"\b(fins?|wings?)\b", new() { ["ears"] = "fins" }, "fins"),
        W(@"\b(blush\w*|shy|rosy|cute)\b", new() { ["blush"] = "true" }, "blush"),
        W(@"\b(smile|smiley)\b", new() { ["mouth"] = "smile" }, "smile"),
        W(@"\b(grille|speaker|vent)\b", new() { ["mouth"] = "grille" }, "grille"),
        W(@"\b(wave\w*|voice|sound|equali[sz]er)\b", new() { ["pattern"] = "wave" }, "voice wave"),
        W(@"\b(ring|loader|circle of)\b", new() { ["pattern"] = "ring" }, "ring"),
        W(@"\b(bloom|flower|sun)\b", new() { ["pattern"] = "bloom" }, "bloom"),
        W(@"\b(ripple|grid)\b", new() { ["pattern"] = "grid" }, "ripple"),
        W(@"\b(spark|star)\b", new() { ["pattern"] = "spark", ["form"] = "star" }, "spark"),
        W(@"\b(slits?|slanted)\b", new() { ["look"] = "slits" }, "slit eyes"),
        W(@"\b(ovals?|tall eyes)\b", new() { ["look"] = "ovals" }, "oval eyes"),
        W(@"\b(dark|night|midnight)\b", new() { ["tile"] = "dark" }, "dark"),
        W(@"\b(light|daylight)\b", new() { ["tile"] = "light" }, "light"),
        W(@"\b(transparent|floating|no (?:background|backdrop|board|tile))\b", new() { ["tile"] = "none" }, "no backdrop"),
        W(@"\b(eyes|face)\b", new() { ["eyes"] = "true", ["pattern"] = "face" }, "eyes"),
    ];

    /// <summary>
    /// Matches the same words as the dark and light tile rules. It checks the plain text itself,
    /// not the dictionary, to tell whether the description asked for a backdrop.
    /// </summary>
    private static readonly Regex Board = new(@"\b(dark|night|midnight|light|daylight)\b");

    /// <summary>
    /// Builds each rule with CultureInvariant only and no IgnoreCase, so the patterns match
    /// case-sensitively against whatever HeadTopics.Plain returns.
    /// </summary>
    private static (Regex, Dictionary<string, string>, string) W(string pattern, Dictionary<string, string> parts, string name)
        => (new Regex(pattern, RegexOptions.CultureInvariant), parts, name);

    /// <summary>The first emoji in the text (letters, digits and signs are kept as text), as an opaque element.</summary>
    public static string? FirstEmoji(string? text) =>
        HeadRecord.TextElements(text).FirstOrDefault(HeadRecord.IsEmoji);

    /// <summary>Parse a description into Head spec values plus the words it understood.</summary>
    public static Described Describe(string? text)
    {
        // Every regex test below runs on this plain form. The emoji lookup further down uses the
        // raw text instead.
        var plain = HeadTopics.Plain(text);
        // Keys set later replace earlier ones, so the order of the steps below decides which value
        // wins.
        var parts = new Dictionary<string, string>();
        // Collects chip names in the order they were produced. It may hold duplicates until the
        // dedupe at the end.
        var understood = new List<string>();

        // Topics first, in fixed priority order; only the first matching topic applies.
        var topic = Array.FindIndex(HeadTopics.Entries, e => e.Pattern.IsMatch(plain));
        // FindIndex returns -1 when no topic pattern matches, and then no topic seeds anything.
        if (topic >= 0)
        {
            foreach (var (key, value) in HeadTopics.Entries[topic].Parts)
            {
                parts[key] = value;
            }
            // The topic index is reused to pick its name, so HeadTopics.Entries must line up with
            // TopicNames and be no longer than it. Otherwise this lookup throws.
            understood.Add(TopicNames[topic]);
        }

        // Records whether any word rule supplied a theme. Only the first seven rules in Words set
        // one.
        var matchedTheme = false;
        // Every rule is tried; matching does not stop at the first hit. For example, with the
        // plain text "star face", the spark rule sets pattern=spark and form=star, then the final
        // eyes rule sets pattern=face. The result keeps form=star and pattern=face.
        foreach (var (pattern, matches, name) in Words)
        {
            if (!pattern.IsMatch(plain))
            {
                continue;
            }
            foreach (var (key, value) in matches)
            {
                // This overwrites any value the topic or an earlier rule gave, so for example a
                // later smile rule replaces the mouth value that the cat rule set.
                parts[key] = value;
            }
            // The chip is the rule's display name, not the word that matched. "kitten" and
            // "feline" both produce the chip cat.
            understood.Add(name);
            if (matches.ContainsKey("theme"))
            {
                matchedTheme = true;
            }
        }

        // An emoji is the whole look, so it wins over any word that named a style; otherwise only a word
        // may set the theme.
        var emoji = FirstEmoji(text);
        // The emoji is searched in the original text, so it is found even if the plain form would
        // not keep it.
        if (emoji != null)
        {
            parts["glyph"] = emoji;
            // This overrides any word theme, even one matched above.
            parts["theme"] = "glyph";
            // Puts the emoji ahead of the topic and word chips.
            understood.Insert(0, emoji);
        }
        else if (!matchedTheme)
        {
            // Without an emoji or a theme word, any theme a topic entry supplied is dropped, so a
            // topic alone never sets the theme.
            parts.Remove("theme");
        }

        // A face or a mouth makes a face pattern unless a pattern was already chosen.
        if (parts.ContainsKey("face") || parts.ContainsKey("mouth"))
        {
            // TryAdd leaves an existing pattern alone. In "sleepy voice", the sleepy rule sets
            // face and the wave rule sets pattern=wave, which stays.
            parts.TryAdd("pattern", "face");
        }

        // GetValueOrDefault returns null for an absent key, so each comparison below is simply
        // false when that key is missing.
        static string? Value(Dictionary<string, string> p, string key) => p.GetValueOrDefault(key);

        // Googly eyes, no backdrop or dress-up spectacles pick the shape theme when no theme was set.
        var looksLikeRobot = Value(parts, "look") == "googly" || Value(parts, "tile") == "none" || Value(parts, "specs") is "shades" or "aviators" or "monocle";
        // This runs only after the theme clean-up above, so it fires when neither a word nor an
        // emoji chose a theme. Googly eyes, tile none, or shades, aviators or monocle then give
        // the shape theme.
        if (!parts.ContainsKey("theme") && looksLikeRobot)
        {
            parts["theme"] = "shape";
        }

        // The shape theme floats without a backdrop unless the description asked for a dark or light one.
        if (Value(parts, "theme") == "shape" && !Board.IsMatch(plain))
        {
            // This replaces any tile that a topic or the transparent rule set, unless the text
            // contains a dark or light word. In that case the tile from those rules stays.
            parts["tile"] = "none";
        }

        // Dedupe, keeping first-seen order.
        var seen = new HashSet<string>();
        // HashSet.Add returns false for a value already seen, so Where keeps only the first
        // occurrence of each chip. For "a round purple one with big eyes", with no topic match and
        // no emoji, the chips come out as purple, round, eyes, following rule order rather than
        // word order. The parts are color=lilac, shape=blob, form=round, eyes=true and
        // pattern=face, with no theme.
        var chips = understood.Where(seen.Add).ToList();
        // The dictionary is returned as built. Keys that no step set are simply absent.
        return new(parts, chips);
    }

    /// <summary>A description's spec values and the words it understood.</summary>
    public sealed record Described(Dictionary<string, string> Parts, List<string> Understood);
}
