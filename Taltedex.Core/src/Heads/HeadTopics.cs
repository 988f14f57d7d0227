using System.Text.RegularExpressions;

namespace Taltedex.Core.Heads;

/// <summary>
/// What a bot is about, read from its name and description: one topic per entry, in the same fixed
/// priority order as <see cref="HeadDescribe.TopicNames"/>, each with the head parts it suggests
/// (an icon glyph, a colour, a face and sometimes a pattern or a visor).
/// </summary>
public static class HeadTopics
{
    /// <summary>
    /// The topics, first match wins. Patterns are case-sensitive and run against <see cref="Plain"/>;
    /// the glyphs are the ones <see cref="HeadRecord.ApplyMatrix"/> turns into outlines.
    /// </summary>
    public static readonly (Regex Pattern, Dictionary<string, string> Parts)[] Entries =
    [
        T(@"\b(ship\w*|deliver\w*|launch\w*|releas\w*)\b", "🚀", "coral", "happy", pattern: "spark"),
        T(@"\b(e-?mails?|inbox\w*|newsletters?|outreach|mailbox)\b", "✉\uFE0F", "sky", "content", pattern: "wave"),
        T(@"\b(read\w*|books?|library|research\w*|summar\w*)\b", "📚", "lilac", "content"),
        T(@"\b(code|coding|coder|program\w*|develop\w*|engineer\w*|debug\w*|software|github|repos?)\b", "💻", "mint", "scanner", visor: "screen"),
        T(@"\b(writ\w*|author\w*|blog\w*|essays?|copy\w*|poe\w*|stor(?:y|ies))\b", "✍\uFE0F", "peach", "content"),
        T(@"\b(ops|devops|infra\w*|servers?|deploy\w*|uptime|sre|sysadmin)\b", "🛠\uFE0F", "slate", "bars", visor: "band"),
        T(@"\b(plants?|garden\w*|flowers?|botan\w*|grow\w*)\b", "🌵", "grass", "happy", pattern: "bloom"),
        T(@"\b(money|financ\w*|budget\w*|invest\w*|stocks?|crypto|tax\w*|accounting|bank\w*|invoices?)\b", "💰", "forest", "side"),
        T(@"\b(music\w*|songs?|playlists?|audio|podcasts?|dj)\b", "🎧", "pink", "happy", pattern: "wave"),
        T(@"\b(plan\w*|schedul\w*|calendars?|agenda|meetings?|organi[sz]\w*|tasks?|todos?)\b", "📅", "teal", "content", pattern: "grid"),
        T(@"\b(news\w*|headlines?|journal\w*|press|digest)\b", "📰", "paper", "surprised"),
        T(@"\b(travel\w*|trips?|flights?|hotels?|vacations?|holidays?)\b", "🧭", "sky", "happy"),
        T(@"\b(health\w*|fitness|workouts?|gym|medic\w*|doctors?|wellness)\b", "🩺", "mint", "content", pattern: "ring"),
        T(@"\b(food|cook\w*|recipes?|meals?|kitchen|chef|restaurants?|dinner|lunch|breakfast)\b", "🍳", "peach", "happy"),
        T(@"\b(nights?|nocturnal|moon\w*|dreams?|owl)\b", "🌙", "lilac", "sleepy", tile: "dark"),
        T(@"\b(secur\w*|guard\w*|protect\w*|privacy|passwords?|safety)\b", "🛡\uFE0F", "ink", "angry", visor: "band"),
        T(@"\b(data|analy\w*|stats?|statistic\w*|metrics?|dashboards?|charts?|spreadsheets?|sql)\b", "📊", "cobalt", "bars", pattern: "grid"),
        T(@"\b(support|help\w*|customers?|service|tickets?|assist\w*)\b", "💬", "teal", "happy"),
        T(@"\b(shop\w*|buy\w*|deals?|orders?|store|cart|purchases?)\b", "🛍\uFE0F", "pink", "wink"),
        T(@"\b(art|artist\w*|draw\w*|design\w*|illustrat\w*|sketch\w*)\b", "🎨", "coral", "sparkle"),
        T(@"\b(scien\w*|labs?|experiment\w*|chemi\w*|physic\w*|biolog\w*)\b", "🧪", "teal", "surprised"),
        T(@"\b(space|astro\w*|planets?|rockets?|orbit\w*|galax\w*|cosmic)\b", "🪐", "grape", "sparkle"),
        T(@"\b(scout\w*|explor\w*|discover\w*|leads?|prospect\w*|recruit\w*)\b", "🧭", "forest", "side"),
        T(@"\b(games?|gaming|gamers?|arcade|chess)\b", "🕹\uFE0F", "lilac", "wink"),
        T(@"\b(home|house\w*|family|chores?|household)\b", "🏡", "peach", "content"),
        T(@"\b(weather|forecasts?|rain\w*|storms?|climate)\b", "⛅\uFE0F", "sky", "happy"),
        T(@"\b(learn\w*|stud(?:y|ies|ent\w*)|school|teach\w*|tutor\w*|lessons?|languages?|homework)\b", "🎓", "cobalt", "happy"),
    ];

    private static (Regex, Dictionary<string, string>) T(string words, string glyph, string color, string face,
        string? pattern = null, string? visor = null, string? tile = null)
    {
        var parts = new Dictionary<string, string> { ["glyph"] = glyph, ["color"] = color, ["face"] = face };
        if (pattern is not null) parts["pattern"] = pattern;
        if (visor is not null) parts["visor"] = visor;
        if (tile is not null) parts["tile"] = tile;
        return (new Regex(words, RegexOptions.CultureInvariant), parts);
    }

    /// <summary>
    /// The text the patterns read: lower case, curly apostrophes made straight and every run of
    /// white space one space. Null reads as "".
    /// </summary>
    public static string Plain(string? text) =>
        Regex.Replace((text ?? "").ToLowerInvariant().Replace('’', '\'').Replace('‘', '\''), @"\s+", " ").Trim();

    /// <summary>The parts of the first topic the text is about, or null when it names none.</summary>
    public static Dictionary<string, string>? Topic(string? about)
    {
        var plain = Plain(about);
        foreach (var (pattern, parts) in Entries)
            if (pattern.IsMatch(plain)) return parts;
        return null;
    }
}
