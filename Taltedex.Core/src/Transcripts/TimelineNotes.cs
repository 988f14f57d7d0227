using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Recognition of in-transcript markers the client chooses not to render as ordinary
/// bubbles.
/// </summary>
public static class TimelineNotes
{
	/* ── Model switch ─────────────────────────────────────────────────────── */

    static readonly TranscriptRx ModelSwitch = new(@"^\[System: The active model for this chat has changed to (\S+?)(?: via provider (\S+?))?\. From this point");

    /// <summary>Shown instead of the raw model slug, which reads as noise in the chat body.</summary>
    public static string ModelSwitchLabel(string content, Func<string, string>? displayName = null)
    {
        var groups   = ModelSwitch.Groups(content.Trim());
        // The lazy slug stops at the first ". From this point" or " via provider", so "gpt-4.1"
        // keeps its inner dot.
        var model    = (groups is not null && groups[1] is { Length: > 0 }) ? groups[1] : null;
        if (model is null) return "Model changed";
        var resolve  = displayName ?? ModelNames.DisplayModelName;
        // A resolver returning null falls back to the slug. An empty or blank result also falls
        // back, at the return below.
        var friendly = (resolve(model) ?? model).Trim();
        // A slug over 80 characters always gets the plain label, even when the resolver gives a
        // short name.
        if (model.Length > 80) return "Model changed";
        return "Model changed to " + (friendly.Length == 0 ? model : friendly);
    }

    /// <summary>
    /// This is a prefix check only. A switch note the full pattern cannot parse still reaches
    /// ModelSwitchLabel and gets "Model changed".
    /// </summary>
    public static bool IsModelSwitch(string text) =>
        text.Trim().StartsWith("[System: The active model for this chat has changed", StringComparison.Ordinal);

    /* ── Failed turns ─────────────────────────────────────────────────────── */

    /// <summary>The local stand-ins written when a turn dies before the gateway records one.</summary>
    static readonly TranscriptRx FailedTurn = new(
        @"^(?:Your request was not processed\.|This turn did not complete\.)");

    /// <summary>
    /// Unlike IsFailedTurnNote, there is no trim, so leading whitespace makes the anchored pattern
    /// miss.
    /// </summary>
    public static bool IsFailedTurn(string words) =>
        FailedTurn.Test(words);

    public static bool IsFailedTurnNote(string text) =>
        FailedTurn.Test(text.Trim());

    /* ── Task snapshots ───────────────────────────────────────────────────── */

    private const string TaskSnapshotHeader = "[Your active task list was preserved across context compression]";

    /// <summary>The task list re-sent after a context compression: the header, then nothing
    /// or a checklist.</summary>
    public static bool IsTaskSnapshot(string text)
    {
        var s = text.TrimStart();
        if (!s.StartsWith(TaskSnapshotHeader, StringComparison.Ordinal)) return false;
        var rest = s[TaskSnapshotHeader.Length..];
        // The header must end the text or be followed by whitespace, so a header glued to other
        // text is rejected.
        if (rest.Length > 0 && !char.IsWhiteSpace(rest[0])) return false;
        var body = rest.TrimStart();
        // Only the first checklist line's marker is checked.
        return body.Length == 0
            || new[] { "- [>] ", "- [ ] ", "- [x] ", "- [~] ", "- [?] " }.Any(m => body.StartsWith(m, StringComparison.Ordinal));
    }

    /* ── Bracketed system notes ─────────────────────────────────────────────
     * A row the wire carries as "[System: …]" is an out-of-band note rather than
     * chat. Its inner words are shown; an empty note is hidden.
     */

    static readonly TranscriptRx SystemNote = new(@"^\[System:\s*([\s\S]*?)\]?\s*$");

    /// <summary>How a message is shown: as it is, as a short note, or not at all. A failed-turn
    /// line is hidden when an error is already shown nearby.</summary>
    public static TimelineNote Note(string text, bool errorNearby = false, Func<string, string>? displayName = null)
    {
        var t = text.Trim();
        // Tested before the "[System:" check because failed-turn lines are plain text. When shown,
        // the untrimmed text is kept.
        if (IsFailedTurnNote(t))
            return errorNearby ? TimelineNote.Hidden : TimelineNote.OfRaw(text);
        if (!t.StartsWith("[System:", StringComparison.Ordinal))
            return TimelineNote.OfRaw(text);
        // Must come before the generic note, so a switch shows the short label rather than the
        // whole sentence.
        if (IsModelSwitch(t))
            return TimelineNote.OfWords(ModelSwitchLabel(t, displayName));
        if (SystemNote.Groups(t)?[1] is not { } inner)
            return TimelineNote.OfRaw(text);
        var words = inner.Trim();
        // "[System:]" or "[System: ]" leaves no words and is hidden.
        return words.Length == 0 ? TimelineNote.Hidden : TimelineNote.OfWords(words);
    }

    static readonly HashSet<string> SilenceMarkers = new() { "[SILENT]", "SILENT", "NO_REPLY", "NO REPLY", "[静默]", "静默", "[沉默]", "沉默" };

    /// <summary>
    /// Replies longer than this many UTF-8 bytes are never treated as silenced, so the
    /// phrase scan's cost is bounded.
    /// </summary>
    public const int SilentScanLimit = 256;

    /// <summary>What a substituted silent card says in its place.</summary>
    public const string SilentRunText = "Nothing to report — this run was silent";

    /// <summary>
    /// Marker words agents sometimes emit instead of calling wake_schedule(silent=true).
    /// Any punctuation other than brackets may surround them (<c>*SILENT*</c>); case and
    /// inner whitespace do not matter.
    /// </summary>
    public static bool IsSilenceMarker(string text)
    {
        var s = text.Trim();
        if (s.Length == 0 || s.Length > 64) return false;
        // Punctuation other than brackets is peeled from both ends. Both "*" and "_" count, so
        // "__no_reply__" reduces to "no_reply" and canonicalizes to "NO_REPLY".
        var core = s.AsSpan();
        while (core.Length > 0 && Edge(core[0])) core = core[1..];
        while (core.Length > 0 && Edge(core[^1])) core = core[..^1];
        return SilenceMarkers.Contains(Canon(s)) || SilenceMarkers.Contains(Canon(core.ToString()));

        static bool Edge(char c) => c switch { '[' or ']' => false, _ => char.IsPunctuation(c) };
        // A null separator splits on any whitespace, so " no   reply " canonicalizes to "NO
        // REPLY".
        static string Canon(string v) => string.Join(" ", v.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>A one-line "deliberately has nothing to say" reply.</summary>
    public static bool IsSilentWords(string text)
    {
        var s = text.Trim();
        if (IsSilenceMarker(s))
            return true;
        // Peels matching "*" or "_" wrappers pair by pair, so "**[SILENT]**" becomes "[SILENT]".
        // Unequal ends stop the loop.
        while (s.Length > 2 && (s[0] == '*' || s[0] == '_') && s[s.Length - 1] == s[0])
            s = s.Substring(1, s.Length - 1 - 1);        // **[SILENT]** / __no_reply__
        if (s.Length > 200 || s.Length < 2) return false;
        var open = s[0];
        char close;
        if (open == '[') close = ']';
        else if (open == '(') close = ')';
        else return false;
        if (s[s.Length - 1] != close) return false;
        var body = s.Substring(1, s.Length - 1 - 1);
        // The body must be one bracketed phrase on one line, so "(done) (no reply)" is rejected.
        if (body.Contains(open) || body.Contains(close) || body.Contains('\n')) return false;
        // The prose test runs on the bracketed text, so "(No further response needed.)" passes.
        return SilentStandIn.Test(s);
    }

    /// <summary>A whole reply spelled out across several text blocks — the joined text must
    /// pass on its own, and nothing past the size cutoff is scanned at all.</summary>
    public static bool IsSilentReply(IEnumerable<string> textParts)
    {
        var parts = textParts.ToList();
        // The byte total is checked before joining, so an oversized reply is never concatenated or
        // scanned. 256 bytes is about 85 CJK characters at three bytes each. ToList lets the parts
        // be read twice.
        return parts.Sum(p => Encoding.UTF8.GetByteCount(p)) is { } total && total <= SilentScanLimit && IsSilentWords(string.Concat(parts));
    }

    /// <summary>True while a streaming reply could still turn out to be the <c>[SILENT]</c> marker.</summary>
    public static bool HoldsBack(string streamingText)
    {
        var s = streamingText.Trim();
        // Only an exact-case prefix of "[SILENT]" holds a stream back: "[SIL" waits, but "[sil"
        // and "NO_" do not. 8 is the marker's own length.
        return s.Length > 0 && s.Length <= 8 && "[SILENT]".StartsWith(s, StringComparison.Ordinal);
    }

    /// <summary>The disclaimer the agent emits above a restated request: a bracketed
    /// "STILL IN PROGRESS" notice (em/en dash or hyphen) mentioning compaction.</summary>
    static readonly TranscriptRx RestatedHeader = new(
        @"(?m)^[ \t]*\[STILL IN PROGRESS\s*[—–-][^\]\n]*\bcompaction\b[^\]\n]*\][ \t]*\r?\n?");

    public const string RestatedTitle = "Chat compressed · still on your request";

    /// <summary>
    /// A message re-sent after a context compaction: the text before the disclaimer line,
    /// and the request body after it, which is what is shown.
    /// </summary>
    /// <remarks><c>memoLine</c> maps the body to display text; when it is absent or returns null
    /// the body is shown as it is.</remarks>
    public static (string Source, string Display)? RestatedRequest(
        string text, Func<string, string?>? memoLine = null)
    {
        // The plain Contains check skips the regex for ordinary messages.
        if (!text.Contains("[STILL IN PROGRESS") || RestatedHeader.First(text) is not { } match)
            return null;
        // For "Please wait\n[STILL IN PROGRESS — resumed after compaction]\nFix the build", the
        // source is "Please wait" and the body is "Fix the build". The pattern consumes the
        // header's own line break.
        var disclaimer = text[..match.Index].Trim();
        var body = text[(match.Index + match.Length)..].Trim();
        return (disclaimer, (memoLine?.Invoke(body)) ?? body);
    }

    /* ── Background results and task notices ──────────────────────────────── */

    /// <summary>The number of subagents in a delegation batch result.</summary>
    static readonly TranscriptRx HelperCount = new(@"(\d+) subagents?\b");

    static readonly TranscriptRx HelperStatus = new(@"(?m)^Status: *([A-Za-z_]+)");

    static readonly TranscriptRx HelperGoal = new(@"(?m)^Original goal: *(.+)$");

    static readonly Dictionary<string, string> Outcomes = new()
    {
        ["failed"] = "Failed", ["error"] = "Failed", ["rejected"] = "Failed",
        ["cancelled"] = "Cancelled", ["interrupted"] = "Interrupted",
        ["timeout"] = "Timed Out", ["stalled"] = "Stalled",
    };

    public static string HelperTitle(string content)
    {
        if (content.StartsWith("[ASYNC DELEGATION BATCH", StringComparison.Ordinal))
        {
            var count = HelperCount.Groups(content)?[1];
            return count is null ? "Background agents finished" : $"{count} background agents finished";
        }
        // A missing status becomes empty, and any status not in Outcomes reads as "Completed".
        var status = (HelperStatus.Groups(content)?[1] ?? "").ToLowerInvariant();
        var outcome = Outcomes.GetValueOrDefault(status, "Completed");
        var goalLine = HelperGoal.Groups(content)?[1];
        // (?m)$ stops before "\n" but not "\r", so CRLF text leaves a trailing carriage return
        // here.
        var goal = goalLine is null ? "" : TxText.TrimSpaces(goalLine.TrimEnd('\r'));
        if (goal.Length == 0)
            return outcome == "Completed" ? "1 background agent finished" : $"Subagent Task {outcome}";
        // A goal over 200 characters keeps 197 plus "...", 200 in all.
        return $"Subagent Task {outcome}: " + (goal.Length > 200 ? goal[..197] + "..." : goal);
    }

    public static (string Title, string Detail)? ProcessHeadline(string words)
    {
        if (!words.StartsWith("Background process ", StringComparison.Ordinal)) return null;
        int nl = words.IndexOf('\n');
        var headline = (nl < 0 ? words : words[..nl]).Trim();
        var detail = nl < 0 ? "" : words[(nl + 1)..].Trim();
        if (headline.Length == 0) return null;
        var title = ProcessWords(headline, detail);
        // A recognized outcome keeps the headline inside the detail. An unrecognized headline is
        // only returned when detail follows.
        if (title is not null)
            return (title, detail.Length == 0 ? headline : headline + "\n" + detail);
        return detail.Length == 0 ? null : (headline, detail);
    }

    static readonly TranscriptRx ExitCode = new(@"exit[ _]?code\W{0,3}(-?\d+)", RegexOptions.IgnoreCase);

    static readonly TranscriptRx FailedWords = new(@"\b(?:failed|killed|crashed|errored|timed out)\b", RegexOptions.IgnoreCase);

    static readonly TranscriptRx FinishedWords = new(@"\b(?:completed|finished|exited|done)\b", RegexOptions.IgnoreCase);

    public static string? ProcessWords(string line, string detail)
    {
        // An exit code outranks any wording, so "completed with exit code 1" counts as failed.
        // Failure words are tested before finish words. A code too large for int falls through to
        // the word checks.
        bool? success = ExitCode.Groups(line)?[1] is { } code && int.TryParse(code, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var c) ? c == 0
            : FailedWords.Test(line) ? false
            : FinishedWords.Test(line) ? true
            : null;
        if (success is null) return null;
        var title = success.Value ? "Background task finished" : "Background task failed";
        return ShortCommand(detail) is { } short_ ? $"{title}: {short_}" : title;
    }

    /// <summary>The detail's command, its bare program plus first argument.</summary>
    public static string? ShortCommand(string detail)
    {
        // Only a line beginning exactly with "Command:" counts.
        if (detail.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(l => l.StartsWith("Command:", StringComparison.Ordinal)) is not { } cmd)
            return null;
        var first = CollapseHeredocs(cmd["Command:".Length..]).Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var owner = TxText.TrimSpaces(first ?? "");
        // Path-like words keep only their last segment: "/usr/bin/python3" becomes "python3" and
        // "./run.sh" becomes "run.sh". "scripts/x.py" is left whole.
        var parts = owner.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word =>
            word.StartsWith('/') || word.StartsWith("~/", StringComparison.Ordinal) || word.StartsWith("./", StringComparison.Ordinal)
            ? (word.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? word) : word).ToList();
        if (parts.Count == 0) return null;
        // After an interpreter, flags are skipped. When the first other argument is a script file,
        // everything before it is dropped, so "python3 -u train.py --fast" shows "train.py
        // --fast".
        if (Interpreter.Test(parts[0]))
        {
            // With a single word the range is empty and no index is found.
            if (Enumerable.FirstOrDefault(Enumerable.Range(1, parts.Count - 1).Where(i => !parts[i].StartsWith('-')).Select(i => (int?)i)) is { } index)
            {
                if (ScriptFile.Test(parts[index]))
                    parts.RemoveRange(0, index);
            }
        }
        var command = string.Join(" ", parts);
        // A command over 40 characters keeps the first 39, trimmed, plus "…".
        return command.Length <= 40 ? command : TxText.TrimSpaces(command[..39]) + "…";
    }

    /// <summary>
    /// Used by ShortCommand. CollapseHeredocs uses the Interpreters set instead.
    /// </summary>
    static readonly TranscriptRx Interpreter = new(@"^(?:python[0-9.]*|node|bun|deno|ruby|perl|bash|sh|zsh)$");

    static readonly TranscriptRx ScriptFile = new(@"\.(?:py|js|mjs|cjs|ts|rb|pl|sh|zsh)$");

    /// <summary>Each heredoc in a command is dropped up to its end marker; the line that opens it
    /// becomes "<c>program script</c>" when it feeds a known interpreter, or stays with the
    /// <c><![CDATA[<<]]>MARKER</c> token removed.</summary>
    static readonly TranscriptRx Heredoc = new(@"(?<!<)<<(-?)\s*(['""]?)([A-Za-z_][\w-]*)\2");

    static readonly TranscriptRx Assignment = new(@"^[A-Za-z_]\w*=");

    static readonly TranscriptRx LeadingTabs = new(@"^\t+");

    static readonly TranscriptRx SpacesRe = new(@"\s+");

    static readonly HashSet<string> Interpreters = new() { "python", "python3", "python2", "node", "bash", "sh", "zsh", "ruby", "perl", "php", "osascript", "deno", "bun", "lua", "Rscript", "swift", "sqlite3", "psql", "mysql", "jq" };

    internal static string CollapseHeredocs(string text)
    {
        if (!Heredoc.Test(text)) return text;
        var lines = new List<string>();
        string? marker = null;
        bool stripTabs = false;
        foreach (var line in text.Split('\n'))
        {
            // Body lines and the end-marker line are all dropped. With "<<-", leading tabs are
            // removed before comparing. A heredoc that never closes drops every later line.
            if (marker is not null)
            {
                var body = stripTabs ? LeadingTabs.Replace(line, "") : line;
                if (TxText.TrimSpaces(body) == marker)
                    marker = null;
                continue;
            }
            // The first heredoc on a line sets the end marker. The groups are the whole match, the
            // dash, the quote and the marker.
            if (Heredoc.Groups(line) is not [{ } match, var dash, _, { } word, ..])
            {
                lines.Add(line);
                continue;
            }
            marker = word;
            stripTabs = dash == "-";
            var idx = line.IndexOf(match, StringComparison.Ordinal);
            var before = idx < 0 ? line : line[..idx] + " " + line[(idx + match.Length)..];
            var collapsed = TxText.TrimSpaces(SpacesRe.Replace(before, " "));
            var argv = collapsed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var i = 0;
            while (i < argv.Length && Assignment.Test(argv[i])) i++;    // leading FOO=bar assignments
            var program = i < argv.Length
                ? argv[i].Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? ""
                : "";
            // For example, "FOO=1 /usr/bin/python3 - <<'EOF'" becomes "python3 script", while "cat
            // <<EOF > out.txt" keeps "cat > out.txt".
            lines.Add(Interpreters.Contains(program) ? program + " script" : collapsed);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A prose stand-in saying nothing more needs to be said to the user now — "no further
    /// response", "no user-facing reply", "no response needed", "nothing to add" and the like.
    /// </summary>
    static readonly TranscriptRx SilentStandIn = new(
        @"\b(?:no (?:additional|further) (?:\S+ ){0,2}(?:response|reply)|no (?:user[-‐‑ ]facing|visible) (?:response|reply)|no (?:response|reply) (?:is )?(?:needed|required|necessary)|nothing (?:further |more )?to (?:report|add|say))\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The system-origin emissions of the agent's own reminder machinery
    /// ("Scheduled wakeup: …", "Automatic wakeup: …"), in two shapes: the bracketed wire
    /// shape Taltedex used to store verbatim, and the self-declared bare shape <c>wake_schedule</c>
    /// emits now. The declaration must name its origin — a first-person claim in prose is not
    /// this machinery — and the display title is the job's own name where one is given.
    /// </summary>
    static readonly TranscriptRx BracketedWake = new(
        @"^\[(?:(Scheduled|Automatic)\s+(?:wake|wakeup|check|run|trigger)(?::\s*([^\]\n]{1,120}))?|Loop\s+wakeup(?:\s+#(\d+))?(?::\s*([^\]\n]{1,120}))?)\][ \t]*(?:\r?\n|$)",
        RegexOptions.IgnoreCase);

    static readonly TranscriptRx SelfDeclaredWake = new(
        @"^(?:(Scheduled|Automatic)\s+)?([^\n(.]{2,80}?)(?:\s*\(([^)\n]{3,80})\))?[.:]?\s+This is an automatic (?:check|wake|wakeup|run|trigger)\b[^\n.]*\bnot a message from\b[^\n.]*[.!]?[ \t\r\n]*",
        RegexOptions.IgnoreCase);

    private static readonly HashSet<string> GenericWakeNouns =
        new() { "check", "wake", "wakeup", "run", "trigger", "task", "job" };

    private static string UppercaseFirst(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public static bool IsScheduledWake(string text) => ScheduledWake(text) is not null;

    /// <summary>
    /// The wake card, or null when this isn't machinery. Handles both wire shapes above;
    /// the card's body keeps everything after the original first line so the memo and the
    /// job id stay visible on expand.
    /// </summary>
    public static (string Title, string Body)? ScheduledWake(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return null;

        if (t[0] == '[' && BracketedWake.Groups(t) is [{ } prefix, ..] g &&
            t[prefix.Length..].Trim() is var headBody)
        {
            // Group 1 is Scheduled or Automatic, 2 is its annotation, 3 is the loop number and 4
            // is the loop annotation. Group 1 is null only for the loop form.
            var annotation = (g[2] ?? g[4])?.Trim();
            // Title order is annotation, then loop number, then plain loop, then "Scheduled
            // check".
            var title = !string.IsNullOrEmpty(annotation) ? UppercaseFirst(annotation!)
                : !string.IsNullOrEmpty(g[3]) ? "Loop wakeup #" + g[3]
                : g[1] is null ? "Loop wakeup"
                : "Scheduled check";
            // With nothing after the header line, the whole text is the body.
            return (title, headBody.Length == 0 ? t : headBody);
        }

        // Invariant, case-insensitive — independent of reading culture, and a single pass
        // over the message instead of the regex's worst-case backtracking.
        if (t.IndexOf("not a message from", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        // The groups are the whole declaration, the optional origin, the job name and the optional
        // parenthesized id.
        if (SelfDeclaredWake.Groups(t) is not [{ } declaration, var origin, { } job, var id, ..])
            return null;
        var named = job.Trim();
        if (named.Length == 0) return null;
        var prefixWord = UppercaseFirst(named);
        // A generic noun takes the origin, so "Scheduled check. This is an automatic check, not a
        // message from the user." titles "Scheduled check". A job named "nightly backup" titles
        // "Nightly backup".
        if (origin?.Trim() is { Length: > 0 } modifier && GenericWakeNouns.Contains(named.ToLowerInvariant()))
            prefixWord = UppercaseFirst(modifier.ToLowerInvariant()) + " " + named.ToLowerInvariant();
        var trimmedId = id?.Trim();
        var tail = t[declaration.Length..].Trim();
        // The id moves into the body as "ID: …", after the remaining text when there is any. With
        // neither, the whole text is kept.
        var body = tail.Length == 0
            ? (!string.IsNullOrEmpty(trimmedId) ? $"ID: {trimmedId}" : t)
            : (!string.IsNullOrEmpty(trimmedId) ? tail + "\n\nID: " + trimmedId : tail);
        return (prefixWord, body);
    }
}
