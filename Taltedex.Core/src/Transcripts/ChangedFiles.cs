using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// A mutation with its presentation diff resolved — argument JSON, finished state, and the diff the
/// provider returned, whether it rode the stream (claude's <c>tool_use_result</c>) or the result JSON
/// (ACP).
/// </summary>
public sealed record EditCall(
    string Name,
    ToolState State,
    string ArgsJson,
    string? Diff
)
{
    /// <summary>
    /// The tool's own completed-result JSON is the fallback diff carrier when no diff is supplied.
    /// </summary>
    public static EditCall Of(ToolCall call, string? diff = null) =>
        new(
            call.Name,
            call.State,
            call.ArgsJson,
            diff ?? ChangedFiles.DiffFromResult(call.ResultText)
        );
}

/// <summary>
/// One preview row; Text already carries its display marker: a space for context, "+" for an added
/// line, "−" for a removed one.
/// </summary>
public sealed record PreviewLine(
    PreviewLineKind Kind,
    string Text
);

/// <summary>
/// What the inspector shows for changed files.
/// </summary>
public static class ChangedFiles
{
    /// <summary>
    /// Must be the tool set Derive walks — this is the one place grouping learns which tools
    /// mutate files.
    /// </summary>
    public static readonly IReadOnlySet<string> EditTools = new HashSet<string>
    {
        "edit_file",
        "patch",
        "write_file",
    };

    public static bool IsEditTool(string name) => EditTools.Contains(name);

    /// <summary>ANSI is screen furniture, not content — stripped wherever diffs are read.</summary>
    static readonly Regex Ansi = new(
        @"\x1b\[[0-?]*[ -/]*[@-~]",
        RegexOptions.CultureInvariant);

    /// <summary>The diff carried by the tool's own result JSON.</summary>
    public static string? DiffFromResult(string? resultText)
    {
        // Blank text, or JSON whose root is not an object, means the result carries no diff.
        if (string.IsNullOrWhiteSpace(resultText) ||
            J.Parse(resultText!) is not JsonObject result)
            return null;
        // "inline_diff" wins when both keys are present.
        return JsonString(result, "inline_diff") ?? JsonString(result, "diff");
    }

    static string? JsonString(JsonNode? node, string key) =>
        J.Get(node, key) is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;

    /// <summary>
    /// The diff with Taltedex's own render furniture removed. It draws a cost ticker on change
    /// lines — a trailing tab and a glyph — and leaves a bare <c>a → b</c> rename line where git
    /// wrote <c>+++ b/path</c>. A changed file's raw result holds both; the cost must not count as
    /// change, and the rename line must not be mistaken for one. Applied once here so every
    /// reader — stats, previews — agrees.
    /// </summary>
    public static string Plain(string diff)
    {
        // The regex only runs when an escape character is present. It removes CSI sequences such
        // as colour codes.
        var text = diff.Contains('\u001b') ? Ansi.Replace(diff, "") : diff;
        // Without either glyph there is nothing to rewrite, so the text comes back unchanged.
        if (!text.Contains('┊') && !text.Contains('→')) return text;
        var kept = new List<string>();
        foreach (var line in TxText.Lines(text))
        {
            var s = TxText.TrimSpaces(line);
            if (s.StartsWith('┊')) continue;
            // Diff lines are matched on the trimmed text but kept in their original form, with
            // indentation intact.
            if (s is ['+' or '-' or '@' or ' ', ..]) { kept.Add(line); continue; }
            var arrow = s.IndexOf(" → ", StringComparison.Ordinal);
            // "src/a.cs → src/b.cs" becomes "+++ src/b.cs". Stats then skip it as a header, and
            // Path can read it as one. A target containing a space is left as is.
            if (arrow >= 0 && !s[(arrow + 3)..].Contains(' '))
                kept.Add("+++ " + s[(arrow + 3)..]);
            else
                kept.Add(line);
        }
        return string.Join('\n', kept);
    }

    /// <summary>+/- counted exactly as the card's row renderer counts them.</summary>
    public static (int Added, int Removed) LineStats(string diff)
    {
        var added = 0;
        var removed = 0;
        foreach (var line in TxText.Lines(Plain(diff)))
        {
            if (line.StartsWith('+'))
            {
                // Headers that begin with "+++" or "---" are file names, not changes.
                if (!line.StartsWith("+++", StringComparison.Ordinal)) added++;
            }
            else if (line.StartsWith('-') && !line.StartsWith("---", StringComparison.Ordinal))
            {
                removed++;
            }
        }
        return (added, removed);
    }

    /// <summary>The last path segment, ignoring a trailing slash.</summary>
    public static string Basename(string path)
    {
        // Only one trailing slash is dropped: "src/app/" gives "app". A path made only of slashes
        // yields the trimmed string itself.
        var trimmed = path.EndsWith('/') ? path[..^1] : path;
        return trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
               ?? trimmed;
    }

    /// <summary>
    /// The path a tool call changed: its own argument facts first, the diff's header only as a
    /// fallback.
    /// </summary>
    public static string? Path(string? argsJson, string diff)
    {
        var args = argsJson is null ? null : J.Parse(argsJson);
        // Keys are tried in this order. The first non-blank value wins and is returned trimmed.
        foreach (var key in new[] { "path", "file_path", "file", "filepath", "target_file" })
        {
            if (JsonString(args, key) is { } value &&
                TxText.TrimSpaces(value) is { Length: > 0 } trimmed)
            {
                return trimmed;
            }
        }
        foreach (var line in TxText.Lines(Plain(diff)))
        {
            if (!line.StartsWith("+++ ", StringComparison.Ordinal)) continue;
            string raw = TxText.TrimSpaces(line[4..]), path = raw;
            // "+++ b/src/x.cs" gives "src/x.cs". Anything after a tab is dropped as header
            // metadata.
            if (path.StartsWith("b/", StringComparison.Ordinal)) path = path[2..];
            var tab = path.IndexOf('\t');
            if (tab >= 0) path = path[..tab];
            // "/dev/null" is the target side of a deletion, so it names no file to report.
            if (path.Length > 0 && path != "/dev/null") return path;
        }
        return null;
    }

    /// <summary>
    /// Edit calls → changed files, first-seen order, repeat edits of a file summed. Only
    /// <see cref="ToolState.Done"/> mutations count: a running or failed write has not changed
    /// anything, and a call without a diff reads as no change rather than a fabricated +0 -0.
    /// </summary>
    public static List<ChangedFile> Derive(IEnumerable<EditCall> calls)
    {
        var order = new List<string>();
        var byPath = new Dictionary<string, ChangedFile>();
        foreach (var call in calls)
        {
            if (!IsEditTool(call.Name) || call.State != ToolState.Done) continue;
            if (call.Diff is not { } d || d.Trim().Length == 0) continue;
            // A call whose path cannot be found is dropped rather than grouped under a
            // placeholder.
            if (Path(call.ArgsJson, d) is not { } path) continue;
            var (added, removed) = LineStats(d);
            // Paths are grouped by exact, case-sensitive comparison, so "./a.cs" and "a.cs" become
            // separate entries.
            if (byPath.TryGetValue(path, out var existing))
            {
                byPath[path] = existing with
                {
                    Added = existing.Added + added,
                    Removed = existing.Removed + removed,
                    Edits = existing.Edits + 1,
                };
            }
            else
            {
                order.Add(path);
                byPath[path] = new ChangedFile(path, Basename(path), added, removed, 1);
            }
        }
        // The dictionary gives no order guarantee, so the order list rebuilds first-seen order.
        return order.Select(p => byPath[p]).ToList();
    }

    /// <summary>
    /// The inline card's entry: an optional lookup supplies the diff by call id, falling back to
    /// the tool's own result JSON.
    /// </summary>
    public static List<ChangedFile> Derive(
        IEnumerable<ToolCall> calls,
        Func<string, string?>? diffFor = null) =>
        Derive(calls.Select(c => EditCall.Of(c, diffFor?.Invoke(c.Id))));

    /// <summary>"1 file changed" / "6 files changed".</summary>
    public static string Title(int count) =>
        count == 1 ? "1 file changed" : $"{count} files changed";

    /// <summary>
    /// The changed files section's own diff rule, over an arbitrary path list: tools emit the
    /// cwd-relative form, the workspace list the absolute one — a suffix-or-equal match on either
    /// side pairs them without a cwd field. Exact match first so overlapping sibling paths cannot
    /// mask an exact hit.
    /// </summary>
    public static string? Match(string file, IReadOnlyList<string> listed)
    {
        if (listed.FirstOrDefault(l => l == file) is { } exact) return exact;
        var clean = file.StartsWith("./", StringComparison.Ordinal) ? file[2..] : file;
        // The leading "/" keeps matches on whole segments. "src/a.cs" pairs with "/repo/src/a.cs",
        // but "a.cs" does not pair with "/repo/xa.cs".
        return listed.FirstOrDefault(l =>
            clean.EndsWith("/" + l, StringComparison.Ordinal) ||
            l.EndsWith("/" + clean, StringComparison.Ordinal) ||
            l == clean);
    }

    /// <summary>
    /// The absolute path for a changed-file entry: the listed file's own path when it is
    /// absolute, the workspace folder joined when it is relative.
    /// </summary>
    public static string Resolve(string path, string folder)
    {
        // "./" is this domain's own prefix — the part model stores it, the workspace list does not —
        // and a relative path needs no prefix to be absolute when joined.
        var p = path.StartsWith("./", StringComparison.Ordinal) ? path[2..] : path;
        // A path starting with "/" or "~", or containing ":\", is treated as absolute. An empty
        // folder also leaves the path as given. For example, "./src/a.cs" in "/repo" gives
        // "/repo/src/a.cs".
        return p.StartsWith('/') || p.StartsWith('~') || p.Contains(":\\") || string.IsNullOrEmpty(folder) ? p :
            folder.EndsWith('/') ? folder + p : folder + "/" + p;
    }

    /// <summary>
    /// The diff's recognizable change lines for an inline preview, each change run led by the
    /// context line just before it; no-newline markers and headers do not appear.
    /// </summary>
    public static (List<PreviewLine> Lines, bool Truncated) Preview(string diff, int limit = 8)
    {
        var lines = new List<PreviewLine>();
        var truncated = false;
        string? contextCandidate = null;
        bool sawChange = false;

        // CRLF is folded first so no change line keeps a trailing '\r'.
        foreach (var line in Plain(diff.Replace("\r\n", "\n")).Split('\n'))
        {
            if (line.StartsWith("+++", StringComparison.Ordinal) ||
                line.StartsWith("---", StringComparison.Ordinal) ||
                line.StartsWith("diff ", StringComparison.Ordinal) ||
                line.StartsWith("index ", StringComparison.Ordinal) ||
                line.StartsWith("@@", StringComparison.Ordinal) ||
                line.StartsWith('\\') ||
                line.StartsWith("Binary files", StringComparison.Ordinal))
            {
                // Diff furniture is never shown and resets the pending context line.
                contextCandidate = null;
                sawChange = false;
                continue;
            }

            var added = line.StartsWith('+');
            var removed = line.StartsWith('-');
            if (!added && !removed)
            {
                // Each plain line replaces the previous candidate, so only the line directly
                // before a change run can lead it. An empty line also counts as context.
                contextCandidate = line;
                sawChange = false;
                continue;
            }
            // Truncated is set only when another change line exists beyond the limit. Context
            // lines left over after the last shown change do not set it.
            if (lines.Count >= limit) { truncated = true; break; }
            // Context is added only if a slot remains after it for the change it leads. With limit
            // 8 and 7 lines already shown, the context is skipped.
            if (!sawChange && contextCandidate is not null && lines.Count < limit - 1)
                lines.Add(new(PreviewLineKind.Context, " " + (contextCandidate.StartsWith(' ') ? contextCandidate[1..] : contextCandidate)));
            contextCandidate = null;
            sawChange = true;
            // Removed lines use the minus sign U+2212 for display, so preview text never starts
            // with a diff '-'.
            lines.Add(new(added ? PreviewLineKind.Added : PreviewLineKind.Removed,
                (added ? "+" : "−") + line[1..]));
        }
        return (lines, truncated);
    }
}
