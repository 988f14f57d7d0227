/*
 * Turns a background shell command into the text of an activity card: a headline, a detail line
 * and a quiet-job line. The headline is picked in a fixed order: the command's own comment, then
 * the agent's words from the transcript, then a recognized agent CLI's prompt or name, then the
 * command's title. Match walks the chat newest-first to find the assistant terminal call whose
 * command starts with the live process's command. It takes the closing sentence and last paragraph
 * of the prose written before that call. Agent splits the command with ShellWords, finds a known
 * executable and its prompt-starting token, then takes the first non-flag token as the prompt. The
 * prose helpers form one pipeline (Plain, StripLeadingMarkers, SplitSentences, WithoutLeadIn,
 * Clip), and the only shared state is read-only lookup tables.
 */
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Activity;

/// <summary>
/// Pulls human words out of background jobs:
/// <list type="bullet">
///   <item><b><c>task_title</c></b> — what the command was ABOUT, from the shell <c># comment</c>,
///   the script name, or the command itself.</item>
///   <item><b><c>bot_words</c></b> — what the agent SAID it was about to do, lifted from the
///   conversation. The agent's own "I am doing X" is far more specific than any guess we can make
///   from the command text.</item>
/// </list>
/// This is what lets a two-command tool call show up as <i>"Starting a worker on Portal login"</i>
/// instead of <i>"claude -p Implement the Agent Portal login flow in …"</i>.
///
/// Everything here is best-effort: when in doubt, say nothing rather than something wrong.
/// </summary>
public static class BackgroundJobWords
{
    /// <summary>A sub-agent this process is waiting on.</summary>
    public sealed record AgentInfo(string Name, string? Prompt);

    /// <summary>What the transcript says about a command: the agent's closing sentence (clipped
    /// and whole), the paragraph around it, and the full command line when the transcript holds
    /// more of it than the process does.</summary>
    public sealed record TranscriptMatch(string? BotWords, string? FullBotWords, string? BotNote, string? FullCommand);

    /// <summary>Recognize a sub-agent run and pull out WHAT it's running and asking.
    /// <c>claude -p Implement the Agent Portal login flow. Use gstack skills: – /qa …</c> is a
    /// worker, not a command — "Claude", then the prompt it was handed (first sentence, for a
    /// transcript match).</summary>
    public static AgentInfo? Agent(string command, int? promptLimit = 80)
    {
        // Quoted prompts stay whole, so `claude -p "Fix the login. Then test."` gives three
        // tokens, the last being the entire prompt.
        var tokens = ShellWords(command);
        for (var i = 0; i < tokens.Count; i++)
        {
            // Every token is tried as the executable, not just the first, so a prefix before the
            // binary does not hide it; `/usr/local/bin/codex` compares as `codex`.
            var exe = BackgroundTaskText.LastPathComponent(tokens[i]) ?? tokens[i];
            (string Exe, string Label, HashSet<string> Flags)? known = null;
            foreach (var a in KnownAgents)
                if (string.Equals(a.Exe, exe, StringComparison.Ordinal)) { known = a; break; }
            // The tuple pattern both tests for a match and unpacks the label and role tokens; no
            // match moves on to the next token.
            if (known is not (_, var label, var flags)) continue;

            // Its ROLE is a verb or subcommand right after the binary (`claude -p …`, `codex exec
            // … --yolo`, `gemini -p …`) — past that, a bare `exec` is not one.
            var role = -1;
            // The role is the token right after the executable, when it is in its set; without
            // one, this occurrence is not an agent run (`claude --version`) and the outer loop
            // keeps looking.
            if (i + 1 < tokens.Count && flags.Contains(tokens[i + 1])) role = i + 1;
            if (role < 0) continue;

            // First prompt-ish token after the verb: skip flags and values they swallow
            // (`--permission-mode acceptEdits`). The rest is prose — spaces and all.
            string? prompt = null;
            var skipValue = false;
            // Walks past flags to the first bare token, which is taken as the prompt.
            for (var j = role + 1; j < tokens.Count; j++)
            {
                var t = tokens[j];
                if (skipValue) { skipValue = false; continue; }       // this flag's value
                if (t.StartsWith('-'))
                {
                    // Only a listed flag written without `=` swallows the next token: `--model
                    // opus` skips `opus`, `--model=opus` skips nothing, and an unlisted flag skips
                    // only itself.
                    skipValue = ValuedAgentFlags.Contains(t) && !t.Contains('=');
                    continue;
                }
                // With the default limit of 80 a long first sentence is cut to 79 characters plus
                // an ellipsis; a null limit keeps the whole sentence.
                prompt = FirstSentence(t, promptLimit);
                break;
            }
            // An agent with no prompt still counts, with Prompt null so callers fall back to the
            // label; an empty first sentence is folded into null as well.
            return new AgentInfo(label, string.IsNullOrEmpty(prompt) ? null : prompt);
        }
        // Null only when no token is a known executable followed by one of its role tokens.
        return null;
    }

    /// <summary>``claude -p``/``--print``, ``codex exec``/``e``, ``gemini -p``/``--prompt``,
    /// ``opencode run``, ``cursor-agent -p``/``--print`` — each maps the exe to its card label AND
    /// the tokens that start its prompt.</summary>
    private static readonly (string Exe, string Label, HashSet<string> Flags)[] KnownAgents =
    [
        ("claude", "Claude Code", new HashSet<string>(StringComparer.Ordinal) { "-p", "--print" }),
        ("codex", "Codex", new HashSet<string>(StringComparer.Ordinal) { "exec", "e" }),
        ("gemini", "Gemini CLI", new HashSet<string>(StringComparer.Ordinal) { "-p", "--prompt" }),
        ("opencode", "OpenCode", new HashSet<string>(StringComparer.Ordinal) { "run" }),
        ("cursor-agent", "Cursor Agent", new HashSet<string>(StringComparer.Ordinal) { "-p", "--print" }),
    ];

    /// <summary>
    /// Flags whose value is the following token, so that value is never read as the prompt.
    /// Matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> ValuedAgentFlags = new(StringComparer.Ordinal)
    {
        "-m", "--model", "-c", "--config", "-C", "--cd", "-s", "--sandbox",
        "--permission-mode", "--allowedTools", "--allowed-tools", "--disallowedTools",
        "--max-turns", "--output-format", "--profile", "-p", "--prompt",
        "--append-system-prompt", "--add-dir",
    };

    // ── transcript match ────────────────────────────────────────────────────

    /// <summary>Pair a live process with the last time the agent said its command out loud.</summary>
    /// <remarks>
    /// Matching on the command text is the whole trick — the transcript holds the full line, the
    /// process table may hold many look-alike jobs, so the only way to know WHICH bot_words
    /// belongs to a pid is the command it's running.
    ///
    /// Newest assistant message wins: an agent that backgrounds a job and then polls it says its
    /// justification twice (once to start it, once to check on it), and the later time is always
    /// the more current intent.
    /// </remarks>
    public static TranscriptMatch? Match(string command, IReadOnlyList<ChatMessage> messages)
    {
        // An empty command is rejected because every said command would start with it and the
        // newest call would always match.
        var cmd = command.Trim();
        if (cmd.Length == 0) return null;

        // Newest message first; the first matching call ends the search.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var msg = messages[i];
            // Only the assistant's own messages carry its terminal calls and its words about them.
            if (msg.Role != Role.Assistant) continue;

            // The text and the tool call travel as sibling parts, so carry the latest prose
            // alongside each terminal call we find.
            string? prose = null;
            // `prose` starts over for each message, so only text parts earlier in the same
            // message, and the latest of them, describe a call.
            foreach (var part in msg.Parts)
            {
                switch (part)
                {
                    case TextPart p when !string.IsNullOrWhiteSpace(p.Text):
                        prose = p.Text;
                        break;
                    case ToolPart { Call: { Name: "terminal" } call }:
                        // The structured JSON arguments are tried first, then the raw text form.
                        var said = TerminalCommand(call.ArgsJson) ?? TerminalCommand(call.ArgsText);
                        if (said is null) break;

                        var trimmed = said.Trim();
                        // A prefix match, since the process may hold less of the line than the
                        // transcript: process `npm run dev` matches a said `npm run dev -- --port
                        // 3000`.
                        if (!trimmed.StartsWith(cmd, StringComparison.Ordinal)) break;

                        // The card sentence is capped at 90 characters; the full form on the next
                        // line is the same sentence unclipped.
                        var botWords = prose is null ? null : LastSentence(prose, limit: 90);
                        var fullBotWords = prose is null ? null : LastSentence(prose, null);
                        // The reasoning above the summary line — the why AND the
                        // step-by-step that both belong under it, as one block.
                        var context = prose is null ? null : ContextParagraph(prose, fullBotWords ?? botWords);
                        // The transcript's line is reported only when it is longer than the
                        // process's command.
                        var full = trimmed.Length > cmd.Length ? said : null;
                        return new TranscriptMatch(botWords, fullBotWords, context, full);
                }
            }
        }
        // No assistant terminal call whose command starts with this one.
        return null;
    }

    /// <summary>Just the agent's own words about a command — <c>job_note</c> on the transcript
    /// endpoint uses exactly this, never the command itself (the desktop UI fetches it lazily and
    /// shows it beside the raw shell, which is the real command line).</summary>
    public static string? BotWords(string command, IReadOnlyList<ChatMessage> messages)
        => Match(command, messages)?.BotWords;

    /// <summary>The <c>command</c> argument out of a tool call's raw args, when they parse as a
    /// JSON object.</summary>
    public static string? TerminalCommand(string? argsText)
    {
        if (string.IsNullOrWhiteSpace(argsText)) return null;
        // Arguments that do not come back as a JsonObject give null, as does a missing `command`
        // value.
        return J.Parse(argsText!) is JsonObject o ? ActivityJson.StrOrNull(o["command"]) : null;
    }

    // ── what the activity card shows ────────────────────────────────────────

    /// <summary>
    /// The card's one line: the command's <c># comment</c> line (the HUMAN intent), else the
    /// agent's own words, else the sub-agent's prompt or name, else the command's title.
    /// </summary>
    /// <remarks>
    /// COMMENT BEFORE BOT_WORDS. A comment someone wrote on the command line on purpose names
    /// the process better than an agent's sentence about it. Generic and meta comments never
    /// reach here as real words at all (<c>BackgroundTaskText.IsMeaningfulComment</c> +
    /// <c>ActivityCardText.IsUsefulNarration</c>), so what's left from <c>Comment()</c>
    /// loses to nothing.
    /// </remarks>
    public static string Headline(string command, string? botWords)
    {
        // A non-null comment wins outright, ahead of the transcript.
        var comment = BackgroundTaskText.Comment(command);
        if (comment is not null) return comment;
        if (!string.IsNullOrEmpty(botWords)) return botWords!;
        // The prompt here is clipped at the default 80 characters; only without a prompt does the
        // agent's label show.
        if (Agent(command) is { } agent) return agent.Prompt ?? agent.Name;
        // Last resort, used only when no comment, no agent words and no known agent were found.
        var title = BackgroundTaskText.Title(command);
        // A process whose only remaining name is the generic one still gets a real line.
        return title == "background process" ? "Background command" : title;
    }

    /// <summary>The HUNK headline: same priority as <see cref="Headline"/> (comment →
    /// bot_words → agent → title), but the agent's whole sentence comes first and a sub-agent's
    /// prompt is not clipped.</summary>
    public static string FullHeadline(string command, string? fullBotWords, string? botWords)
    {
        var comment = BackgroundTaskText.Comment(command);
        if (comment is not null) return comment;
        if (!string.IsNullOrEmpty(fullBotWords)) return fullBotWords!;
        if (!string.IsNullOrEmpty(botWords)) return botWords!;
        // Null limit, so the prompt's whole first sentence is used, unlike Headline.
        if (Agent(command, null) is { } agent) return agent.Prompt ?? agent.Name;
        var title = BackgroundTaskText.Title(command);
        return title == "background process" ? "Background command" : title;
    }

    /// <summary>Secondary line under the headline: an agent names itself rather than its folder,
    /// since the prompt already says what it's doing. Other commands get their script/program and
    /// folder — but never repeated within the same card.</summary>
    public static string? Detail(string command, string cwd, string headline)
    {
        // Worked out up front, because it is checked against the headline whichever branch runs.
        var folder = Folder(command, cwd);
        var parts = new List<string>(2);
        // An agent card shows the label (e.g. "Codex") in place of the program.
        if (Agent(command) is { } agent) parts.Add(agent.Name);
        else
        {
            var program = BackgroundTaskText.Program(command);
            // Skip the program when the headline already names it — a card that says "server.sh
            // restart loop" doesn't also need "server.sh" under it.
            if (program is not null && !headline.StartsWith(program, StringComparison.Ordinal))
            {
                var friendly = FriendlyProgram(program);
                // Caps the friendly name at 48 characters: 47 kept plus the ellipsis.
                parts.Add(friendly.Length > 48 ? string.Concat(friendly.AsSpan(0, 47), "…") : friendly);
            }
        }
        // The folder is dropped when the headline already mentions it, by exact substring.
        if (folder is not null && !headline.Contains(folder, StringComparison.Ordinal))
            parts.Add(folder);
        // For example, program `python3 -c …` in folder day12 gives "Python script · day12";
        // nothing found gives null.
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>The folder a command is working in: an explicit <c>cd</c> inside it beats the
    /// cwd, which beats nothing at all.</summary>
    public static string? Folder(string command, string? cwd = null)
    {
        // A folder found in the command itself beats the working directory.
        var path = BackgroundTaskText.Folder(command);
        // Only the last component of the cwd is shown; both missing gives null.
        if (path is null && cwd is not null) path = LastComponent(cwd);
        return path;
    }

    /// <summary>The card's name for an interpreter running inline or piped code
    /// (``python3 -c …`` → "Python script", ``bash -lc …`` → "Shell script"). Any other
    /// program comes back unchanged.</summary>
    public static string FriendlyProgram(string program)
    {
        var tokens = ShellWords(program);
        if (tokens.Count == 0) return program;
        // Lowercased, and the path stripped, so `/usr/bin/Python3` compares as `python3`.
        var exe = (BackgroundTaskText.LastPathComponent(tokens[0]) ?? tokens[0]).ToLowerInvariant();
        var arg = tokens.Count > 1 ? tokens[1] : null;
        // `&&` binds tighter than `||`, so `-u` counts only when followed by nothing, `-` or `-c`:
        // `python3 -u -c …` is a Python script, while `python3 -u app.py` is returned unchanged.
        // Names like `python3.12` match through the prefix test.
        if ((exe is "python" or "python3" || exe.StartsWith("python3.", StringComparison.Ordinal)) &&
            (arg is null || arg == "-" || arg == "-c" || arg == "-u" &&
                (tokens.Count == 2 || tokens[2] == "-" || tokens[2] == "-c")))
            return "Python script";
        if (exe is "bash" or "sh" or "zsh" &&
            (arg is null || arg == "-" || arg == "-c" || arg == "-s" || arg == "-lc" || arg == "-ec"))
            return "Shell script";
        if (exe is "node" or "bun" && (arg is null || arg == "-" || arg == "-e" || arg == "--eval"))
            return exe == "bun" ? "Bun script" : "Node script";
        if (exe == "ruby" && (arg is null || arg == "-" || arg == "-e")) return "Ruby script";
        if (exe == "osascript" && (arg is null || arg == "-" || arg == "-e")) return "AppleScript";
        // A program that runs a file, e.g. `node server.js`, keeps its own text.
        return program;
    }

    /// <summary>What a silent job is doing about it: quiet work isn't dead work, and "X seconds
    /// of nothing" is less true than "no output for X yet".</summary>
    /// <remarks>An agent runs silent on purpose until it is done, so its card says so instead of
    /// implying the job is stuck.</remarks>
    public static string QuietLine(string command, int? uptimeSeconds)
    {
        // Any answer other than the generic "No output yet" is passed on as it is.
        if (BackgroundTaskText.QuietLine(command) != "No output yet") return BackgroundTaskText.QuietLine(command);
        // A recognized agent is reported as quiet on purpose, whatever its uptime.
        if (Agent(command) is not null) return "Quiet until it's done";
        // Below 60 seconds, or with no uptime known, stays "No output yet"; at 125 seconds it
        // becomes "No output for " plus FormatDuration(125).
        return uptimeSeconds is { } s && s >= 60 ? "No output for " + BackgroundProcess.FormatDuration(s) : "No output yet";
    }

    /// <summary>Last path component, so a card can say "day12" instead of
    /// "/Users/me/projects/day12". Kept for the couple of call sites that still guess at a
    /// nickname themselves — the title is <see cref="BackgroundTaskText.Folder"/>, everywhere.</summary>
    public static string? LastComponent(string? path) => BackgroundTaskText.LastPathComponent(path);

    /// <summary>Markdown shed from a clause: `**bold**`, `` `code` ``, `~~strike~~` read as noise
    /// on a card even when the words were good.</summary>
    public static string Plain(string text)
        => string.Join(" ", text.Replace("**", "", StringComparison.Ordinal)
                .Replace("__", "", StringComparison.Ordinal)
                .Replace("`", "", StringComparison.Ordinal)
                .Replace("~~", "", StringComparison.Ordinal)
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>First sentence of a piece of prose, cut on a word when it runs long. A job fired
    /// off from a sentence gets that sentence as its title instead of its script's name.</summary>
    public static string? FirstSentence(string text, int? limit)
    {
        // Plain also flattens line breaks into single spaces, so a sentence may span lines.
        var flat = Plain(text);
        var sentences = SplitSentences(flat);
        // When splitting finds nothing, the flattened text (then empty) is clipped instead, so the
        // result can be an empty string.
        return Clip(sentences.Count > 0 ? sentences[0] : flat, limit);
    }

    /// <summary>The last sentence of the message's LAST non-empty line — the closing summary
    /// when the model writes its taskline into prose. Lead-in framing ("I'm running …") is
    /// stripped so the sentence reads as a taskline. Returns null when there is no such
    /// sentence.</summary>
    public static string? LastSentence(string text, int? limit)
    {
        // Splits on single line breaks, so the "paragraph" here is the last non-empty line, not
        // the last blank-line block.
        var paras = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(p => p.Trim(' ', '\t')).Where(p => p.Length > 0).ToList();
        if (paras.Count == 0) return null;

        // Markdown is removed before the leading markers, so `- **Run the tests.**` reads as `Run
        // the tests.`.
        var sentences = SplitSentences(StripLeadingMarkers(Plain(paras[^1])));
        // A final sentence under 3 characters is treated as no sentence at all.
        if (sentences.Count == 0 || sentences[^1].Length < 3) return null;
        // The lead-in goes first so the limit is spent on the remaining words.
        return Clip(WithoutLeadIn(sentences[^1]), limit);
    }

    /// <summary>Drops an obvious "here comes the sentence" lead-in so the message's summary sentence
    /// reads as the command's taskline. Conservative: returns the sentence unchanged when nothing
    /// leads in, or when removing the lead-in would leave too little.</summary>
    public static string WithoutLeadIn(string sentence)
    {
        // Lowercased for the test only; the cut is taken from the original, so its case survives.
        var low = sentence.ToLowerInvariant();
        string? hit = null;
        foreach (var p in LeadIns)
            if (low.StartsWith(p, StringComparison.Ordinal)) { hit = p; break; }
        // The first listed prefix to match wins, which is why longer forms are placed ahead of
        // shorter ones.
        if (hit is null) return sentence;
        var bare = sentence[hit.Length..].Trim(' ', '\t');
        // Keeps the original when under 8 characters remain: "Running tests" would leave "tests"
        // (5), so it stays as it is.
        if (bare.Length < 8) return sentence;
        return char.ToUpperInvariant(bare[0]) + bare[1..];
    }

    // Lead-ins that introduce what the job is about to do — and so read as noise when joined to the
    // command as its taskline ("I'm starting a worker on the period-correction rule" → drop the
    // framing). More specific ones come first so they win.
    private static readonly string[] LeadIns =
    [
        "i'm starting a worker on ", "i'm starting a worker to ",
        "starting a worker on ", "starting a worker to ",
        "i'm kicking off ", "i'm starting ", "i'm running ", "i'm launching ",
        "i'll run ", "i'll start ", "let me run ", "let me start ",
        "now running ", "now starting ", "now ", "running ", "starting ",
        "kicking off ", "launching ",
    ];

    /// <summary>A command's argv as the shell would split it — single and double quotes group,
    /// backslashes don't.</summary>
    public static List<string> ShellWords(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        // Holds the quote character while inside a quoted run; null when outside.
        char? quote = null;
        // Marks that a token has begun even if it is still empty, so `""` yields an empty token
        // rather than nothing.
        var started = false;
        foreach (var c in command)
        {
            if (quote is char q)
            {
                // Inside quotes everything is literal, including whitespace and the other quote
                // character, until the same quote closes.
                if (c == q) quote = null; else current.Append(c);
                continue;
            }
            // Quotes join onto neighbouring text: `a"b c"d` is one token `ab cd`.
            if (c is '"' or '\'') { quote = c; started = true; continue; }
            if (char.IsWhiteSpace(c))
            {
                if (started || current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); started = false; }
                continue;
            }
            current.Append(c);
            started = true;
        }
        // Flushes the last token; an unclosed quote keeps everything after it in that token.
        if (started || current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>The agent's last paragraph — its own words AROUND the handoff: why it is
    /// waiting on this command, then the step-by-step that orders it, kept whole and in order
    /// and clipped when it runs long.
    ///
    /// Null when it is barely longer than the taskline, or too short to say anything.</summary>
    private static string? ContextParagraph(string text, string? headline)
    {
        // Splits on blank lines, flattening each block with Plain and dropping the empty ones.
        var paras = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Select(text.Replace("\r\n", "\n", StringComparison.Ordinal).Split("\n\n"), Plain),
            p => p.Length > 0));
        if (paras.Count == 0) return null;
        var body = StripLeadingMarkers(paras[^1]);
        // Capped at 360 characters: 359 kept plus the ellipsis.
        var clipped = body.Length > 360 ? body[..359].TrimEnd(' ', '\t') + "…" : body;
        // Dropped when it adds 16 characters or fewer over the headline: a 50-character headline
        // with a 60-character paragraph gives null.
        if (headline is not null && clipped.Length <= headline.Length + 16) return null;
        // Anything under 24 characters says too little to show.
        return clipped.Length < 24 ? null : clipped;
    }

    /// <summary>Heading / bullet / quote markers an agent's plan sometimes leads with, so the first
    /// sentence it leaves is the words rather than the formatting characters.</summary>
    private static string StripLeadingMarkers(string text)
    {
        var s = text;
        while (s.Length > 0 && s[0] is '#' or '*' or '-' or '>') s = s[1..].Trim(' ', '\t');
        return s;
    }

    /// <summary>Splits at sentence-ending punctuation followed by a space — the same rule English
    /// prose uses, which is what this reads.</summary>
    private static List<string> SplitSentences(string s)
    {
        var sentences = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            current.Append(c);
            // The end of the text counts as a following space, so a final period closes its
            // sentence; `v1.2` is not split because no space follows the dot.
            var next = i + 1 < s.Length ? s[i + 1] : ' ';
            if (c is '.' or '!' or '?' && next == ' ')
            {
                var t = current.ToString().Trim(' ', '\t');
                if (t.Length > 0) sentences.Add(t);
                current.Clear();
            }
        }
        var rest = current.ToString().Trim(' ', '\t');
        if (rest.Length > 0) sentences.Add(rest);
        // A sentence that names what's next and ends in a colon is a handoff, not a destination:
        // "…the source privacy log keeps coming:" — the command right below it IS what follows.
        return sentences.Select(x => x.EndsWith(':') ? x[..^1] : x).Where(x => x.Length > 0).ToList();
    }

    /// <summary>
    /// Trims, drops one trailing period, then cuts to the limit with a word-trimmed ellipsis.
    /// </summary>
    private static string Clip(string s, int? limit)
    {
        var t = s.Trim(' ', '\t');
        // A single trailing period is dropped, but an ellipsis written as `..` or `...` is kept.
        if (t.EndsWith('.') && !t.EndsWith("..", StringComparison.Ordinal)) t = t[..^1];
        if (limit is not { } n || t.Length <= n) return t;
        // The result never exceeds n characters: with limit 80, a 100-character sentence keeps its
        // first 79, minus trailing blanks, plus "…".
        return t[..(n - 1)].TrimEnd(' ', '\t') + "…";
    }
}
