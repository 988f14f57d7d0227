/*
 * Resolves typed slash commands against a fixed table of local desktop specs and an optional
 * CommandsCatalog, then builds the grouped, described and ranked rows that the command sheet and
 * drawer show. Every lookup starts from Normalize, which reduces input to a lowercase "/token".
 * Canonical maps aliases through the local alias table before the catalog's Canon map, and Resolve
 * prefers a local spec over one derived from catalog metadata. Sections runs catalog categories
 * through IsListed and MakeRow, sharing a seen set so the Skills section appended last does not
 * repeat them. FavoritesLeading, Filter and Ranked reshape those sections for stars and a query,
 * and PickActionFor and Confirmation decide what picking a row does.
 */
namespace Taltedex.Core.Composer;

/// <summary>Desktop slash commands: TUI catalog semantics plus app-native specs.</summary>
public static class SlashCatalog
{
    public const string HelpDescription = "Show the commands list";
    public const string FavoritesTitle = "Favorites";

    /// <summary>
    /// Returns the first whitespace-separated token, lowercased, with a slash added in front when
    /// missing. "  Model fast" becomes "/model". Blank input becomes "/" because the slash is added
    /// before splitting.
    /// </summary>
    public static string Normalize(string command)
    {
        var t = command.Trim();
        var token = (t.StartsWith('/') ? t : "/" + t).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var first = token.Length > 0 ? token[0] : "";
        return first.ToLowerInvariant();
    }

    /// <summary>
    /// Drops the leading slash that every Normalize result starts with, so "/Reset now" gives
    /// "reset" and blank input gives an empty string.
    /// </summary>
    public static string BareName(string command)
    {
        var n = Normalize(command);
        return n.Length > 0 ? n[1..] : "";
    }

    /// <summary>
    /// Returns null when there is no catalog or no Canon map. The second lookup only differs from
    /// the first when the key passed in is not already lowercase.
    /// </summary>
    static string? CatalogCanonical(string normalized, CommandsCatalog? catalog)
    {
        var canon = catalog?.Canon;
        if (canon == null) return null;
        return canon.GetValueOrDefault(normalized) ?? canon.GetValueOrDefault(normalized.ToLowerInvariant());
    }

    /// <summary>
    /// Local aliases win over the catalog's map, and an unmapped name comes back as normalized.
    /// "/reset" gives "/new", and an unknown "/foo bar" gives "/foo".
    /// </summary>
    public static string Canonical(string command, CommandsCatalog? catalog)
    {
        var n = Normalize(command);
        return AliasToCanonical.GetValueOrDefault(n) ?? CatalogCanonical(n, catalog) ?? n;
    }

    /// <summary>
    /// Tries the canonical name first and then the name as typed, so an alias still finds metadata
    /// stored under either key. Returns null when the catalog carries no command table.
    /// </summary>
    public static CommandCatalogMeta? CatalogMeta(string command, CommandsCatalog? catalog)
    {
        var commands = catalog?.Commands;
        if (commands == null) return null;
        var n = Normalize(command);
        var canon = AliasToCanonical.GetValueOrDefault(n) ?? CatalogCanonical(n, catalog) ?? n;
        return commands.GetValueOrDefault(canon) ?? commands.GetValueOrDefault(n);
    }

    /// <summary>
    /// Builds a spec for a command known only through catalog metadata. A Desktop value naming an
    /// unavailable reason yields an Unavailable surface with no argument mode, "hidden" marks the
    /// spec hidden, and any other value gives a visible Exec surface. The argument mode survives
    /// only when it is options, text or mixed.
    /// </summary>
    static SlashSpec? SpecFromCatalog(string command, CommandsCatalog? catalog)
    {
        var meta = CatalogMeta(command, catalog);
        if (meta == null) return null;
        var canonical = Canonical(command, catalog);
        if (meta.Desktop is { } desktop && UnavailableReasons.Contains(desktop))
            return new SlashSpec(canonical, null, new SlashSurface.Unavailable(desktop));
        var hidden = meta.Desktop == "hidden";
        var mode = meta.ArgumentMode;
        return new SlashSpec(canonical, null, new SlashSurface.Exec(), null, hidden,
            mode is not null && ArgumentModes.Contains(mode) ? mode : null);
    }

    /// <summary>
    /// A local spec found by canonical name takes precedence over catalog metadata, so its
    /// description, surface and argument mode win for every command in LocalSpecs.
    /// </summary>
    public static SlashSpec? Resolve(string command, CommandsCatalog? catalog)
        => SpecByName.GetValueOrDefault(Canonical(command, catalog)) ?? SpecFromCatalog(command, catalog);

    /// <summary>
    /// A command is an alias when the local table maps it, or when the catalog maps it to a name
    /// that differs ignoring case. A catalog entry mapping a name to itself is not an alias.
    /// </summary>
    public static bool IsAlias(string command, CommandsCatalog? catalog)
    {
        var n = Normalize(command);
        if (AliasToCanonical.ContainsKey(n)) return true;
        var canon = CatalogCanonical(n, catalog);
        return canon != null && canon.ToLowerInvariant() != n;
    }

    /// <summary>
    /// Known means present as a local spec, as a local alias, or in catalog metadata.
    /// </summary>
    static bool IsKnown(string command, CommandsCatalog? catalog)
    {
        var n = Normalize(command);
        return SpecByName.ContainsKey(n) || AliasToCanonical.ContainsKey(n) || CatalogMeta(n, catalog) != null;
    }

    /// <summary>
    /// Anything non-blank that no table knows counts as an extension, such as a skill invoked by
    /// name; a bare "/" does not.
    /// </summary>
    public static bool IsExtension(string command, CommandsCatalog? catalog)
    {
        var n = Normalize(command);
        return n.Length > 0 && n != "/" && !IsKnown(n, catalog);
    }

    /// <summary>
    /// Aliases are never suggested, so each command is offered only under its canonical name. A
    /// resolved command is suggested unless it is unavailable on desktop or hidden, which keeps
    /// "/model" (declared hidden in LocalSpecs) out. Unresolved input falls back to the extension
    /// test.
    /// </summary>
    public static bool IsSuggestion(string command, CommandsCatalog? catalog)
    {
        var n = Normalize(command);
        if (IsAlias(n, catalog)) return false;
        if (Resolve(n, catalog) is { } spec)
            return spec.Surface is not SlashSurface.Unavailable && !spec.Hidden;
        return IsExtension(n, catalog);
    }

    /// <summary>
    /// The resolved spec's mode comes first. When that spec has none, for example a local spec
    /// declared without one, the catalog's mode is used if it is an accepted value.
    /// </summary>
    public static string? ArgumentMode(string command, CommandsCatalog? catalog)
    {
        if (Resolve(command, catalog) is { ArgumentMode: { } specMode }) return specMode;
        var catalogMode = CatalogMeta(command, catalog)?.ArgumentMode;
        return catalogMode is not null && ArgumentModes.Contains(catalogMode) ? catalogMode : null;
    }

    /// <summary>
    /// Turns an unavailable reason into user-facing text. "terminal" and any unrecognised reason
    /// share the default wording.
    /// </summary>
    public static string UnavailableMessage(string reason, string command) => reason switch
    {
        "advanced" =>
            $"{command} is not shown in the desktop slash palette. Use the relevant desktop control or terminal interface instead.",
        "composer-voice" =>
            "Voice chat lives in the composer here: click the microphone button and choose \"Start voice chat\", or use the voice shortcut from Settings → Keyboard Shortcuts.",
        "messaging" =>
            $"{command} is only used from messaging platforms.",
        "settings" =>
            $"{command} is managed from the desktop sidebar.",
        _ => $"{command} is only available in the terminal interface.",
    };

    /// <summary>Desktop description override, falling back to the given text; keeps its trailing usage hint.</summary>
    public static string DesktopDescription(string command, string fallback, CommandsCatalog? catalog)
    {
        // The override comes from CommandDescriptions, then from the local spec's description.
        // With neither, the fallback is returned unchanged, usage hint included.
        var canon = Canonical(command, catalog);
        string? desc = CommandDescriptions.GetValueOrDefault(canon)
                       ?? SpecByName.GetValueOrDefault(canon)?.Description;
        if (desc == null) return fallback;
        // With fallback "Rename it (usage: /title <name>)", the match is " (usage: /title
        // <name>)", leading space included, and it is appended to the override.
        var m = UsageSuffix.Match(fallback);
        return desc + (m.Success ? m.Value : "");
    }

    /// <summary>
    /// Keeps the text between backticks and drops the backticks themselves.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Backticks = new("`([^`]*)`");
    /// <summary>
    /// Removes a parenthesised aside, and the space before it, when it mentions a /command, a
    /// --flag, alias or aliases, or "e.g.", in any case. "Toggle it (/x on)" becomes "Toggle it".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CommandParens = new(
        @"\s*\((?:[^()]*?(?:\/\w|--\w|\baliases?\b|\be\.g\.)[^()]*)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Cuts everything from a colon followed by a /command to the end of the text.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ColonCommandTail = new(@":\s*\/\w[\s\S]*$");
    /// <summary>
    /// Cuts from a semicolon to the end when it is followed by an optionally quoted /command, or by
    /// a word and then redeems, resets or resumes. "Show usage; reset redeems a limit" becomes
    /// "Show usage".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SemicolonTail = new(
        @";\s*(?:['""]?\/\w|\w+\s+(?:redeems|resets|resumes))[\s\S]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Drops a -x or --long-flag token only when whitespace precedes it, so hyphenated words such
    /// as wake-word survive.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Flags = new(@"\s--?[\w-]+");
    static readonly System.Text.RegularExpressions.Regex Pipes = new(@"\s*\|\s*");
    static readonly System.Text.RegularExpressions.Regex Spaces = new(@"\s+");
    /// <summary>
    /// Strips trailing whitespace and separators left behind by the earlier cuts.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Trailing = new(@"[\s;:,.|]+$");
    /// <summary>
    /// Fixed short texts keyed by bare name. PlainDescription returns them verbatim and skips all
    /// cleanup.
    /// </summary>
    public static readonly Dictionary<string, string> PlainWords = new()
    {
        ["reasoning"] = "Reasoning effort, or show or hide the reasoning",
        ["usage"] = "Token usage and rate limits",
        ["tools"] = "Turn tools on or off",
        ["rollback"] = "List or restore file checkpoints",
        ["bundles"] = "List skill bundles",
        ["pet"] = "Show or adopt a pet mascot",
        ["browser"] = "Connect the gateway’s browser",
        ["pause"] = "Pause all new work (emergency stop)",
        ["undo"] = "Go back and re-prompt",
        ["queue"] = "Queue a prompt for the next turn",
        ["platform"] = "Pause, resume or list a messaging platform",
        ["prompt"] = "Compose your next prompt, then send it",
        ["clear"] = "Start a new session",
        ["details"] = "Transcript detail level",
        ["copy"] = "Copy the last reply",
        ["quit"] = "Exit Taltedex",
    };

    /// <summary>
    /// Help and PlainWords entries return fixed text. Any other text runs through the passes below
    /// in order and gets its first letter uppercased. Null or blank text yields an empty string.
    /// </summary>
    public static string PlainDescription(string command, string text)
    {
        if (BareName(command) is "help") return HelpDescription;
        if (PlainWords.TryGetValue(BareName(command), out var w)) return w;
        var s = (text ?? "").Trim();
        if (s.Length == 0) return s;
        // Backticks go first so the semicolon rule sees "`reset` redeems" as the plain words it
        // can match.
        s = Backticks.Replace(s, "$1");
        s = CommandParens.Replace(s, "");
        s = ColonCommandTail.Replace(s, "");
        s = SemicolonTail.Replace(s, "");
        // Drops everything inside angle or square brackets, nested ones included, along with the
        // brackets. A closing bracket with no open one stays as text. "Control the desktop
        // wake-word listener [on|off|status]" leaves "Control the desktop wake-word listener ".
        var depth = 0;
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s)
        {
            if (ch is '<' or '[') depth++;
            else if (ch is '>' or ']' && depth > 0) depth--;
            else if (depth == 0) sb.Append(ch);
        }
        // Flags inside brackets are already gone by now. Pipes left outside brackets become
        // spaces, whitespace runs collapse, and trailing punctuation is trimmed.
        s = Flags.Replace(sb.ToString(), "");
        s = Pipes.Replace(s, " ");
        s = Spaces.Replace(s, " ");
        s = Trailing.Replace(s, "").Trim();
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// Adds a leading slash without trimming or lowercasing, so callers lowercase separately when
    /// building seen-set keys.
    /// </summary>
    static string WithSlash(string command) => command.StartsWith('/') ? command : "/" + command;

    /// <summary>Commands kept off the sheet and listed only in the drawer.</summary>
    public static readonly HashSet<string> SheetOnly = new() { "help", "commands" };

    /// <summary>Commands the desktop handles itself; kept out of the listed rows.</summary>
    public static readonly HashSet<string> NativeUnsupported = new()
    {
        "branch", "fork", "resume", "sessions", "switch", "profile", "skin", "wake", "handoff", "browser",
        "journey", "learning", "memory-graph", "pet", "hatch", "generate-pet",
    };

    /// <summary>TUI/gateway commands kept out of the listed rows.</summary>
    public static readonly HashSet<string> PhoneHidden = new()
    {
        "timestamps", "ts", "focus", "egress", "codex-runtime", "codex_runtime", "debug", "worktree",
    };

    /// <summary>Pickers listed in the drawer whenever they resolve.</summary>
    public static readonly HashSet<string> DrawerPickers = new() { "model" };

    /// <summary>
    /// Decides whether a row appears on the sheet or, with forDrawer, in the drawer. SheetOnly
    /// names are dropped only from the sheet, and title only in bot chats. A drawer picker is
    /// listed as soon as the catalog has it or it resolves, which lets "/model" into the drawer
    /// despite the hidden flag that keeps it out of IsSuggestion. Every other row must be a
    /// suggestion and sit in neither exclusion set.
    /// </summary>
    public static bool IsListed(string command, CommandsCatalog? catalog, bool isBotChat = false, bool forDrawer = false)
    {
        var bare = BareName(command);
        if (!forDrawer && SheetOnly.Contains(bare)) return false;
        if (isBotChat && bare is "title") return false;
        if (forDrawer && DrawerPickers.Contains(bare)
                      && (catalog?.Commands?.ContainsKey(WithSlash(bare)) == true
                          || Resolve(WithSlash(bare), catalog) != null))
            return true;
        return IsSuggestion(command, catalog) && !PhoneHidden.Contains(bare) && !NativeUnsupported.Contains(bare);
    }

    /// <summary>
    /// Yields catalog pairs that are listed extensions, skipping names already shown as rows. The
    /// seen set is read lazily, so it reflects every row built before enumeration starts.
    /// </summary>
    static IEnumerable<(string, string)> ListedSkillExtensions(CommandsCatalog catalog,
        HashSet<string> seen, bool isBotChat, bool forDrawer)
    {
        foreach (var (name, meta) in catalog.Pairs ?? Array.Empty<(string, string)>())
        {
            if (seen.Contains(WithSlash(name).ToLowerInvariant())) continue;
            if (!IsExtension(name, catalog) || !IsListed(name, catalog, isBotChat, forDrawer)) continue;
            yield return (name, meta);
        }
    }

    /// <summary>
    /// Records the lowercase slashed name in seen, then builds the description through
    /// DesktopDescription and PlainDescription in that order.
    /// </summary>
    static CommandRow MakeRow(string command, string meta, bool skill, HashSet<string> seen, CommandsCatalog? catalog)
    {
        seen.Add(WithSlash(command).ToLowerInvariant());
        var raw = DesktopDescription(command, meta, catalog);
        return new CommandRow(WithSlash(command), PlainDescription(command, raw), skill);
    }

    /// <summary>Full catalog-backed section list, Skills appended last when present.</summary>
    public static IReadOnlyList<CommandSection> Sections(CommandsCatalog catalog, bool isBotChat = false, bool forDrawer = false)
    {
        // Shared by every MakeRow call so the Skills pass can skip commands already listed under a
        // category.
        var seen = new HashSet<string>();
        // Without categories, all catalog pairs go into one group titled "Commands".
        var groups = catalog.Categories is { Count: > 0 }
            ? catalog.Categories
            : new[] { new CommandCategory("Commands", catalog.Pairs ?? Array.Empty<(string, string)>()) };
        var sections = groups.Select(g =>
        {
            var pairs = g.Pairs.Where(p => IsListed(p.Name, catalog, isBotChat, forDrawer));
            var rows = pairs.Select(p => MakeRow(p.Name, p.Desc, false, seen, catalog));
            var title = g.Name.Length == 0 ? "Commands" : g.Name;
            return new CommandSection(title, rows.ToList());
        }).ToList();
        // The ToList calls above have already built every category row, so seen is complete before
        // skill extensions are filtered. Pruning drops bundled skills with no recorded usage.
        var ranked = RankSkills(
            ListedSkillExtensions(catalog, seen, isBotChat, forDrawer).ToList(),
            catalog.Skills, catalog, pruneUnusedBuiltins: true);
        if (ranked.Count > 0)
            sections.Add(new CommandSection("Skills", ranked.Select(r => MakeRow(r.Name, r.Meta, true, seen, catalog)).ToList()));
        // Sections whose rows were all excluded are dropped, categories and Skills alike.
        return sections.Where(s => s.Rows.Count > 0).ToList();
    }

    /// <summary>
    /// Skill rows ordered most-used first; ties go by name, then by the
    /// catalog's source ordering. <paramref name="pruneUnusedBuiltins"/> drops
    /// bundled skills that have never run.
    /// </summary>
    public static List<(string Name, string Meta)> RankSkills(
        IReadOnlyList<(string Name, string Meta)> rows,
        IReadOnlyDictionary<string, SkillCatalogEntry>? skills, CommandsCatalog? catalog, bool pruneUnusedBuiltins)
    {
        // Without skill metadata, rows keep their given order and nothing is pruned.
        if (skills == null) return rows.ToList();
        SkillCatalogEntry? Entry((string Name, string Meta) row)
            => skills.GetValueOrDefault(Canonical(row.Name, catalog));

        // Rows with no entry or a non-bundled origin are kept; bundled ones need a usage count
        // above zero, and a missing count counts as zero.
        bool Keep((string Name, string Meta) r)
        {
            var entry = Entry(r);
            if (entry is null || entry.Origin != "bundled") return true;
            return (entry.Usage ?? 0) > 0;
        }
        long UsageOf((string Name, string Meta) row) => Entry(row)?.Usage ?? 0;

        var candidates = pruneUnusedBuiltins ? rows.Where(Keep).ToList() : rows.ToList();
        // Rows b (usage 0), C (usage 3) and a (usage 3) come out as a, C, b: usage descending,
        // then name ignoring case, then original position.
        return candidates
            .Select((r, i) => (r, i))
            .OrderByDescending(x => UsageOf(x.r))
            .ThenBy(x => x.r.Name, StringComparer.InvariantCultureIgnoreCase)
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();
    }

    /// <summary>
    /// The user's starred commands, in star order, as a single ranked "Favorites"
    /// section. Drops stars on commands that no longer exist rather than rendering
    /// dead rows. Null when nothing is starred (or nothing resolves).
    /// </summary>
    public static CommandSection? FavoritesSection(IReadOnlyList<CommandSection> sections, IReadOnlyList<string> favorites)
    {
        // Stars are matched after normalizing, so "Model" and "/model" find the same row. When two
        // rows share a normalized command, the first in section order wins. Stars with no matching
        // row are dropped.
        if (favorites.Count == 0) return null;
        var byName = new Dictionary<string, CommandRow>();
        foreach (var row in sections.SelectMany(s => s.Rows)) byName.TryAdd(Normalize(row.Command), row);
        var rows = favorites.Select(f => byName.GetValueOrDefault(Normalize(f))).OfType<CommandRow>().ToList();
        return rows.Count == 0 ? null : new CommandSection(FavoritesTitle, rows);
    }

    /// <summary>
    /// Prepend the Favorites section, built from <paramref name="all"/>, dropping
    /// its commands from the sections below so they aren't listed twice.
    /// </summary>
    public static IReadOnlyList<CommandSection> FavoritesLeading(
        IReadOnlyList<CommandSection> shown, IReadOnlyList<CommandSection> all, IReadOnlyList<string> favorites)
    {
        // Favorites are looked up in all, not shown, so a starred command still leads when the
        // shown sections leave it out. When no star resolves, shown is returned as is.
        if (FavoritesSection(all, favorites) is not { } favSection) return shown;
        // Favorite rows are removed from each shown section by normalized name, and sections left
        // empty are dropped.
        var names = favSection.Rows.Select(r => Normalize(r.Command)).ToHashSet();
        var rest = shown
            .Select(s => new CommandSection(s.Title, s.Rows.Where(r => !names.Contains(Normalize(r.Command))).ToList()))
            .Where(s => s.Rows.Count > 0);
        return new List<CommandSection> { favSection }.Concat(rest).ToList();
    }

    public static IReadOnlyList<CommandSection> Filter(IReadOnlyList<CommandSection> sections, string query)
    {
        // Strips only one leading slash, then splits on whitespace. A blank query returns the
        // sections unchanged.
        var q = query.ToLowerInvariant();
        if (q.StartsWith('/')) q = q[1..];
        var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return sections;
        return sections.Select(s =>
        {
            // Every word must occur somewhere in the lowercased command and description joined by
            // a space, in any order. "/new chat" keeps "/new" with "Start a new chat".
            var rows = s.Rows.Where(r => words.All((r.Command + " " + r.Description).ToLowerInvariant().Contains)).ToList();
            return new CommandSection(s.Title, rows);
        }).Where(s => s.Rows.Count > 0).ToList();
    }

    /// <summary>
    /// Filter + rank for the palette: commands that start with the query come
    /// first (starred ones ahead of the rest, in star order), then mid-name
    /// matches, then everything else. Original section order and each row's
    /// position are kept as tie-breakers so the sort is stable. An empty query
    /// returns <paramref name="sections"/> untouched.
    /// </summary>
    public static IReadOnlyList<CommandSection> Ranked(
        IReadOnlyList<CommandSection> sections, string query, IReadOnlyList<string>? favorites = null)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.StartsWith('/')) q = q[1..];
        if (q.Length == 0) return sections;
        var starred = new Dictionary<string, int>();
        // Maps each normalized favorite to its first position in the star list, which orders
        // starred prefix matches.
        for (var i = 0; i < (favorites?.Count ?? 0); i++) starred.TryAdd(Normalize(favorites![i]), i);
        (int, int, int) Rank(CommandRow? row, int offset)
        {
            if (row is null) return (4, 0, offset);
            var bare = BareName(row.Command);
            if (bare.StartsWith(q, StringComparison.Ordinal))
                return starred.TryGetValue(Normalize(row.Command), out var i) ? (0, i, offset) : (1, 0, offset);
            return (bare.Contains(q) ? 2 : 3, 0, offset);
        }
        var ranked = sections.Select(s =>
        {
            // Rows are reordered within their own section, with the row index as the last key, so
            // equal ranks keep their order.
            var rows = s.Rows.Select((r, i) => (r, i)).OrderBy(x => Rank(x.r, x.i)).Select(x => x.r).ToList();
            return new CommandSection(s.Title, rows);
        }).ToList();
        // Sections are then ordered by the rank of their new first row, with the section index
        // breaking ties. An empty section ranks 4 and sinks to the end.
        return ranked.Select((s, i) => (s, i)).OrderBy(x => Rank(x.s.Rows.FirstOrDefault(), x.i)).Select(x => x.s).ToList();
    }

    /// <summary>
    /// What picking this row should do in the composer: send it, hand off to a
    /// sheet or drawer picker, or insert <c>/command</c> for the user to finish.
    /// </summary>
    public static PickAction PickActionFor(CommandRow row, CommandsCatalog? catalog)
    {
        // Skill rows insert their text for the user to finish.
        if (row.Skill) return PickAction.Insert;
        var surface = Resolve(row.Command, catalog)?.Surface;
        // Only the model picker has its own action. Other pickers, such as the session picker
        // behind "/resume", insert the command.
        if (surface is SlashSurface.Picker { Name: "model" }) return PickAction.Models;
        if (surface is SlashSurface.Picker) return PickAction.Insert;
        // A command taking arguments, such as "/title", inserts; the rest, such as "/stop", are
        // sent at once.
        if (ArgumentMode(row.Command, catalog) != null) return PickAction.Insert;
        return PickAction.Send;
    }

    /// <summary>Destructive commands that want a confirm before sending.</summary>
    public static PickConfirmation? Confirmation(string command, bool yoloOn) => BareName(command) switch
    {
        "yolo" when !yoloOn => new PickConfirmation(
            "Turn On YOLO?",
            "Dangerous commands will run without asking you first, until you run /yolo again.",
            "Turn On"),
        "pause" => new PickConfirmation("Pause All Work?", "New work stops until it’s resumed.", "Pause"),
        "undo" => new PickConfirmation("Undo the Last Turn?", "Your last message and its reply are taken back, so you can prompt again.", "Undo"),
        _ => null,
    };

    /// <summary>
    /// Each entry gives name, description, surface and optional aliases, then a hidden flag and an
    /// argument mode; "/model" passes true for hidden. Names key SpecByName and aliases key
    /// AliasToCanonical. Both must be lowercase with their slash to match Normalize output.
    /// </summary>
    public static readonly SlashSpec[] LocalSpecs =
    {
        new("/new", "Start a new chat", new SlashSurface.Action("new"), new[] { "/reset", "/clear" }),
        new("/stop", "Stop the active turn and background processes", new SlashSurface.Action("stop")),
        new("/branch", "Branch the latest message into a new chat", new SlashSurface.Action("branch"), new[] { "/fork" }),
        new("/yolo", "Toggle YOLO — auto-approve dangerous commands", new SlashSurface.Action("yolo")),
        new("/reasoning", "Reasoning effort or display [<level> [--global]|show|hide|full|clamp]", new SlashSurface.Action("reasoning"), ArgumentMode: "options"),
        new("/wake", "Control the desktop wake-word listener [on|off|status]", new SlashSurface.Action("wake"), ArgumentMode: "options"),
        new("/handoff", "Hand off this session to a messaging platform", new SlashSurface.Action("handoff"), ArgumentMode: "options"),
        new("/profile", "Switch the active Taltedex profile", new SlashSurface.Action("profile")),
        new("/skin", "Switch desktop theme or cycle to the next one", new SlashSurface.Action("skin"), ArgumentMode: "options"),
        new("/title", "Rename the current session", new SlashSurface.Action("title"), ArgumentMode: "text"),
        new("/help", "Show desktop slash commands", new SlashSurface.Action("help"), new[] { "/commands" }),
        new("/browser", "Manage browser CDP connection [connect|disconnect|status] (local gateway only)", new SlashSurface.Action("browser"), ArgumentMode: "options"),
        new("/journey", "Open the memory graph — skills + memories over time", new SlashSurface.Action("journey"), new[] { "/learning", "/memory-graph" }),
        new("/model", "Switch the model for this session", new SlashSurface.Picker("model"), null, true),
        new("/resume", "Resume a saved session", new SlashSurface.Picker("session"), new[] { "/sessions", "/switch" }, ArgumentMode: "mixed"),
        new("/compress", "Compress this conversation context", new SlashSurface.Action("compress"), new[] { "/compact" }, ArgumentMode: "text"),
        new("/btw", "Ask a side question about this conversation without interrupting it", new SlashSurface.Action("btw"), ArgumentMode: "text"),
        new("/bg", "Run a prompt in a background session", new SlashSurface.Action("background"), new[] { "/background" }, ArgumentMode: "text"),
        new("/pet", "Toggle or adopt a petdex mascot (/pet, /pet list, /pet boba)", new SlashSurface.Action("pet"), ArgumentMode: "options"),
        new("/hatch", "Generate a new pet (opens the pet generator)", new SlashSurface.Action("hatch"), new[] { "/generate-pet" }),
        new("/save", "Save the current transcript to JSON", new SlashSurface.Rpc("session.save")),
        new("/status", "Show current session status", new SlashSurface.Rpc("session.status")),
    };

    /// <summary>
    /// Static fields initialize in textual order, so these tables must stay below LocalSpecs. When
    /// names repeat, the first spec is kept.
    /// </summary>
    static readonly Dictionary<string, SlashSpec> SpecByName =
        LocalSpecs.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());
    /// <summary>
    /// ToDictionary throws on a repeated alias, which would fail the type initializer and every use
    /// of the class. Each alias must be unique across LocalSpecs.
    /// </summary>
    static readonly Dictionary<string, string> AliasToCanonical =
        LocalSpecs.SelectMany(s => (s.Aliases ?? Array.Empty<string>()).Select(a => (Alias: a, s.Name)))
            .ToDictionary(p => p.Alias, p => p.Name);
    /// <summary>
    /// Desktop values that make a catalog-only command Unavailable. UnavailableMessage words each
    /// one, "terminal" through its default case.
    /// </summary>
    static readonly HashSet<string> UnavailableReasons = new() { "advanced", "composer-voice", "messaging", "settings", "terminal" };
    /// <summary>
    /// Argument modes accepted from catalog metadata; any other value is treated as no mode.
    /// </summary>
    static readonly HashSet<string> ArgumentModes = new() { "options", "text", "mixed" };

    /// <summary>Desktop descriptions for the palette, keyed by canonical name.</summary>
    public static readonly Dictionary<string, string> CommandDescriptions = new()
    {
        ["/help"] = "Show desktop slash commands",
        ["/clear"] = "start a new session",
        ["/resume"] = "Resume a saved session",
        ["/details"] = "control transcript detail level",
        ["/copy"] = "copy selection or last assistant message",
        ["/quit"] = "exit taltedex",
        ["/start"] = "Acknowledge platform start pings without a reply",
        ["/new"] = "Start a new chat",
        ["/topic"] = "Enable or inspect Telegram DM topic sessions",
        ["/save"] = "Save the current transcript to JSON",
        ["/retry"] = "Retry the last message (resend to agent)",
        ["/prompt"] = "Compose your next prompt in $EDITOR (markdown), then send it",
        ["/undo"] = "Back up N user turns and re-prompt (default 1)",
        ["/title"] = "Rename the current session",
        ["/handoff"] = "Hand off this session to a messaging platform",
        ["/branch"] = "Branch the latest message into a new chat",
        ["/worktree"] = "Show, list, create, or prune isolated git worktrees",
        ["/compress"] = "Compress this conversation context",
        ["/rollback"] = "List or restore filesystem checkpoints (restores keep your hand-edits; --all overrides)",
        ["/export"] = "Export a profile (config, skills, theme) to a shareable archive",
        ["/import"] = "Import a shared profile archive as a new profile",
        ["/stop"] = "Stop the active turn and background processes",
        ["/pause"] = "Pause new work globally (emergency stop); '/pause off' resumes",
        ["/bg"] = "Run a prompt in a separate background session",
        ["/btw"] = "Ask a side question about this conversation without interrupting it",
        ["/agents"] = "Show active agents and running tasks",
        ["/journey"] = "Open the memory graph — skills + memories over time",
        ["/queue"] = "Queue a prompt for the next turn, or list/edit/rm/move/clear queued prompts",
        ["/steer"] = "Inject a message after the next tool call without interrupting",
        ["/goal"] = "Set a standing goal Taltedex works on across turns until achieved",
        ["/heartbeat"] = "Set a recurring prompt that re-enters this session when idle",
        ["/refine"] = "Review this conversation now and save lessons to memory/skills",
        ["/review"] = "Spawn an independent subagent to review the work just discussed (PR, code, docs)",
        ["/loop"] = "Re-run a prompt on a recurring interval in this session",
        ["/plan"] = "Write a markdown implementation plan to .taltedex/plans/ without executing anything",
        ["/moa"] = "Run one prompt through the default Mixture of Agents preset, then restore your model",
        ["/subgoal"] = "Add or manage extra criteria on the active goal",
        ["/status"] = "Show current session status",
        ["/egress"] = "Show Docker egress proxy status",
        ["/context"] = "Show detailed context window view with usage gauge, category breakdown, compression stats, and throughput",
        ["/whoami"] = "Show your slash command access (admin / user)",
        ["/profile"] = "Switch the active Taltedex profile",
        ["/codex-runtime"] = "Toggle codex app-server runtime for OpenAI/Codex models",
        ["/personality"] = "Set a predefined personality",
        ["/battery"] = "Toggle a color-coded battery indicator in the status bar",
        ["/timestamps"] = "Toggle [HH:MM] timestamps on messages and /history",
        ["/diff"] = "Show git changes in the working directory",
        ["/focus"] = "Toggle focus view — show only your prompt and the final response",
        ["/yolo"] = "Toggle YOLO — auto-approve dangerous commands",
        ["/approvals"] = "Show or set the persistent dangerous-command approval mode",
        ["/reasoning"] = "Reasoning effort or display [<level> [--global]|show|hide|full|clamp]",
        ["/skin"] = "Switch desktop theme or cycle to the next one",
        ["/wake"] = "Control the desktop wake-word listener [on|off|status]",
        ["/tools"] = "Manage tools: /tools [list|disable|enable] [name...]",
        ["/memory"] = "Review pending memory writes / toggle the approval gate",
        ["/bundles"] = "List skill bundles (aliases /<name> for multiple skills)",
        ["/pet"] = "Toggle or adopt a petdex mascot (/pet, /pet list, /pet boba)",
        ["/hatch"] = "Generate a new pet (opens the pet generator)",
        ["/learn"] = "Learn a reusable skill from anything you describe (dirs, URLs, this chat, notes)",
        ["/init"] = "Generate or update AGENTS.md project instructions from a repo scan",
        ["/suggestions"] = "Review suggested automations (accept/dismiss)",
        ["/blueprint"] = "Set up an automation from a blueprint template",
        ["/browser"] = "Manage browser CDP connection [connect|disconnect|status] (local gateway only)",
        ["/palette"] = "Open the fuzzy command palette (also Ctrl+P)",
        ["/usage"] = "Show token usage and rate limits; `reset` redeems a banked Codex limit reset",
        ["/subscription"] = "View your Quavavan plan and change it in the browser",
        ["/topup"] = "Show your Quavavan balance and manage billing on the portal",
        ["/platform"] = "Pause, resume, or list a failing gateway platform",
        ["/version"] = "Show Taltedex Agent version",
        ["/debug"] = "Upload debug report (system info + logs) and get shareable links",
        ["/model"] = "Switch the model for this session",
    };

    /// <summary>
    /// Matches a trailing "(usage: ...)" together with its leading whitespace; Singleline lets the
    /// usage text span lines.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex UsageSuffix = new(@"\s+\(usage:\s+(.+)\)$", System.Text.RegularExpressions.RegexOptions.Singleline);
}
