using System.Globalization;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Model;

// A dispatch bot as the desktop app sees it, derived from one entry of the gateway's profile list.
public sealed record Bot(
    string Name,
    string DisplayName,
    string? Description,
    string? Model,
    bool IsDefault,
    bool Pinned,
    bool Hidden,
    string? SectionName,
    bool HasAvatar,
    SessionRef? Canonical,
    SessionRef? Last)
{
    // Exact title of chat-mode rooms.
    public const string BotChatTitle = "Bot Chat";

    /// <summary>
    /// Up to the first two words, each contributing its first letter uppercased. "Nyx Rts" gives
    /// "NR", one word gives one letter, and a blank name gives "".
    /// </summary>
    public string Initials => string.Concat(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// The canonical session's time wins. Last counts only when Canonical or its time is null.
    /// </summary>
    public DateTimeOffset? LastActive => Canonical?.LastActive ?? Last?.LastActive;

    // ui_meta.dispatch-head as raw JSON (null when unset or JSON null).
    public JsonNode? HeadRaw { get; init; }

    // Revision counters of the dispatch-head and taltedex-bots ui_meta keys. 0 when absent.
    public int HeadRevision { get; init; }
    public int BotsRevision { get; init; }

    /// <summary>
    /// Only whole non-negative numbers count. 3 or 3.0 gives 3, while 2.5, -1 or a string gives 0.
    /// </summary>
    public static int MetaRevision(JsonNode row, string key)
        => J.Get(J.Obj(row, "ui_meta_revisions"), key) is JsonValue v
           && v.TryGetValue<double>(out var d) && d >= 0 && Math.Round(d) == d ? (int)d : 0;

    public static Bot? From(JsonNode n)
    {
        var name = J.Text(n, "name");
        if (name is null) return null;
        var meta = J.Obj(J.Obj(n, "ui_meta"), "taltedex-bots");
        // Title order: taltedex-bots title, then the profile's display_name, then the meta
        // display_name, then a name-based fallback.
        var display = J.Text(meta, "title") ?? J.Text(n, "display_name") ?? J.Text(meta, "display_name")
                      ?? (name == "default" ? "Taltedex" : TitleCase(name));
        return new Bot(
            Name: name,
            DisplayName: display,
            Description: J.Text(meta, "description") ?? J.Text(n, "description"),
            Model: J.Text(n, "model"),
            // is_default when given, otherwise the profile named "default".
            IsDefault: J.Bool(n, "is_default") ?? name == "default",
            Pinned: J.Bool(meta, "pinned") ?? false,
            Hidden: J.Bool(meta, "hidden") ?? false,
            SectionName: J.Text(meta, "sectionName"),
            HasAvatar: J.Bool(n, "has_avatar") ?? false,
            Canonical: SessionRef.From(J.Get(n, "canonical_session")),
            Last: SessionRef.From(J.Get(n, "last_session")))
        {
            // JSON null is treated like a missing key, so HeadRaw is null in both cases.
            HeadRaw = J.Get(J.Obj(n, "ui_meta"), "dispatch-head") is { } h && h.GetValueKind() != System.Text.Json.JsonValueKind.Null ? h : null,
            HeadRevision = MetaRevision(n, "dispatch-head"),
            BotsRevision = MetaRevision(n, "taltedex-bots"),
        };
    }

    // Desktop fallback display name: hyphen-case taltedex Title-Case ("nyx-rts" -> "Nyx Rts").
    public static string TitleCase(string name)
        => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('-', ' ').Replace('_', ' '));
}
