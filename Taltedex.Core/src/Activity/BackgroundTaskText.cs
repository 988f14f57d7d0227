/*
 * Builds readable status text for a background shell command by parsing strings only. Title first
 * tries a leading `#` comment through Comment. Otherwise Parts walks the lines, splits each one on
 * `&&`, `||` and `;` through Segments, and remembers the latest cd/pushd folder until
 * ExtractProgram yields a program. Failing both, Title uses the first non-comment line or a fixed
 * fallback. Line combines that title with a verdict from Failed and the last three non-blank log
 * lines, while QuietLine scans the command for an output redirect on its own. The only shared
 * state is the read-only static sets and trim arrays, so nothing carries between calls.
 */
namespace Taltedex.Core.Activity;

/// <summary>
/// Turns a background shell command into something worth reading out: a short title, the verdict on how
/// it ended, and the last few meaningful lines of its log.
///
/// The title comes from the <i>command</i> rather than its output: a <c>#</c> comment first (the dev
/// can name their work), else the program behind the first real stage.
///
/// Pure string work, no I/O, so it is unit-testable.
/// </summary>
public static class BackgroundTaskText
{
    /// <summary>
    /// True when the task failed. Null (still running) and 0 are not failures. A non-zero exit, and
    /// <i>only</i> a non-zero exit, is.
    /// </summary>
    public static bool Failed(int? exitCode) => exitCode is not null and not 0;

    /// <summary>
    /// The completion line: verdict and title (with the exit code when there is one), followed by the
    /// last three non-empty lines of the tail, capped at 240 characters.
    /// </summary>
    public static string Line(string command, string? status, int? exitCode, string? tail)
    {
        string title = Title(command);
        // The exit code is appended even when it is 0, so "npm test" with exit 0 reads "npm test
        // (exit 0)". A null code, meaning the task is still running, adds nothing.
        if (exitCode is { } code) title += $" (exit {code})";

        // Splitting on both characters also handles lone `\r` endings. Blank lines are filtered
        // out so that only lines with content count toward the three kept.
        var lines = (tail ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', '\r')
            .Select(l => l.Trim(' ', '\t')).Where(l => l.Length > 0).ToList();
        // The kept lines stay in log order. With fewer than three, all are kept, and a null tail
        // leaves only the verdict line.
        var keep = lines.TakeLast(3).ToList();

        // A null exit code reads as "finished", because Failed is false for it.
        string verdict = Failed(exitCode) ? "Background task failed" : "Background task finished";

        var parts = new List<string>(1 + keep.Count) { verdict + ": " + title };
        parts.AddRange(keep);

        string flat = string.Join("\n", parts);
        // The cut counts characters of the joined text and can fall mid-line. The verdict comes
        // first, so clipping always removes tail text from the end.
        return flat.Length <= 240 ? flat : flat[..240];
    }

    /// <summary>
    /// The task's name, as it appears in every working surface.
    ///
    /// A leading <c>#</c> comment wins verbatim. Otherwise it is the first real program in the
    /// command, with setup words, environment assignments and redirections stripped, joined with
    /// " · " to the folder a preceding <c>cd</c> moved into.
    ///
    /// No truncation: displays own their own clip-to-tray rule.
    /// </summary>
    public static string Title(string command)
    {
        // Only the first non-blank line can supply the comment.
        string? justComment = Comment(command);
        if (justComment is not null) return justComment;
        var (program, folder) = Parts(command);

        // For "cd app && npm run build", Parts gives ("npm run build", "app"), so the title is
        // "npm run build · app".
        if (program is not null) return folder is not null ? program + " · " + folder : program;
        // A command that only changes directory, such as "cd ~/work", gets the title "cd work".
        if (folder is not null) return "cd " + folder;

        // Nothing recognisable: fall back to the first real line so the task still has a crumb.
        foreach (string raw in Lines(command))
            if (!raw.StartsWith('#')) return raw;
        // Reached when the command is empty or every line starts with `#`, for example a lone
        // shebang.
        return "background process";
    }

    /// A <c>#</c> comment at the head of the command is how a dev says what the work is.
    /// Only counts as the FIRST line so a comment buried mid-script can't hijack the title.
    public static string? Comment(string command)
    {
        var lines = Lines(command);
        if (lines.Count == 0) return null;
        string first = lines[0];
        // A shebang such as "#!/bin/bash" is not a title, so the program is used instead. "#
        // rebuild docs" gives "rebuild docs", while "###" trims to nothing and returns null.
        if (!first.StartsWith('#') || first.StartsWith("#!", StringComparison.Ordinal)) return null;
        string text = first.TrimStart('#').Trim(' ', '\t');
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// The program a working surface leads with: <c>npm run build</c> out of
    /// <c>cd app &amp;&amp; npm run build; echo "..."</c>. Null when there is only a
    /// location, or nothing anyone would call the job's name.
    /// </summary>
    public static string? Program(string command) => Parts(command).Program;

    /// <summary>
    /// The directory the job ran in, reduced to its last component. Null when the command never
    /// changed directory before its program.
    /// </summary>
    public static string? Folder(string command) => Parts(command).Folder;

    /// <summary>
    /// What a quiet task is doing: the file its output is redirected to, or "No output yet" when
    /// there is no such redirect.
    /// </summary>
    public static string QuietLine(string command)
    {
        // Words split on spaces and newlines only, so a quoted file name containing a space is cut
        // at that space.
        string[] words = (command ?? "").Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            string w = words[i];

            // `> log`: bare, so the log is the <i>next</i> word and this one is only the operator.
            string? rest = null;
            // When a bare operator is the last word there is no operand, so rest stays null and
            // the scan moves on.
            if (w == ">" || w == ">>" || w == "&>" || w == "1>" || w == "&>>" || w == "1>>") rest = i + 1 < words.Length ? words[i + 1] : null;
            // `&>log`: the operator carries its own operand.
            else if (w.StartsWith(">>", StringComparison.Ordinal) || w.StartsWith("&>", StringComparison.Ordinal) || w.StartsWith("1>", StringComparison.Ordinal))
                rest = w[2..].TrimStart('>');
            else if (w.StartsWith('>') && !w.StartsWith(">&", StringComparison.Ordinal)) rest = w[1..];

            // The trim strips quotes and trailing shell punctuation, so `>"out.log";` yields
            // out.log. A stderr form such as `2>err.log` matches no branch above, so it never
            // counts as the output file.
            string? target = rest is not null && rest.StartsWith('&') ? rest : rest?.Trim(RedirectTrimChars);

            // `2>&1` and `>&2` redirect TO a descriptor: there is no file behind them.
            if (string.IsNullOrEmpty(target) || target.StartsWith('&') || target == "/dev/null") continue;

            // The first usable redirect wins, and only its last path part is shown: ">
            // logs/run.log" gives "Writing to run.log". A target made only of separators, such as
            // "/", is shown as it is.
            string name = LastPathComponent(target) ?? target;
            return "Writing to " + name;
        }

        // Reached when there is no redirect at all, or only descriptor and /dev/null redirects.
        return "No output yet";
    }

    /// Lines with leading/trailing whitespace trimmed and empty ones dropped, in order.
    private static List<string> Lines(string command)
    {
        // An empty result is how Comment, Parts and Title see "nothing here".
        if (string.IsNullOrEmpty(command)) return [];
        string normalized = command.Replace("\r\n", "\n", StringComparison.Ordinal);
        var result = new List<string>();
        foreach (string raw in normalized.Split('\n', '\r'))
        {
            string t = raw.Trim(' ', '\t');
            if (t.Length > 0) result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// The program name and the change-directory that led there. Walks every stage: a
    /// segment may be just <c>cd dir</c>, in which case the program is in the next. Stops at the
    /// first real program.
    /// </summary>
    private static (string? Program, string? Folder) Parts(string command)
    {
        string? folder = null;
        foreach (string raw in Lines(command))
        {
            // Comment lines, including shebangs, are never parsed as programs.
            if (raw.StartsWith('#')) continue;

            foreach (string segment in Segments(raw))
            {
                string? cd = ChangedDirectory(segment);
                // Each later cd overwrites the folder, so "cd a && cd b && make" reports b. A cd
                // on an earlier line still applies to a program on a later line.
                if (cd is not null) { folder = cd; continue; }

                // Segments that yield no program, such as setup words or bare assignments, are
                // passed over, so "export X=1; make" reports make.
                if (ExtractProgram(segment) is { } program)
                    return (program, folder);
            }
        }
        // No program was found, but a folder may still have been set, and Title then shows "cd
        // folder".
        return (null, folder);
    }

    /// <summary>
    /// Split a shell line on <c>&amp;&amp;</c>, <c>||</c> and <c>;</c>: each side is its own job.
    /// A pipe is left alone, it describes one job that produces one thing.
    /// </summary>
    private static List<string> Segments(string line)
    {
        var parts = new List<string> { line };
        // The split works on plain text, so separators inside quotes split too. Because `&&` is
        // consumed first, a lone `&` survives inside its segment for ExtractProgram to cut at.
        foreach (string separator in (string[])["&&", "||", ";"])
        {
            var split = new List<string>();
            // Every pass re-splits all current pieces, so "a && b; c || d" ends as four segments.
            foreach (string part in parts) split.AddRange(part.Split(separator));
            parts = split;
        }

        var result = new List<string>(parts.Count);
        foreach (string raw in parts)
        {
            string t = raw.Trim(' ', '\t');
            if (t.Length > 0) result.Add(t);
        }
        return result;
    }

    /// The last component of a <c>cd</c>/<c>pushd</c> target ("home" for none or <c>~</c>), or null
    /// when this isn't one.
    private static string? ChangedDirectory(string segment)
    {
        string[] words = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Returns null for an empty segment or when the first word is neither cd nor pushd.
        if (words.Length == 0 || words[0] != "cd" && words[0] != "pushd") return null;

        // The words are rejoined so a path containing spaces survives: `cd "my dir/"` trims to my
        // dir/, whose leaf is "my dir".
        int end = Array.FindIndex(words, 1, w => w.StartsWith('>') || w.StartsWith("1>", StringComparison.Ordinal) ||
            w.StartsWith("2>", StringComparison.Ordinal) || w.StartsWith("&>", StringComparison.Ordinal));
        string target = string.Join(" ", words[1..(end < 0 ? words.Length : end)]).Trim(PathTrimChars);
        string leaf = LastPathComponent(target) ?? target;
        // A bare "cd" leaves an empty target, and "cd ~" leaves a tilde; both become "home", while
        // "cd ~/x" gives x.
        return leaf.Length == 0 || leaf == "~" ? "home" : leaf;
    }

    /// <summary>
    /// The program behind one shell segment: <c>npm run build</c> out of <c>npm run build &gt; log</c>.
    ///
    /// Drops what is <i>around</i> the job: leading wrappers (<c>nohup</c>, <c>exec</c>, <c>do</c>, ...),
    /// leading environment assignments and <c>env</c>, and everything from a pipe, background
    /// <c>&amp;</c> or redirection on. Setup words and shell control flow yield no program.
    /// </summary>
    private static string? ExtractProgram(string segment)
    {
        var words = new List<string>(segment.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        while (words.Count > 0 && LeadingWrappers.Contains(words[0])) words.RemoveAt(0);
        // Wrappers are removed first, so "nohup echo hi" is still treated as setup and yields
        // null.
        if (words.Count == 0 || SetupWords.Contains(words[0])) return null;

        // Leading environment assignments (`STAGE=prod pnpm run deploy`, ...)
        if (IsAssignment(words[0]) && (words[0].Contains("$(", StringComparison.Ordinal) || words[0].Contains('`'))) return null;
        while (words.Count > 0 && IsAssignment(words[0])) words.RemoveAt(0);
        // "env FOO=1 node app.js" yields "node app.js" once env and its assignments are dropped.
        if (words.Count > 0 && words[0] == "env")
        {
            words.RemoveAt(0);
            while (words.Count > 0 && IsAssignment(words[0])) words.RemoveAt(0);
        }

        // Cut at a pipe, a background `&` or a redirection.
        var program = new List<string>(words.Count);
        foreach (string word in words)
        {
            // The cut happens at the first operator-like word, so "npm run build > log 2>&1"
            // yields "npm run build". A pipe only counts as a separate word; "a|b" stays whole.
            if (word == "|" || word == "&" || word.StartsWith('>') || word.StartsWith("1>", StringComparison.Ordinal) ||
                word.StartsWith("2>", StringComparison.Ordinal) || word.StartsWith("&>", StringComparison.Ordinal)) break;
            if (word.StartsWith('<')) break;
            program.Add(word);
        }

        string text = string.Join(" ", program);
        // What is left when it starts with a dash is a flag rather than a program name, so it is
        // rejected.
        return text.Length == 0 || text.StartsWith('-') ? null : text;
    }

    private static bool IsAssignment(string word)
    {
        int eq = word.IndexOf('=');
        // A return of -1 (no '=') or 0 (a leading '=') is not an assignment.
        if (eq <= 0) return false;
        for (int i = 0; i < eq; i++)
        {
            char c = word[i];
            // "FOO_1=bar" qualifies, but "--opt=x" fails on the dash. Letter and digit checks
            // accept any Unicode letter and a leading digit.
            if (c != '_' && !char.IsLetterOrDigit(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// What is left of a path once the directory part comes off: <c>migration/something.sql</c> to
    /// <c>something.sql</c>, <c>build/</c> to <c>build</c>.
    ///
    /// Whichever separator the command line used, since shell commands run on Windows too.
    /// </summary>
    internal static string? LastPathComponent(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Both separators split the path, and empty entries are removed so a trailing slash is
        // ignored: "build/" gives build, a Windows-style backslash path gives its file name, and
        // "/" gives null.
        string[] parts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null : parts[^1];
    }

    // Words that prefix a stage without being its program; they are skipped.
    private static readonly HashSet<string> LeadingWrappers = new(StringComparer.Ordinal)
        { "do", "then", "else", "nohup", "time", "exec", "{", "(" };

    // Setup commands and shell control flow: a segment starting with one of these has no program.
    private static readonly HashSet<string> SetupWords = new(StringComparer.Ordinal)
        { "export", "source", ".", "set", "unset", "true", "echo", "sleep", "popd", "umask", "ulimit",
          "for", "while", "until", "if", "elif", "case", "done", "fi", "esac", "}", ")", "[", "[[",
          "test", "wait", "printf" };

    // What surrounds a redirect target: the quotes, and whatever ends the command
    // around it. `a >"out.log"` is a legal spelling.
    private static readonly char[] RedirectTrimChars = ['"', '\'', ';', '&', '|', ')'];

    // What surrounds a path the shell tolerated, `cd "build/"`.
    private static readonly char[] PathTrimChars = ['"', '\'', ' '];
}
