using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composer;

/// Pure logic behind the composer pop-up: the trigger between a whole-field '/' command, an
/// '@' mention and an inline '/' skill, the rows for each, and the in-place edit applying a
/// picked row. No UI, no transport. The mode holds the trigger's span, so applying never
/// re-derives it.
public static class ComposerDrawer
{
    public const string LoadingCommands = "Loading commands…";
    public const string CommandsFailed = "Couldn’t load commands. Type / again to retry.";
    public const string Looking = "Looking…";
    public const string NoMatches = "No matches.";
    public const string NoCommands = "No Commands Available";
    public const string NoCommandsText =
        "Taltedex sent no commands or skills for this chat. Skills added on the computer running Taltedex show up here.";
    public const string CheckAgain = "Check Again";
    public const string FolderMissing = "This chat’s folder isn’t on the computer running Taltedex.";

    public const int MaxItems = 200;

    public const string MainBot = "Your main bot";
    public const string AnotherBot = "Another bot";

    /// Commands whose argument picks one of the recent chats.
    public static readonly HashSet<string> ChatCommands = new() { "resume", "sessions", "switch" };

    public static Mode ModeFor(string text, int caret)
    {
        // Clamps the caret to the text, so a caret left from a longer text cannot make the slice
        // throw.
        caret = Math.Max(0, Math.Min(caret, text.Length));
        var head = text[..caret];
        if (AtTrigger(head) is { } mentioning) return mentioning;
        // Slash keeps the whole text, not just the part before the caret.
        if (caret == text.Length && WholeFieldSlash(head)) return new Mode.Slash(text);
        if (InlineSkill(head) is { } skilling) return skilling;
        return new Mode.Closed();
    }

    /// Whole-field '/': a '/' alone, or a '/' with a letter, then word characters or '-', up to
    /// a space or the end.
    public static bool WholeFieldSlash(string units)
    {
        if (units.Length == 0 || units[0] != '/') return false;
        if (units.Length == 1) return true;
        if (!IsLetter(units[1])) return false;
        var i = 2;
        while (i < units.Length && (IsWord(units[i]) || units[i] == '-')) i++;
        return i == units.Length || IsSpace(units[i]);
    }

    /// An inline '/' skill word after a space, running up to the caret.
    private static Mode? InlineSkill(string units)
    {
        // Walks back over word characters and '-'. The skill needs a '/' just before them, and
        // that '/' needs whitespace before it. "fix it /re" gives Skill("/re", 7, 3). A '/' at
        // index 0 never counts here, since that case is the whole-field one.
        var start = units.Length;
        while (start > 0 && (IsWord(units[start - 1]) || units[start - 1] == '-')) start--;
        if (start == 0 || units[start - 1] != '/') return null;
        var anchor = start - 1;
        if (anchor == 0 || !IsSpace(units[anchor - 1])) return null;
        // A bare "/" opens with an empty word. Otherwise the first character after the '/' must be
        // an ASCII letter.
        if (start < units.Length && !IsLetter(units[start])) return null;
        return new Mode.Skill(units[anchor..], anchor, units.Length - anchor);
    }

    private static Mode? AtTrigger(string units)
    {
        // A space clears the @ as surely as a second '@' does, in code units, so the span
        // indexes the insert edit's range directly.
        var start = units.Length;
        while (start > 0 && !IsSpace(units[start - 1]) && units[start - 1] != '@') start--;
        // The '@' must start the text or follow whitespace, so "a@b" does not open. "hi @bo" gives
        // At("bo", 3, 3). The word leaves out the '@', but the span covers it.
        if (start == 0 || units[start - 1] != '@') return null;
        var anchor = start - 1;
        if (anchor != 0 && !IsSpace(units[anchor - 1])) return null;
        return new Mode.At(units[start..], anchor, units.Length - anchor);
    }

    /// <summary>
    /// Letters and digits are ASCII only, so an accented letter ends a command name rather than
    /// extending it.
    /// </summary>
    private static bool IsLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    private static bool IsWord(char c) => IsLetter(c) || c is >= '0' and <= '9' or '_';
    private static bool IsSpace(char c) => c switch
    {
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00a0' or '\u1680'
        or '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000' or '\ufeff' => true,
        _ => c is >= '\u2000' and <= '\u200a',
    };

    /// The command a row would add to or remove from the favorites, if it is one.
    public static string? FavoriteCommand(Row row) =>
        row.Action is RowAction.Command command && SlashCatalog.Normalize(command.Name) is { Length: > 1 } name
            ? name : null;

    public static string FavoriteActionTitle(bool favorited) =>
        favorited ? "Remove from Favorites" : "Add to Favorites";

    /// A single unpickable row standing where the rows would.
    public static IReadOnlyList<Section> Note(string text, bool spinner = false) =>
        [new Section(null, [new Row("note", text, "", new RowAction.None(), Spinner: spinner)])];

    public static IReadOnlyList<Section> NoCommandsNote() =>
    [
        new Section(null,
        [
            new Row("note", NoCommands, NoCommandsText, new RowAction.None()),
            new Row("check-again", CheckAgain, "", new RowAction.CheckAgain()),
        ]),
    ];

    /// A remote answer from its JSON: at most MaxItems items with a usable text, display and
    /// meta cut to 300 characters on one line, and a replace point only when it is a whole
    /// code-point index within the asked text.
    public static Answer ParseAnswer(JsonNode json, string asked)
    {
        var items = new List<Item>();
        var array = J.Arr(json, "items") ?? new JsonArray();
        // The cap applies to raw entries before any are skipped, so a dropped entry still uses one
        // of the MaxItems slots.
        foreach (var node in array.Take(MaxItems))
        {
            // Newlines become spaces before the length test, so the 1000 limit counts the one-line
            // text. Empty or longer text drops the whole item.
            var text = J.Str(node, "text")?.Replace("\n", " ");
            if (text is null || text.Length is 0 or > 1000) continue;
            var display = J.Str(node, "display");
            var shown = display is { Length: > 0 }
                ? display[..Math.Min(300, display.Length)].Replace("\n", " ") : null;
            var meta = J.Str(node, "meta") ?? "";
            items.Add(new Item(text, shown, meta[..Math.Min(300, meta.Length)].Replace("\n", " "),
                J.Str(node, "kind")));
        }
        int? replaceFrom = null;
        // The replace point must be a whole, finite number from 0 up to the asked text's
        // code-point count. Anything else leaves it null, and OptionPrefix then falls back to the
        // last space.
        if (J.Num(json, "replace_from") is { } from && double.IsFinite(from) && from == Math.Round(from)
            && from >= 0 && from <= CodePoints(asked))
            replaceFrom = (int)from;
        return new Answer(items, replaceFrom);
    }

    /// The '/' pop-up's sections: recent chats for a chat command's argument, the remote
    /// answer's options for any other argument, else the commands — the desktop's answer when
    /// it has one, the catalog's otherwise — favorites first. A note stands where the rows
    /// would while the catalog loads or after it failed; null when there is nothing to show.
    public static IReadOnlyList<Section>? SlashSections(
        string text, CommandsCatalog? catalog, bool catalogLoading, bool catalogFailed,
        bool isBotChat, Answer? remote, IReadOnlyList<RecentChat> recent,
        IReadOnlyList<string>? favorites = null, bool starredOnce = true)
    {
        favorites ??= [];
        var query = text.Length > 0 ? text[1..] : "";
        var at = query.IndexOfAny([' ', '\t', '\n', '\r']);
        // Whitespace after the name means an argument is being typed. Chat commands list up to 8
        // recent chats whose title contains the argument, and null when none match.
        if (at >= 0)
        {
            var name = query[..at].ToLowerInvariant();
            if (!ChatCommands.Contains(name)) return OptionSections(text, remote);
            var q = query[at..].Trim().ToLowerInvariant();
            var chats = recent.Where(c => q.Length == 0 || c.Title.ToLowerInvariant().Contains(q))
                .Take(8).Select(c => new Row("chat." + c.Id, c.Title, "",
                    new RowAction.OpenChat(c.Id))).ToList();
            return chats.Count == 0 ? null
                : [new Section("Chats", chats)];
        }
        if (catalog is null)
        {
            if (catalogLoading) return Note(LoadingCommands, spinner: true);
            return catalogFailed ? Note(CommandsFailed) : null;
        }
        // "none" tells a catalog with no rows at all, which gets the No Commands note, apart from
        // a query that matched nothing.
        var sections = SlashCatalog.Sections(catalog, isBotChat, forDrawer: true);
        var none = sections.All(s => s.Rows.Count == 0);
        var lowerQuery = query.ToLowerInvariant();
        if (lowerQuery.Length == 0)
        {
            // Favorites lead the command sections, or sit above them as a section of their own.
            var starred = SlashCatalog.FavoritesSection(sections, favorites);
            var leading = starredOnce
                ? SlashCatalog.FavoritesLeading(sections, sections, favorites)
                    .Select((s, i) => new Section(s.Title,
                        s.Rows.Select(r => starred is not null && i == 0
                            ? FavoriteRow(CommandRowOf(r)) : CommandRowOf(r)).ToList()))
                    .Where(s => s.Rows.Count > 0).ToList()
                : sections.Select(s => new Section(s.Title, s.Rows.Select(CommandRowOf).ToList()))
                    .Where(s => s.Rows.Count > 0).ToList();
            // With starredOnce false, favorites sit as their own section on top. The "fav." id
            // prefix keeps those rows' ids distinct from the same commands' rows below.
            if (!starredOnce && starred is not null)
                leading.Insert(0, new Section(starred.Title,
                    starred.Rows.Select(r => FavoriteRow(CommandRowOf(r))).ToList()));
            return leading.Count > 0 ? leading
                : none ? NoCommandsNote() : Note(NoMatches);
        }
        // The desktop's answer when it has arrived, the catalog's ranking otherwise.
        IReadOnlyList<Section> cat = remote is not null
            ? RemoteCommandSections(remote, catalog, isBotChat) : [];
        if (cat.Count == 0)
            cat = Grouped(Rank(sections.SelectMany(s => s.Rows).ToList(), lowerQuery));
        var ordered = FavoritesFirst(cat, lowerQuery, favorites);
        return ordered.Count > 0 ? ordered : none ? NoCommandsNote() : Note(NoMatches);
    }

    private static Row FavoriteRow(Row row) => row with { Id = "fav." + row.Id };

    /// On a query, each section's starred matches first, in favorites order, its other rows
    /// after.
    public static IReadOnlyList<Section> FavoritesFirst(
        IReadOnlyList<Section> sections, string query, IReadOnlyList<string> favorites)
    {
        if (favorites.Count == 0) return sections;
        var q = query.ToLowerInvariant();
        var order = new Dictionary<string, int>();
        for (var i = 0; i < favorites.Count; i++)
            order.TryAdd(SlashCatalog.Normalize(favorites[i]), i);
        // A row is starred only when its bare name starts with the query and it is a favorite.
        // With favorites ["/deploy", "/diff"] and query "d", a section [/debug, /diff, /deploy]
        // becomes [/deploy, /diff, /debug].
        int? MatchRank(Row row) =>
            row.Action is RowAction.Command command
            && SlashCatalog.BareName(command.Name).StartsWith(q, StringComparison.Ordinal)
            && order.TryGetValue(SlashCatalog.Normalize(command.Name), out var rank)
                ? rank : (int?)null;
        Section Starred(Section section)
        {
            var rows = section.Rows
                .Select(row => (row, rank: MatchRank(row)))
                .Where(pair => pair.rank.HasValue)
                .OrderBy(pair => pair.rank)
                .Select(pair => pair.row)
                .ToList();
            if (rows.Count == 0) return section;
            // A starred match moves to its section's top and shows there once.
            var ids = rows.Select(r => r.Id).ToHashSet();
            return new Section(section.Title,
                [.. rows, .. section.Rows.Where(r => !ids.Contains(r.Id))]);
        }
        return [.. sections.Select(Starred)];
    }

    /// Prefix matches first, the other substring matches after, nothing else.
    public static IReadOnlyList<CommandRow> Rank(IReadOnlyList<CommandRow> rows, string query)
    {
        // Skips each command's first character, its '/', before matching. For "st", "/status"
        // comes before "/restart", and order within each group is kept. An empty query keeps every
        // row in place.
        var q = query.ToLowerInvariant();
        return [
            .. rows.Where(r => r.Command[1..].ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)),
            .. rows.Where(r => !r.Command[1..].ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)
                && r.Command[1..].ToLowerInvariant().Contains(q)),
        ];
    }

    private static Row CommandRowOf(CommandRow r) =>
        new("cmd." + r.Command, r.Command, r.Description, new RowAction.Command(r.Command, r.Skill));

    /// Commands and skills as their own sections. Equal commands collapse to the first row.
    private static IReadOnlyList<Section> Grouped(IReadOnlyList<CommandRow> rows)
    {
        var seen = new HashSet<string>();
        // Equal commands, ignoring case, keep the first row. Empty sections are dropped.
        var unique = rows.Where(r => seen.Add(r.Command.ToLowerInvariant())).ToList();
        var all = new List<Section>
        {
            new("Commands", unique.Where(r => !r.Skill).Select(CommandRowOf).ToList()),
            new("Skills", unique.Where(r => r.Skill).Select(CommandRowOf).ToList()),
        };
        return [.. all.Where(s => s.Rows.Count > 0)];
    }

    /// The command's full name from a remote item: its display when that is a bare "/name",
    /// else its insert text with a leading '/'.
    public static string CommandName(Item item)
    {
        var display = item.Display?.Trim();
        if (display is not null && display.StartsWith('/') && !display.Contains(' ')) return display;
        var text = item.Text.Trim();
        return text.StartsWith('/') ? text : "/" + text;
    }

    /// The desktop's commands and skills as slash sections, its commands filtered against
    /// the loaded catalog.
    public static IReadOnlyList<Section> RemoteCommandSections(
        Answer answer, CommandsCatalog? catalog, bool isBotChat)
    {
        var rows = new List<CommandRow>();
        foreach (var item in answer.Items)
        {
            var name = CommandName(item);
            // Skips a bare "/" and names with a further '/'.
            if (name.Length <= 1 || name[1..].Contains('/')) continue;
            var skill = item.Kind == "skill";
            // Skills skip the hidden, unsupported and listed checks. Without a catalog, commands
            // face only the two fixed lists.
            if (!skill)
            {
                var bare = SlashCatalog.BareName(name);
                if (SlashCatalog.PhoneHidden.Contains(bare) || SlashCatalog.NativeUnsupported.Contains(bare)
                    || catalog is not null && !SlashCatalog.IsListed(name, catalog, isBotChat, true)) continue;
            }
            var detail = SlashCatalog.DesktopDescription(name, item.Meta, catalog);
            rows.Add(new CommandRow(name, SlashCatalog.PlainDescription(name, detail), skill));
        }
        return Grouped(rows);
    }

    /// An options section from a remote answer, de-duplicated by text. Each option replaces
    /// the text from the answer's reported point on, else after the last space.
    public static IReadOnlyList<Section>? OptionSections(string text, Answer? remote)
    {
        if (remote is null || remote.Items.Count == 0) return null;
        var prefix = OptionPrefix(text, remote.ReplaceFrom);
        var seen = new HashSet<string>();
        // Repeated texts keep their first item. Every option shares one prefix, computed once.
        var fresh = remote.Items.Where(i => seen.Add(i.Text)).ToList();
        return
        [
            new("Options", fresh.Select(i => new Row("opt." + i.Text, i.Display ?? i.Text, i.Meta,
                new RowAction.Option(prefix, i.Text))).ToList()),
        ];
    }

    /// The text kept before an option: up to `replaceFrom`, counted in code points, when it
    /// lies within the text, else up to and including the last space.
    public static string OptionPrefix(string text, int? replaceFrom)
    {
        // A point of 0 or past the text is not used. The prefix then ends after the last space, or
        // is the whole text when there is none.
        if (replaceFrom is { } from && from >= 1 && from <= CodePoints(text))
        {
            var (utf16, index) = (0, 0);
            // Turns the code-point count into a UTF-16 length, stepping two units over a surrogate
            // pair. For "😀 x" and a point of 2 this keeps "😀 " (3 units). A high surrogate in the
            // last unit counts as one point, the same as in CodePoints, so both agree.
            while (index < from) { utf16 += char.IsHighSurrogate(text[utf16])
                && utf16 + 1 < text.Length ? 2 : 1; index++; }
            return text[..utf16];
        }
        var space = text.LastIndexOf(' ');
        return space >= 0 ? text[..(space + 1)] : text;
    }

    /// <summary>
    /// Counts code points, with a surrogate pair as one, so replace points index the text the way
    /// the desktop reports them. "ab😀" counts 3, though it is 4 UTF-16 units.
    /// </summary>
    private static int CodePoints(string s)
    {
        var n = 0;
        for (var i = 0; i < s.Length; i++)
        {
            n++;
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) i++;
        }
        return n;
    }

    /// Skill matches for an inline skill's word, drawn from the catalog only.
    public static IReadOnlyList<Section>? SkillSections(
        string word, int start, int length, CommandsCatalog? catalog, bool isBotChat)
    {
        if (catalog is null) return null;
        var skills = SlashCatalog.Sections(catalog, isBotChat, forDrawer: true)
            .SelectMany(s => s.Rows).Where(r => r.Skill).ToList();
        // The word carries its '/', so it is dropped before ranking. A bare "/" lists every skill.
        var rows = Rank(skills, word.Length > 0 ? word[1..] : "");
        if (rows.Count == 0) return null;
        return
        [
            new("Skills", rows.Select(r => new Row("skill." + r.Command, r.Command, r.Description,
                new RowAction.SkillPick(r.Command, start, length))).ToList()),
        ];
    }

    /// The locally known bots whose handle or name starts with the word, the chat's own bot
    /// left out: "@" alone shows every other bot.
    public static List<Row> BotRows(string word, IReadOnlyList<BotEntry> bots, string own, int start, int length)
    {
        var q = word.ToLowerInvariant();
        // An empty own profile stands for the primary, "default".
        var self = (own.Length == 0 ? "default" : own).ToLowerInvariant();
        var rows = new List<Row>();
        foreach (var bot in bots.Where(b => b.Profile.ToLowerInvariant() != self))
        {
            var reference = Handle(bot, bots);
            if (q.Length > 0 && !reference.ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)
                && !bot.Name.ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)) continue;
            rows.Add(new Row("bot." + reference, "@" + reference, BotDetail(bot.Profile, bots),
                new RowAction.Mention("@" + reference, start, length), Bot: bot.Profile));
        }
        return rows;
    }

    /// A bot's handle: its profile, except the primary, which takes "taltedex" when no profile
    /// holds that name.
    public static string Handle(BotEntry bot, IReadOnlyList<BotEntry> bots)
        => bot.Profile == "default" && !bots.Any(b => b.Profile.Equals("taltedex", StringComparison.OrdinalIgnoreCase))
            ? "taltedex" : bot.Profile;

    /// A bot handle's profile: "taltedex" names the primary when no profile holds that name.
    public static string ProfileForHandle(string handle, IReadOnlyList<BotEntry> bots)
    {
        var name = handle.ToLowerInvariant();
        return name == "taltedex" && !bots.Any(b => b.Profile.Equals("taltedex", StringComparison.OrdinalIgnoreCase))
            ? "default" : name;
    }

    /// The bot row's detail: the main bot's label, else the loaded name, else a generic one.
    public static string BotDetail(string profile, IReadOnlyList<BotEntry> bots)
        => profile == "default" ? MainBot
            : bots.FirstOrDefault(b => b.Profile.Equals(profile, StringComparison.OrdinalIgnoreCase))?.Name ?? AnotherBot;

    /// The desktop's plain-language label for a reference kind, when its name carried none.
    public static readonly Dictionary<string, string> MetaWords = new()
    {
        ["git diff"] = "Changes not yet committed",
        ["staged diff"] = "Changes staged for commit",
        ["attach file"] = "Attach a file from the chat’s folder",
        ["attach folder"] = "Attach a folder from the chat’s folder",
        ["fetch url"] = "Attach a web page",
        ["git log"] = "Recent commits",
        ["dir"] = "Folder",
    };

    public static string PlainMeta(string meta) =>
        MetaWords.GetValueOrDefault(meta.Trim().ToLowerInvariant()) ?? meta;

    private static readonly Regex MentionRx = new(@"^@[\w.-]+$");

    /// An agent's profile label, as opposed to the desktop's other rows of the same answer.
    public static bool IsProfileMeta(string meta) =>
        meta.Trim().ToLowerInvariant().StartsWith("agent profile", StringComparison.Ordinal);

    /// The '@' pop-up: the starters and bots for a bare '@'; else the matching bots, then the
    /// desktop's references, with a note while the lookup flies or when nothing matched.
    public static IReadOnlyList<Section>? AtSections(
        string word, int start, int length, IReadOnlyList<BotEntry> bots, string own,
        Answer? remote, bool waiting, bool failed, bool folderMissing,
        IReadOnlyList<Section>? previous)
    {
        // A bare '@' shows the starters and every other bot, without waiting for a remote answer.
        if (word.Length == 0)
        {
            var starters = new Section(null,
                Starters.Select(s => new Row("start." + s.Item1, s.Item1, s.Item2,
                    new RowAction.Mention(s.Item1, start, length))).ToList());
            var botRows = BotRows("", bots, own, start, length);
            var all = new List<Section> { starters };
            if (botRows.Count > 0) all.Add(new Section("Bots", botRows));
            return all;
        }
        if (IsFolderQuery(word) && folderMissing) return Note(FolderMissing);
        // A word holding ':' or '/' is a path reference, so bots are not matched against it.
        var locked = !word.Contains(':') && !word.Contains('/') ? BotRows(word, bots, own, start, length) : [];
        var catRows = new List<Row>();
        if (remote is not null)
        {
            var self = (own.Length == 0 ? "default" : own).ToLowerInvariant();
            // Entries whose leaf starts with '.' show only once the typed segment itself starts
            // with '.'.
            var hidden = TypedSegment(word).StartsWith('.');
            // Seeded with the bot rows' "@handle" titles, so a remote item naming an already
            // listed bot is skipped. Repeated remote texts are skipped the same way.
            var taken = locked.Select(r => r.Title).ToHashSet();
            foreach (var item in remote.Items)
            {
                if (!hidden)
                {
                    var leaf = RefLeaf(item.Text);
                    if (leaf is not null && leaf.StartsWith('.')) continue;
                }
                if (!taken.Add(item.Text)) continue;
                // A remote agent-profile mention becomes a bot row. Meta mentioning "primary" maps
                // to "default", and the chat's own bot and profiles already listed are left out.
                if (MentionRx.IsMatch(item.Text) && IsProfileMeta(item.Meta))
                {
                    var q = item.Text[1..];
                    var profile = item.Meta.ToLowerInvariant().Contains("primary")
                        ? "default" : ProfileForHandle(q, bots);
                    if (profile.ToLowerInvariant() == self || locked.Any(r => r.Bot?.ToLowerInvariant() == profile.ToLowerInvariant())) continue;
                    locked.Add(new Row("bot." + q, item.Text, BotDetail(profile, bots),
                        new RowAction.Mention(item.Text, start, length), Bot: profile));
                    continue;
                }
                var row = new Row("item." + item.Text, item.Display ?? item.Text, PlainMeta(item.Meta),
                    new RowAction.Mention(item.Text, start, length));
                // File and folder references show their leaf as the title and the path before it
                // as Parent. "@file:src/app/main.cs" shows "main.cs" under "src/app/", and
                // "@folder:src/app/" shows "app/" under "src/".
                if (RefLeaf(item.Text) is { } refLeaf && item.Text.IndexOf(':') is var cut and >= 0)
                {
                    var typed = item.Text[(cut + 1)..];
                    var shown = refLeaf + (typed.EndsWith('/') ? "/" : "");
                    var parent = typed[..^shown.Length];
                    // An empty leaf, as from "@file:", falls back to the display or the raw text.
                    row = row with { Title = shown.Length == 0 ? item.Display ?? item.Text : shown,
                        Parent = parent.Length == 0 ? null : parent };
                }
                catRows.Add(row);
            }
        }
        var sections = new List<Section>();
        if (locked.Count > 0) sections.Add(new Section("Bots", locked));
        if (catRows.Count > 0) sections.Add(new Section(null, catRows));
        if (sections.Count > 0) return sections;
        // While the lookup is in flight, the previous rows stay up when there are any; otherwise a
        // spinner note shows.
        if (remote is null && waiting && !failed) return previous is { Count: > 0 } ? previous : Note(Looking, spinner: true);
        return Note(NoMatches);
    }

    /// The last path segment a file or folder reference names, its trailing slash dropped.
    public static string? RefLeaf(string text)
    {
        if (!text.StartsWith("@file:", StringComparison.Ordinal) && !text.StartsWith("@folder:", StringComparison.Ordinal)) return null;
        var rest = text[(text.IndexOf(':') + 1)..];
        var trimmed = rest.EndsWith('/') ? rest[..^1] : rest;
        return trimmed.Split('/').Last();
    }

    /// The typed word's leaf, a mid-type kind qualifier already dropped.
    public static string TypedSegment(string word)
    {
        foreach (var kind in new[] { "file:", "folder:" })
            if (word.StartsWith(kind, StringComparison.Ordinal)) word = word[kind.Length..];
        return word.Split('/').Last();
    }

    public static bool IsFolderQuery(string word) => word.StartsWith("file:", StringComparison.Ordinal) || word.StartsWith("folder:", StringComparison.Ordinal);

    public static readonly (string, string)[] Starters =
    [
        ("@file:", "Attach a file from the chat’s folder"),
        ("@folder:", "Attach a folder from the chat’s folder"),
        ("@url:", "Attach a web page"),
        ("@diff", "Changes not yet committed"),
        ("@staged", "Changes staged for commit"),
    ];

    /// The reference replaces its trigger word's span, clamped to the text. A reference ending
    /// in ':' or '/' takes no trailing space, so typing goes on inside it.
    public static Edit ApplyMention(string reference, int start, int length, string text)
    {
        // The span is clamped to the current text, which may have shrunk since the mode was read.
        // For "hi @bo", start 3, length 3 and "@bob", the result is "hi @bob " with the caret at
        // 8.
        var point = Math.Min(start, text.Length);
        var span = Math.Max(0, Math.Min(length, text.Length - point));
        // A reference ending in ':' or '/' takes no trailing space, so typing goes on inside it.
        var piece = reference.EndsWith(':') || reference.EndsWith('/') ? reference : reference + " ";
        return new Edit(text[..point] + piece + text[(point + span)..], point + piece.Length);
    }

    /// The option appended to its prefix, the caret at the end, and whether the option ended
    /// in a space.
    public static (Edit, bool) ApplyOption(string prefix, string text)
    {
        var t = prefix + text;
        return (new Edit(t, t.Length), text.EndsWith(' '));
    }

    public abstract record Mode
    {
        public bool IsOpen => this is not Closed;

        /// Whether the pop-up's first match is already the best one, so a return picks it at once.
        public bool MarksFirstMatch => this is Slash { Text.Length: > 1 } slash
            && !slash.Text.Any(char.IsWhiteSpace);

        public sealed record Closed : Mode;

        public sealed record Slash(string Text) : Mode;

        /// <summary>
        /// Word includes the '/'. Start and Length are UTF-16 units covering the '/' and the word.
        /// </summary>
        public sealed record Skill(string Word, int Start, int Length) : Mode;

        /// <summary>
        /// Word excludes the '@'. Start and Length cover the '@' too.
        /// </summary>
        public sealed record At(string Word, int Start, int Length) : Mode;
    }

    public abstract record RowAction
    {
        public sealed record Command(string Name, bool Skill) : RowAction;

        public sealed record Option(string Prefix, string Text) : RowAction;

        public sealed record SkillPick(string Name, int Start, int Length) : RowAction;

        public sealed record Mention(string Text, int Start, int Length) : RowAction;

        public sealed record OpenChat(string Id) : RowAction;

        public sealed record CheckAgain : RowAction;

        public sealed record None : RowAction;
    }

    /// One pop-up row: its title, detail and what picking it does.
    public sealed record Row(
        string Id,
        string Title,
        string Detail,
        RowAction Action,
        string? Parent = null,
        string? Bot = null,
        bool Spinner = false)
    {
        /// <summary>
        /// Notes are not pickable, but Check Again is.
        /// </summary>
        public bool Pickable => Action is not RowAction.None;

        public string SpokenLabel => Detail.Length == 0 ? Title : Title + ", " + Detail;

        /// Whether the title should render in a mono face (a reference's typed text).
        public bool RefFace => Bot is null && (Action is RowAction.Mention || ((Action is RowAction.Option or RowAction.None)
            && (Parent is not null || Title.StartsWith('@'))));
    }

    public sealed record Section(string? Title, IReadOnlyList<Row> Rows);

    public sealed record Item(string Text, string? Display, string Meta, string? Kind);

    /// <summary>
    /// ReplaceFrom counts code points in the asked text, not UTF-16 units.
    /// </summary>
    public sealed record Answer(IReadOnlyList<Item> Items, int? ReplaceFrom);

    public sealed record RecentChat(string Id, string Title);

    public sealed record BotEntry(string Profile, string Name);

    public sealed record Edit(string Text, int Caret);
}
