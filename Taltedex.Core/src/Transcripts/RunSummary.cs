using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// One row of the transcript's plain-language voicing ("✍️ Write
/// service.py"). <see cref="Emoji"/> is the leading tool emoji; <see cref="Text"/>
/// the wordified call. For terminal/code rows <see cref="Code"/> carries the runnable
/// script.
public sealed record ToolLine(string Emoji, string Text, string? Code = null)
{
    /// Status text for an inline tool row. When there is code, its first non-empty
    /// line stands in for the text.
    public string StatusWords =>
        Code?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { } first
            ? $"{Emoji} {first.Trim()}"
            : $"{Emoji} {Text}";
    public string CopyText => Code is null ? $"{Emoji} {Text}" : $"{Emoji} {Text}\n{Code}";
}

/// Renders a turn's tool group as ONE step line rather than a row per call.
///
/// • Past-tense Category verbs for a finished turn, gerunds for a running one.
/// • Edits dedupe by path ("2 files"); a clause about one thing names its target
///   instead of counting.
/// • Skill loads and plain-labelled calls keep their own wording.
/// • Failed calls are counted at the end.
public static class RunSummary
{
    /// <summary>
    /// The numeric values double as indexes into Past, Present and Nouns, so a new member needs an
    /// entry at the same position in all three arrays.
    /// </summary>
    public enum Category
    {
        Edit = 0,
        Explore = 1,
        Search = 2,
        Read = 3,
        Browse = 4,
        Interact = 5,
        Analyze = 6,
        Run = 7,
        Delegate = 8,
        Other = 9
    }

    /// <summary>
    /// Indexed by (int)Category, so the order must follow the enum exactly; GlyphFor also matches
    /// on some of these words.
    /// </summary>
    private static readonly string[] Past = ["Edited", "Explored", "Searched", "Read", "Opened", "Performed", "Analyzed", "Ran", "Delegated", "Used"];
    private static readonly string[] Present = ["Editing", "Exploring", "Searching", "Reading", "Opening", "Performing", "Analyzing", "Running", "Delegating", "Using"];
    private static readonly (string One, string Many)[] Nouns =
    [
        ("file", "files"), ("file", "files"), ("query", "queries"),
        ("page", "pages"), ("page", "pages"), ("browser action", "browser actions"),
        ("image", "images"), ("command", "commands"), ("task", "tasks"), ("tool", "tools"),
    ];

    // Every tool that creates or edits a file. Legacy edit_file names are kept
    // for older transcripts.
    public static readonly HashSet<string> FileEditTools = ["edit_file", "patch", "write_file"];

    // Tools whose row is meaningful as themselves.
    public static readonly HashSet<string> CardTools = ["clarify", "delegate_task", "image_generate", "manage_catalog", "manage_connections"];
    // Tools that surface through their own chrome (message reactions, the todo
    // list) — kept out of the summary and out of live voicing.
    public static readonly HashSet<string> SilentTools = ["react_to_message", "todo", "todo_list"];

    private static readonly Regex UrlRx =
        new(@"https?://[^\s'""<>)\]]+", RegexOptions.IgnoreCase);

    // Shell words that compose without being the answer — state management, noop
    // boundaries. Matched on a segment's command head (basename, past VAR=value).
    private static readonly HashSet<string> SilentHeads = ["cd", "pushd", "popd", "export", "set",
        "unset", "source", ".", "true", "false", ":"];
    // Pure filters — a pipe into one of these is cut off the segment.
    private static readonly HashSet<string> PipeTailHeads = ["head", "tail", "wc", "sort", "uniq"];

    private static readonly Regex AssignmentWord = new(@"^[A-Za-z_]\w*=");
    // A redirect names a file, not the command's answer.
    private static readonly Regex Redirect = new(@"^\d*(?:>>?|<)$");
    private static readonly Regex DupRedirect = new(@"^\d*(?:>&|<&)\d+$");
    // A pure boundary echo is a delimiter, not the answer.
    private static readonly Regex BoundaryEcho = new(@"-{2,}|_exit=|(?:^|\s|=)\$[?{]|PIPESTATUS");

    public static bool IsFileEdit(string name) => FileEditTools.Contains(name);
    public static bool StandsAlone(string name) => FileEditTools.Contains(name) || CardTools.Contains(name);
    public static bool IsSilent(string name) => SilentTools.Contains(name);
    /// A call to drop from the voiced rows entirely. A silent tool's success is
    /// invisible by design; its FAILURE is not.
    public static bool Hidden(ToolCall c) => IsSilent(c.Name) && c.State != ToolState.Failed;

    public static Category CategoryOf(string name)
    {
        if (IsFileEdit(name))
            return Category.Edit;
        return name switch
        {
            "web_search" or "session_search_recall" => Category.Search,
            "web_extract" => Category.Read,
            "browser_navigate" => Category.Browse,
            _ when name.StartsWith("browser_") => Category.Interact,
            "vision_analyze" => Category.Analyze,
            "execute_code" or "terminal" => Category.Run,
            "delegate_task" => Category.Delegate,
            "search_files" or "list_files" or "read_file" => Category.Explore,
            _ => Category.Other,
        };
    }

    /// A turn's calls to a line for the voiced workflow. `live` picks gerunds for
    /// the running call's category; everything else gets the past tense.
    public static string Summarize(IReadOnlyList<ToolCall> tools, bool live)
    {
        // works from the running call while live
        var liveTool = live
            ? tools.FirstOrDefault(t => t.State == ToolState.Running) ?? tools.LastOrDefault()
            : null;
        // Null outside a live turn, so no clause takes a gerund. In a live turn with nothing
        // running, the last call's category is treated as live.
        var liveCategory = liveTool is null ? (Category?)null : CategoryOf(liveTool.Name);

        var parts = new List<object>(); // string literal, or a Category to be rendered in order
        var groups = new Dictionary<Category, List<ToolCall>>();
        foreach (var tool in tools)
        {
            // A skill load/list call reads as its own line.
            if (SkillTitle(tool, live) is { } skillLine) { parts.Add(skillLine); continue; }
            // A call that did not fail and has a plain-language label keeps it,
            // ahead of the category grouping.
            if (tool.State != ToolState.Failed
                && ToolWords.PlainLabel(tool.Name, ToolArgs.Of(tool), tool.ArgsText ?? "") is { } readable) { parts.Add(readable); continue; }
            var cat = CategoryOf(tool.Name);
            // Only a category's first call adds it to parts. Later calls join its bucket, so each
            // category gives one clause at the position of its first call, between any labelled or
            // skill lines.
            if (!groups.TryGetValue(cat, out var bucket))
                parts.Add(cat); // first occurrence fixes the order
            // On a first occurrence bucket is still null from TryGetValue, so a new list is made
            // and stored before the add.
            groups[cat] = bucket = groups.GetValueOrDefault(cat) ?? [];
            bucket.Add(tool);
        }

        // Every Category in parts was put into groups in the same pass, so the lookup always finds
        // it.
        var clauses = parts.Select(s =>
            s is string line ? line : Clause((Category)s, groups[(Category)s], (Category)s == liveCategory)).ToList();
        var failed = tools.Count(t => t.State == ToolState.Failed);
        if (failed > 0)
            clauses.Add($"{failed} tool call{(failed == 1 ? "" : "s")} failed");
        // Later clauses start lower-case so the line reads as one sentence, e.g. "Edited 2 files,
        // ran 3 commands, 1 tool call failed".
        return string.Join(", ", clauses.Select((c, i) => i == 0 ? c : LowerFirst(c)));
    }

    private static string Clause(Category cat, List<ToolCall> tools, bool live)
    {
        var verb = live ? Present[(int)cat] : Past[(int)cat];
        // Several edits to one path count once. For other categories, web_extract counts each URL
        // and every other call counts one.
        var count = cat == Category.Edit ? UniqueEditCount(tools) : tools.Sum(UnitCount);
        // A target only reads when the clause is about ONE thing — otherwise the
        // target competes with the count for the same slot.
        var target = count == 1 && cat != Category.Interact ? ToolTarget(tools[0]) : "";
        // A finished shell run reads by its count rather than its command.
        if (target.Length > 0 && (live || cat != Category.Run))
            return $"{verb} {target}";
        var (one, many) = Nouns[(int)cat];
        return $"{verb} {count} {(count == 1 ? one : many)}";
    }

    /// web_extract takes a list; packing N pages into one args string used to
    /// read as a single page. Other tools have no list shape, so one.
    private static int UnitCount(ToolCall tool)
    {
        if (tool.Name != "web_extract")
            return 1;
        // A missing or empty urls array still counts as one page.
        return ToolArgs.Of(tool).TryGetValue("urls", out var u) && u is JsonArray { Count: > 0 } a
            ? a.Count : 1;
    }

    /// Edits are keyed by path. An edit whose path can't be found still counts —
    /// keyed apart so it can't hide behind "".
    private static int UniqueEditCount(List<ToolCall> tools)
    {
        var paths = new HashSet<string>();
        for (var i = 0; i < tools.Count; i++)
        {
            var args = ToolArgs.Of(tools[i]);
            var path = ToolArgs.FirstString(args, ["path", "file_path", "file", "filepath", "target_file"]);
            // A pathless edit gets a key from its index, so two edits with no path count as 2, not
            // 1.
            paths.Add(path.Length == 0 ? $"|{i}" : path);
        }
        return paths.Count;
    }

    /// The one piece of a call worth naming beside the clause: a file's basename,
    /// a shell command summarized, a search query, a URL's host. "" when none of
    /// those is there — the word is clear enough on its own.
    private static string ToolTarget(ToolCall tool)
    {
        var args = ToolArgs.Of(tool);
        switch (CategoryOf(tool.Name))
        {
            case Category.Run:
                return SummarizeShellCommand(ToolWords.ScriptTitleSource(
                    ToolArgs.FirstString(args, ["command", "code"])));
            case Category.Search:
                return ToolArgs.FirstString(args, ["query", "search_term"]) is { Length: > 0 } q
                    ? $"“{CompactPreview(q, 48)}”" : "";
            // A JsonNode can belong to only one parent, so each value is cloned before it goes
            // into the new object.
            case Category.Read or Category.Browse:
                // The page is the first URL found anywhere in the args.
                return Hostname(FindFirstUrl(new JsonObject(args.Select(kv =>
                    KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())))));
            default:
                var path = ToolArgs.FirstString(args, ["path", "file", "filepath"]);
                return path.Length > 0 ? FileBasename(path) : ToolArgs.FirstString(args, ["query", "url"]);
        }
    }

    /// Line for a skill load/list call: failed, unavailable (a call left
    /// running with no summary outside a live turn), active, or done — with the
    /// skill name and resource appended when given.
    private static string? SkillTitle(ToolCall tool, bool live)
    {
        if (tool.Name is not ("skill_view" or "skills_list")) return null;
        var args = ToolArgs.Of(tool);
        var failed = tool.State == ToolState.Failed;
        var active = live && tool.State == ToolState.Running;
        // Only possible outside a live turn, because in a live turn every running call is active.
        var unknown = !active && tool.Summary is null && tool.State == ToolState.Running;
        var file = ToolArgs.FirstString(args, ["file_path"]);
        var name = ToolArgs.FirstString(args, ["name"]);
        // Empty parts are dropped, e.g. name "pdf" with no file gives "pdf", and both give "pdf →
        // forms.md".
        var detail = string.Join(" → ", new[] { name, file }.Where(s => s.Length > 0));
        var words = tool.Name == "skills_list"
            ? (Active: "Listing skills", Done: "Listed skills", Failed: "Failed to list skills")
            : file.Length > 0
            ? (Active: "Reading skill resource", Done: "Read skill resource", Failed: "Failed to read skill resource")
            : (Active: "Loading skill", Done: "Loaded skill", Failed: "Failed to load skill");
        // Failure wins over unavailable, which wins over active; anything else reads as done.
        var summary = failed ? words.Failed : unknown ? "Skill result unavailable" : active ? words.Active : words.Done;
        return detail.Length == 0 ? summary : $"{summary}: {detail}";
    }

    /// Whitespace-collapsed, clipped with an ellipsis.
    public static string CompactPreview(string value, int max)
    {
        // A null separator splits on any whitespace, so tabs and newlines collapse to single
        // spaces.
        var collapsed = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The result is at most max characters: a 60-character query at max 48 keeps 47 and adds
        // "…". max must be at least 1 or the range throws.
        return collapsed.Length <= max ? collapsed : collapsed[..(max - 1)] + "…";
    }

    /// Last path component by / or \, trailing "/" ignored. A pure-separator
    /// path has none, and passes through whole.
    public static string FileBasename(string path)
    {
        // Only spaces are trimmed. For example, "C:\src\app\" gives "app", and "/" has no
        // component, so it is returned as is.
        var trimmed = path.Replace('\\', '/').Trim(' ');
        return trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? trimmed;
    }

    /// First http(s) URL anywhere in a parsed arg value, depth-first and
    /// key-sorted when walking objects.
    public static string FindFirstUrl(JsonNode? value)
    {
        switch (value)
        {
            case JsonValue v when v.TryGetValue<string>(out var s):
                var match = UrlRx.Match(s);
                return match.Success ? match.Value : "";
            case JsonArray arr:
                return arr.Select(FindFirstUrl).FirstOrDefault(f => f.Length > 0) ?? "";
            case JsonObject obj:
                return obj.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                          .Select(kv => FindFirstUrl(kv.Value))
                          .FirstOrDefault(f => f.Length > 0) ?? "";
            default:
                return "";
        }
    }

    /// Host plus a non-empty path; the raw value when it isn't a real URL.
    public static string Hostname(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return value;
        var path = uri.AbsolutePath;
        return uri.Host + (path.Length == 0 || path == "/" ? "" : path);
    }

    private static string LowerFirst(string s) =>
        s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// Summarize a shell command for a headline: the first meaningful segment,
    /// plus a count of the others.
    public static string SummarizeShellCommand(string raw)
    {
        var text = raw.Trim();
        if (text.Length == 0)
            return "";
        var parts = SplitCompound(text);
        if (parts.Count <= 1)
        {
            // This uses the whole text, not parts[0]. If cleaning leaves nothing, such as ">
            // out.log", the raw command is shown.
            var single = CleanSegment(text);
            return single.Length > 0 ? single : text;
        }

        // Cleaning comes first, so HeadWord sees the command without its redirects.
        var spine = parts.Select(CleanSegment).Where(s => s.Length > 0
            && !SilentHeads.Contains(HeadWord(s))
            && !IsBoundaryEcho(s)).ToList();
        // When every segment is bookkeeping, as in "cd app && export A=1", the raw command is more
        // useful than nothing.
        if (spine.Count == 0)
            return text;
        if (spine.Count == 1)
            return spine[0];
        // "cd app && npm ci && npm test" gives "npm ci + 1 command".
        return $"{spine[0]} + {spine.Count - 1} {(spine.Count == 2 ? "command" : "commands")}";
    }

    private static string Basename(string head)
    {
        // A path ending in "/" has an empty last piece, so the whole word is kept.
        var tail = head.Split('/').Last();
        return tail.Length == 0 ? head : tail;
    }

    /// Split on unquoted `&&` `||` `;` and newline. Quote-aware so a
    /// separator inside a quoted string never splits.
    private static List<string> SplitCompound(string input)
    {
        var parts = new List<string>();
        var buf = new System.Text.StringBuilder();
        char? quote = null;
        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            if (quote is { } q)
            {
                buf.Append(ch);
                // Inside a quote, separators are plain text. An unclosed quote keeps the rest of
                // the input in one segment.
                if (ch == q && (i == 0 || input[i - 1] != '\\'))
                    quote = null;
                continue;
            }
            if (ch is '"' or '\'')
            { quote = ch; buf.Append(ch); continue; }
            // The two-character operators are tested first. A single | or & stays in the segment,
            // so pipes reach StripPipeTail.
            if (i + 1 < input.Length)
            {
                if (ch is '&' && input[i + 1] is '&' || ch is '|' && input[i + 1] is '|')
                { parts.Add(buf.ToString()); buf.Clear(); i++; continue; }
            }
            if (ch is '\n' or ';')
            { parts.Add(buf.ToString()); buf.Clear(); continue; }
            buf.Append(ch);
        }
        parts.Add(buf.ToString());
        // Blank segments, such as one after a trailing ";", are dropped after the pipe tail is
        // cut.
        return parts.Select(s => StripPipeTail(s.Trim())).Where(s => s.Length > 0).ToList();
    }

    /// Quote-aware word split: `"a b"` is one word.
    private static List<string> SplitWords(string segment)
    {
        var words = new List<string>();
        var buf = new System.Text.StringBuilder();
        char? quote = null;
        foreach (var (ch, i) in segment.Select((c, i) => (c, i)))
        {
            if (quote is { } q)
            {
                buf.Append(ch);
                if (ch == q && (i == 0 || segment[i - 1] != '\\'))
                    quote = null;
                continue;
            }
            if (ch is '"' or '\'') { quote = ch; buf.Append(ch); continue; }
            if (char.IsWhiteSpace(ch))
            {
                if (buf.Length > 0)
                {
                    words.Add(buf.ToString());
                    buf.Clear();
                }
                continue;
            }
            buf.Append(ch);
        }
        if (buf.Length > 0)
            words.Add(buf.ToString());
        return words;
    }

    /// The segment's actual command: past VAR=value assignment words. Basenamed,
    /// so `/usr/bin/head` is `head`.
    private static string HeadWord(string segment)
    {
        var words = SplitWords(segment);
        var i = 0;
        // "FOO=1 /usr/bin/cd x" gives "cd". A segment made only of assignments gives "".
        while (i < words.Count && AssignmentWord.IsMatch(words[i]))
            i++;
        return Basename(i < words.Count ? words[i] : "");
    }

    /// Cut a segment at an unquoted pipe into a pure filter, so `clear && cat f |
    /// head -20` describes `cat f`.
    private static string StripPipeTail(string segment)
    {
        var words = SplitWords(segment);
        var kept = new List<string>();
        for (var i = 0; i < words.Count; i++)
        {
            // Only a "|" standing as its own word counts. Everything after it is dropped, so "cat
            // f | sort | grep x" gives "cat f".
            if (words[i] == "|" && i + 1 < words.Count && PipeTailHeads.Contains(Basename(words[i + 1])))
                break;
            kept.Add(words[i]);
        }
        return string.Join(" ", kept).Trim(' ');
    }

    /// A segment minus its redirects and their targets, so
    /// `cargo test --lib > /tmp/out.log` reads as `cargo test --lib`.
    private static string CleanSegment(string segment)
    {
        var words = SplitWords(segment);
        var kept = new List<string>();
        for (var i = 0; i < words.Count; i++)
        {
            // Only a separate operator word matches, and it takes the next word as its target: "2>
            // err.log" goes, but ">out.log" stays.
            if (Redirect.IsMatch(words[i]))
            {
                i++; // its target
                continue;
            }
            if (DupRedirect.IsMatch(words[i])) continue; // fd dup names no file
            kept.Add(words[i]);
        }
        return string.Join(" ", kept).Trim(' ');
    }

    /// True when the segment's command head is `echo` and its content is a
    /// boundary marker (dashes, _exit=, $? / ${, PIPESTATUS) — a delimiter, not the answer.
    private static bool IsBoundaryEcho(string segment)
    {
        var words = SplitWords(segment);
        // The first word must be echo itself. A leading assignment word means it is not treated as
        // a boundary echo.
        if (Basename(words.FirstOrDefault() ?? "") != "echo") return false;
        var content = string.Join(" ", words.Skip(1));
        return BoundaryEcho.IsMatch(content);
    }

    /// The glyph for a summary line — one mapping, shared by the card's collapsed
    /// header and its expanded steps.
    public static StepGlyph GlyphFor(string summary)
    {
        // Keep these prefixes in step with Past and Present. Any clause that starts with the same
        // word gets the same glyph, including a plain label.
        if (summary.StartsWith("Edited") || summary.StartsWith("Editing")) return StepGlyph.File;
        if (summary.StartsWith("Explored") || summary.StartsWith("Exploring")) return StepGlyph.Explore;
        if (summary.StartsWith("Ran") || summary.StartsWith("Running")) return StepGlyph.Terminal;
        return StepGlyph.Other;
    }
}
