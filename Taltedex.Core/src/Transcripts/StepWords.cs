using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>Presentation facts for one Steps-card row and its detail sheet: the unexpanded row words,
/// terminal code previews, step headers, detail sections, the copy payload and every duration string.
/// Pure view logic; the one-word layer sits on top of <see cref="ToolLines"/>, the shared excerpt
/// formatter.</summary>
public static class StepWords
{
    /// <summary>
    /// This also sets the threshold for the "+N more" count.
    /// </summary>
    public const int CodeLineCount = 3;

    // ---- one-word layer ------------------------------------------------------------

    /// <summary>One step's words in the unexpanded layer, already past tense. <paramref name="line"/>
    /// is computed by the caller rather than here so a row title and its subtitle share one argument
    /// parse.</summary>
    public static string Words(ToolCall call, ToolLine line)
    {
        if (call.State != ToolState.Failed)
        {
            var plain = ToolWords.PlainLabel(call.Name, ToolArgs.Of(call), call.ArgsText ?? "");
            // A failed step falls through to the generic tense below: the file tools' success
            // sentences ("Wrote skill…") would read as if the write had worked.
            if (plain is not null) return plain;
        }
        // A terminal line's text is just the tool name, so it words the command generically;
        // every other line moves into past tense once the step is done.
        if (call.Name == "terminal" && line.Text == "terminal")
            return call.State == ToolState.Running ? "Running a command" : "Ran a command";
        // Every state except Done keeps the running wording, a failed step included; only Done is
        // moved into past tense.
        if (call.State != ToolState.Done) return line.Text;
        return ToolLines.Done(line.Text);
    }

    /// <summary>The one-word layer for a recorded step.</summary>
    public static string Words(ToolCall call) => Words(call, ToolLines.Line(call));

    // ---- terminal code preview -----------------------------------------------------

    /// <summary>The head of an inline terminal command: up to three lines with tabs widened to
    /// four spaces and surrounding blank lines dropped, and how many lines follow for "+N more"
    /// (zero when nothing does).</summary>
    public static (IReadOnlyList<string> Preview, int More) CodePreview(string code)
    {
        // Only '\n' splits lines, so a CRLF line keeps its trailing '\r'. Trim still treats such a
        // line as blank.
        var lines = code.Split('\n').Select(l => l.Replace("\t", "    ")).ToList();
        // Leading and trailing blank lines carry nothing to preview.
        var content = lines.SkipWhile(l => l.Trim().Length == 0).ToList();
        while (content.Count > 0 && content[^1].Trim().Length == 0) content.RemoveAt(content.Count - 1);
        // Blank lines inside the command are kept and counted: five content lines give three
        // preview lines and More = 2.
        return (content.Take(CodeLineCount).ToList(), Math.Max(0, content.Count - CodeLineCount));
    }

    /// <summary>The collapsed-row continuation for <paramref name="more"/> hidden lines.</summary>
    public static string MoreLines(int more) => more == 1 ? "+1 more line" : $"+{more} more lines";

    // ---- detail sheet --------------------------------------------------------------

    public static bool IsTerminal(ToolCall call) => call.Name is "terminal" or "execute_code";

    /// <summary>The Steps-card heading for <paramref name="call"/>: the step's run summary, and the
    /// generic "Terminal" heading for the two command tools.</summary>
    public static string SheetTitle(ToolCall call) =>
        IsTerminal(call) ? "Terminal" : RunSummary.Summarize([call], call.State == ToolState.Running);

    // ---- tool_describe -------------------------------------------------------------

    /// <summary>What a tool_describe step asked for, as newline separated names, for the Tools
    /// section. Null on other tools or when nothing names anything.</summary>
    public static string? DescribedTools(ToolCall call)
    {
        // Trimming lets a name with stray surrounding whitespace still match.
        if (call.Name.Trim() != "tool_describe") return null;
        // Names whose wording comes back empty are dropped, so the section never holds blank
        // lines.
        var names = ToolWords.DescribedNames(ToolArgs.Of(call)).Select(ToolWords.Words).Where(n => n.Length > 0).ToList();
        return names.Count > 0 ? string.Join("\n", names) : null;
    }

    /// <summary>The sections a detail sheet renders, in order, as (title, body, monospaced) triples
    /// with blank sections dropped and a "Details" fallback when no monospaced section remains.
    /// Editors drop Input.</summary>
    public static IReadOnlyList<(string Title, string Body, bool Mono)> Sections(ToolCall call)
    {
        var sections = new List<(string Title, string Body, bool Mono)>();
        var args = ToolArgs.Of(call);
        var editors = RunSummary.IsFileEdit(call.Name);

        // The first match wins: command tools show their command, tool_describe its named tools,
        // and file editors no input at all. Everything else shows the JSON arguments, or the raw
        // argument text when there is no JSON.
        if (IsTerminal(call))
            Add("Command", ToolArgs.FirstString(args, ["command", "code"]));
        else if (DescribedTools(call) is { } described)
            Add("Tools", described);
        else if (!editors)
            Add("Input", call.ArgsJson ?? call.ArgsText);

        // The result text is preferred over the summary, and a failed step titles it "Error".
        var output = call.ResultText ?? call.Summary;
        Add(call.State == ToolState.Failed ? "Error" : "Output", output);
        if (call.DurationSeconds is { } d && FormatDuration(d) is { Length: > 0 } f)
            Add("Duration", f, false);

        // Duration is the only non-monospaced section besides this fallback, so a step left with
        // just a duration, or with nothing, gets the Details note.
        if (sections.Count(s => s.Mono) == 0)
            Add("Details", "No details for this step.", false);
        return sections;

        // Adds a section unless its body is blank or an empty object or array.
        void Add(string name, string value, bool mono = true)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Whitespace is stripped only for this check. "{ }" and "[\n]" therefore count as
            // empty, while the stored body keeps its original layout.
            var trimmed = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (trimmed is "{}" or "[]") return;
            sections.Add((name, value, mono));
        }
    }

    /// <summary>The line under the sheet's title: the edited file's path when the summary doesn't
    /// already say it, and "Failed" for a failed step, joined with " · ". Null when neither applies.</summary>
    public static string? Subtitle(ToolCall call)
    {
        var parts = new List<string>();
        var summary = RunSummary.Summarize([call], call.State == ToolState.Running);
        if (RunSummary.IsFileEdit(call.Name))
        {
            var path = ToolArgs.FirstString(ToolArgs.Of(call), ["path", "file", "filepath"]);
            // A path equal to the summary is skipped so the title and subtitle do not repeat it.
            if (path.Length > 0 && path != summary) parts.Add(path);
        }
        if (call.State == ToolState.Failed) parts.Add("Failed");
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>The plain-text export: the run summary, then each section as its title and body
    /// paragraph, blank-line separated. The trailing "Details" fallback is display furniture, not
    /// part of what the tool did.</summary>
    public static string CopyText(ToolCall call) => string.Join("\n\n",
        new[] { RunSummary.Summarize([call], call.State == ToolState.Running) }
            .Concat(Sections(call).Where(s => s.Title != "Details").Select(s => s.Title + "\n" + s.Body)));

    // ---- durations -----------------------------------------------------------------

    /// <summary>A finished step's duration as one short compact unit: milliseconds under a second,
    /// one-decimal seconds under ten, whole seconds under a minute, then "m" / "m s" /
    /// "h" / "h m". Empty when the duration is negative or non-finite, so the caller picks its own
    /// placeholder.</summary>
    public static string FormatDuration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return "";
        // Anything under a second shows at least "1ms": 0.0004 reads "1ms" and 0.25 reads "250ms".
        if (seconds < 1) return $"{Math.Max(1, (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero))}ms";
        if (seconds < 60) return seconds < 10
            ? seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s"
            : $"{(int)Math.Round(seconds, MidpointRounding.AwayFromZero)}s";
        // Past a minute the value is rounded to whole seconds first, so 125.4 gives "2m 5s". From
        // an hour on the seconds are dropped, so 3725 gives "1h 2m".
        var total = (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
        var minutes = total / 60;
        var s = total % 60;
        if (minutes < 60) return s > 0 ? $"{minutes}m {s}s" : $"{minutes}m";
        var h = minutes / 60;
        var m = minutes % 60;
        return m > 0 ? $"{h}h {m}m" : $"{h}h";
    }

    /// <summary>A live duration as terse elapsed text: "45s", "2:07", "1:02:03" for an hour.</summary>
    public static string FormatElapsed(int seconds)
    {
        // Negative input clamps to "0s". 127 gives "2:07" and 3723 gives "1:02:03".
        var s = Math.Max(0, seconds);
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s / 60}:{s % 60:00}";
        return $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    /// <summary>"Thought for 7s" for a finished round, "Thought briefly" under a second, "Thinking"
    /// while it streams, plain "Thought" when no timing was kept.</summary>
    public static string ThoughtTitle(double? seconds, bool live)
    {
        if (live) return "Thinking";
        if (seconds is not { } s) return "Thought";
        // The fraction is truncated, so 0.9 reads "Thought briefly" and 7.8 reads "Thought for
        // 7s". Rounds of a minute or more use the clock form, as in "Thought for 2:07".
        var whole = (int)s;
        return whole == 0 ? "Thought briefly" : "Thought for " + FormatElapsed(whole);
    }
}
