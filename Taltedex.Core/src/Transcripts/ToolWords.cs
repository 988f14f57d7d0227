/*
 * Produces short readable wording for tool rows in a transcript. It builds size labels and per-row
 * notes from output, plain labels for tool_describe and process-management calls, and cleaned-up
 * text and titles for failed tools. It also reduces a shell command to a title source by
 * collapsing heredoc bodies and dropping setup lines. Regex fields sit next to the method that
 * uses them. Plain is shared by the error helpers to spot lines that only repeat the summary.
 */
using System.Text.Json;
using Taltedex.Core.Model;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

public static class ToolWords
{
    /// <summary>
    /// Uses decimal steps of 1000 and stops at GB. 1536 gives "1.5 KB output", 2000 gives "2 KB
    /// output", 12345 gives "12 KB output", and 5e12 gives "5000 GB output". Negative, NaN or
    /// infinite input gives "".
    /// </summary>
    public static string ByteCountLabel(double bytes, string what = "output")
    {
        if (!double.IsFinite(bytes) || bytes < 0) return "";
        string[] units = ["bytes", "KB", "MB", "GB"];
        double n = bytes;
        int unit = 0;
        while (n >= 1000 && unit < units.Length - 1)
        {
            n /= 1000;
            unit++;
        }
        string val;
        if (unit == 0)
        {
            val = ((long)Math.Round(n, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (n < 10)
        {
            // One decimal below 10 with a trailing ".0" removed, so 9.96 renders "10.0" and then
            // "10".
            string one = n.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            val = one.EndsWith(".0") ? one[..^2] : one;
        }
        else
        {
            val = ((long)Math.Round(n, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return $"{val} {units[unit]} {what}";
    }

    /// <summary>
    /// Reports stderr only when stdout is empty or null and stderr has at least 1000 bytes, for
    /// example "2.5 KB error output". A stdout under 1000 bytes gives null.
    /// </summary>
    public static string? OutputSize(string? stdout, string? stderr)
    {
        int outN = Utf8(stdout);
        int errN = Utf8(stderr);
        if (outN == 0 && errN >= 1000) return ByteCountLabel(errN, "error output");
        if (outN >= 1000) return ByteCountLabel(outN, "output");
        return null;
    }

    private static int Utf8(string? s) => s is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(s);

    public static string? RowNote(
        string? name,
        string? stdout,
        string? stderr,
        string? detail,
        double? bytes,
        bool failed)
    {
        // Failed rows never get a note.
        if (failed) return null;
        if (name == "terminal")
        {
            string? line = OneLineOutput(stdout);
            // A terminal row shows short single-line output verbatim, up to 24 characters, unless
            // it starts like JSON.
            if (line is not null && line.Length <= 24 && !LooksLikeJson(line))
                return line;
        }
        if (bytes is { } b && b >= 1000) return ByteCountLabel(b);
        // Detail is measured only when stdout is null, not when it is empty.
        return OutputSize(stdout ?? detail, stderr);
    }

    public static bool LooksLikeJson(string line)
    {
        string t = line.TrimStart(' ', '\t');
        // Checks only the first character after leading spaces and tabs, so "[ok] done" also
        // counts as JSON.
        return t.Length > 0 && (t[0] == '{' || t[0] == '[');
    }

    // MARK: - Names

    private static readonly Regex McpPrefix = new(@"^mcp__([^_]+(?:_[^_]+)*)__");
    /// <summary>
    /// A connector prefix is removed with its middle segment, while McpPrefix keeps the server name
    /// as the first word.
    /// </summary>
    private static readonly Regex ConnectorPrefix = new(@"^connectors__[^_]+__");
    private static readonly Regex Underscores = new(@"[_-]+");

    /// <summary>
    /// "mcp__github_tools__create_issue" becomes "github_tools create_issue" and then "github tools
    /// create issue". Each run of underscores or hyphens becomes one space.
    /// </summary>
    public static string Words(string name)
    {
        string s = McpPrefix.Replace(name, "$1 ", 1);
        s = ConnectorPrefix.Replace(s, "", 1);
        s = Underscores.Replace(s, " ");
        return s.Trim();
    }

    /// <summary>
    /// Keys are lowercase because PlainLabel lowercases the action before lookup. Several actions
    /// share one sentence.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Process =
        new Dictionary<string, string>
        {
            ["log"] = "Checked a background process’s log",
            ["kill"] = "Stopped a background process",
            ["stop"] = "Stopped a background process",
            ["poll"] = "Checked a background process",
            ["status"] = "Checked a background process",
            ["wait"] = "Waited for a background process",
            ["list"] = "Listed background processes",
            ["write"] = "Sent input to a background process",
            ["submit"] = "Sent input to a background process",
            ["input"] = "Sent input to a background process",
            ["close"] = "Closed a background process’s input",
            ["handoff"] = "Handed off a background process",
            ["spawn"] = "Started a background process",
            ["start"] = "Started a background process",
        };

    /// <summary>
    /// Returns null for every other tool name so the caller can choose its own label. The name is
    /// trimmed but compared case-sensitively.
    /// </summary>
    public static string? PlainLabel(
        string name,
        IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode?> args,
        string preview = "")
    {
        string tool = name.Trim();
        if (tool == "tool_describe")
        {
            List<string> names = DescribedNames(args);
            if (names.Count == 0) return "Checked how to use a tool";
            if (names.Count != 1) return $"Checked how to use {names.Count} tools";
            // ["web_search"] gives "Checked how to use web search". Two names give "Checked how to
            // use 2 tools".
            return "Checked how to use " + Words(names[0]);
        }

        if (tool == "process_manage" || tool == "process")
        {
            // When there is no "action" argument, the first word of the preview is used, so "kill
            // 123" maps to "Stopped a background process". An unknown word falls to the generic
            // sentence.
            string action = (ToolArgs.Str(args, "action") ?? preview.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").ToLowerInvariant();
            return Process.TryGetValue(action, out string? p) ? p : "Managed a background process";
        }

        return null;
    }

    /// <summary>
    /// The first key holding a non-null node wins even if it yields nothing, so "names": 5 gives an
    /// empty list even when "name" is set. Array elements for which J.AsString gives null are
    /// dropped, and so are blank names.
    /// </summary>
    internal static List<string> DescribedNames(IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode?> args)
    {
        System.Text.Json.Nodes.JsonNode? value = null;
        foreach (string key in new[] { "names", "name", "tool", "tools", "tool_name" })
        {
            if (args.TryGetValue(key, out var node) && node is not null)
            {
                value = node;
                break;
            }
        }

        List<string> names = value switch
        {
            System.Text.Json.Nodes.JsonArray arr => arr
                .Select(J.AsString)
                .Where(s => s is not null)
                .Select(s => s!)
                .ToList(),
            System.Text.Json.Nodes.JsonValue scalar when scalar.TryGetValue<string>(out string one) => [one],
            _ => [],
        };

        return names.Where(n => n.Trim().Length > 0).ToList();
    }

    // MARK: - Failed-tool copy

    private static readonly Regex StatusLine =
        new(@"^\s*(?:[-*•]\s*)?(?:error|success|ok|status|message|exit_?code)\s*:", RegexOptions.IgnoreCase);
    /// <summary>
    /// Unlike StatusLine, it leaves out error and message. FailedProse keeps those lines and strips
    /// only the key, while ToolErrorBody drops them.
    /// </summary>
    private static readonly Regex StatusOnly =
        new(@"^\s*(?:[-*•]\s*)?(?:success|ok|status|exit_?code)\s*:", RegexOptions.IgnoreCase);

    /// <summary>
    /// Removes backticks, asterisks and underscores, collapses whitespace and lowercases. A line
    /// that repeats the summary with other markup or case then compares equal.
    /// </summary>
    private static string Plain(string text)
    {
        string marks = Marks.Replace(text, "");
        return Spaces.Replace(marks, " ").Trim().ToLowerInvariant();
    }

    private static readonly Regex Marks = new(@"[`*_]");
    private static readonly Regex Spaces = new(@"\s+");

    /// <summary>
    /// Body "Error: timeout\nRetry later" with summary "Retry later" gives "". The status line and
    /// the repeated summary are both dropped.
    /// </summary>
    public static string ToolErrorBody(string summary, string body)
    {
        IEnumerable<string> keep = body
            .Split('\n')
            .Where(line => line.Trim().Length > 0
                && !StatusLine.IsMatch(line)
                && Plain(line) != Plain(summary));
        return string.Join("\n", keep).Trim();
    }

    private static readonly Regex AlreadyFailed =
        new(@"^(?:failed|couldn[’']t|could not|error)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// The match runs on the trimmed title, but the untrimmed title is returned. "Errors in build"
    /// has no word boundary after "error", so it becomes "Failed: Errors in build".
    /// </summary>
    public static string FailedToolTitle(string title)
    {
        string trimmed = title.Trim();
        return AlreadyFailed.IsMatch(trimmed) ? title : "Failed: " + title;
    }

    /// <summary>
    /// Strips an optional bullet and a leading "error:" or "message:" key, so only the message text
    /// remains.
    /// </summary>
    private static readonly Regex ErrorKey =
        new(@"^\s*(?:[-*•]\s*)?(?:error|message)\s*:\s*", RegexOptions.IgnoreCase);

    public static string FailedProse(string? errorText, string summary = "")
    {
        string raw = (errorText ?? "").Trim();
        // Empty or null input and filtered-out content all end in the same fallback sentence.
        if (raw.Length == 0) return "This step didn’t finish.";

        // For a JSON object, the first non-blank field among error, message, detail and stderr is
        // used. Text starting with '{' that J.Parse does not turn into an object goes on to line
        // filtering.
        if (raw.StartsWith('{') && J.Parse(raw) is System.Text.Json.Nodes.JsonObject obj)
        {
            foreach (string key in new[] { "error", "message", "detail", "stderr" })
            {
                string? v = J.Str(obj, key);
                if (v is not null && v.Trim().Length > 0) return v.Trim();
            }
            return "This step didn’t finish.";
        }

        IEnumerable<string> keep = raw
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => !StatusOnly.IsMatch(l))
            .Select(l => ErrorKey.Replace(l, "", 1))
            .Where(l => l.Trim().Length > 0 && Plain(l) != Plain(summary));
        // "status: 1\nerror: disk full" gives "disk full".
        string joined = string.Join("\n", keep).Trim();
        return joined.Length > 0 ? joined : "This step didn’t finish.";
    }

    // MARK: - Script titles

    public static string? OneLineOutput(string? stdout)
    {
        // Null for empty output, output over 120 characters, or output still multi-line after
        // trimming. RowNote narrows this further to 24.
        string? line = stdout?.Trim();
        if (string.IsNullOrEmpty(line) || line.Length > 120 || line.Contains('\n') || line.Contains('\r'))
            return null;
        return line;
    }

    /// <summary>
    /// The lookbehind rules out the here-string "&lt;&lt;&lt;". Group 1 marks "&lt;&lt;-", and
    /// group 2 requires any opening quote to match the closing one.
    /// </summary>
    private static readonly Regex Heredoc = new(@"(?<!<)<<(-?)\s*(['""]?)([A-Za-z_][\w-]*)\2");
    private static readonly Regex Assignment = new(@"^[A-Za-z_]\w*=");
    private static readonly Regex LeadingTabs = new(@"^\t+");

    /// <summary>
    /// Uses the default ordinal comparer, so case must match exactly, as with "Rscript".
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Interpreters = new()
    {
        "python", "python3", "python2", "node", "bash", "sh", "zsh", "ruby", "perl",
        "php", "osascript", "deno", "bun", "lua", "Rscript", "swift", "sqlite3",
        "psql", "mysql", "jq",
    };

    /// <summary>
    /// Replaces each heredoc with its command line, dropping the body and end marker. "python3 -
    /// &lt;&lt;'EOF'\nprint(1)\nEOF\necho done" becomes "python3 script\necho done". An end marker
    /// that never appears drops all remaining lines.
    /// </summary>
    public static string CollapseHeredocs(string text)
    {
        if (!Heredoc.IsMatch(text)) return text;
        var outLines = new List<string>();
        string? end = null;
        bool stripTabs = false;

        foreach (string line in text.Split('\n'))
        {
            if (end is not null)
            {
                // With "<<-", leading tabs are removed before the line is compared to the
                // delimiter.
                string probe = stripTabs ? LeadingTabs.Replace(line, "") : line;
                if (probe.Trim([' ', '\t']) == end) end = null;
                continue;
            }

            Match match = Heredoc.Match(line);
            if (!match.Success)
            {
                outLines.Add(line);
                continue;
            }

            end = match.Groups[3].Value;
            stripTabs = match.Groups[1].Value == "-";
            int start = line.IndexOf(match.Value, StringComparison.Ordinal);
            string head = line[..start] + " " + line[(start + match.Value.Length)..];
            head = Spaces.Replace(head, " ").Trim([' ', '\t']);
            string[] tokens = head.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Leading VAR=value tokens are skipped, and a path keeps its last segment, so "FOO=1
            // /usr/bin/node" yields "node".
            int i = 0;
            while (i < tokens.Length && Assignment.IsMatch(tokens[i])) i++;
            string leader = i < tokens.Length
                ? tokens[i].Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? ""
                : "";
            // A command that is not an interpreter keeps its line without the heredoc operator,
            // for example "cat > f.txt".
            outLines.Add(Interpreters.Contains(leader) ? leader + " script" : head);
        }

        return string.Join("\n", outLines);
    }

    /// <summary>
    /// True for a comment line or a line made only of VAR=value words. Note that "export X=1" is
    /// not one, because "export" is not an assignment.
    /// </summary>
    public static bool SetupSegment(IReadOnlyList<string> words)
    {
        if (words.Count == 0) return false;
        if (!words[0].StartsWith('#')) return words.All(w => Assignment.IsMatch(w));
        return true;
    }

    public static string ScriptTitleSource(string command)
    {
        string unfolded = CollapseHeredocs(command);
        List<string> kept = unfolded
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => !SetupSegment(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .ToList();
        // If every line was setup, the collapsed text is returned so the title source is never
        // emptied. "X=1\nmake" gives "make".
        return kept.Count == 0 ? unfolded : string.Join("\n", kept);
    }
}
