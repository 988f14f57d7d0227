/*
 * Turns each entry of a background process list into an immutable record and words its state for
 * display. ParseList reads the JSON into records, skipping entries that have no id. Display
 * properties all start from CleanTail, which feeds CleanOutput, then OutputLines, then LastLine,
 * TailLines and EarlierPreviewLines. WithTranscriptMatch returns a copy carrying bot wording,
 * which Headline, Detail and Title then prefer over the raw command. Elapsed time comes from an
 * uptime snapshot plus the time since it was observed, or else from the stored start. Static
 * helpers format durations and freshness in whole truncated units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Activity;

/// <summary>
/// One background command from <c>process(action="list")</c>, with the facts the activity chip and
/// the background tasks screen read.
/// </summary>
public sealed record BackgroundProcess(
    string Id,
    string Command,
    string Status,
    double? UptimeSeconds = null,
    int? ExitCode = null,
    string? OutputTail = null,
    string? Cwd = null,
    DateTimeOffset? StartedAt = null,
    int? Pid = null,
    IReadOnlyList<string>? WatchPatterns = null,
    string? WatchHit = null,
    DateTimeOffset? LastOutputAt = null
)
{
    /// <summary>
    /// Gives an empty id and command with status "running", so a default instance counts as
    /// running.
    /// </summary>
    public BackgroundProcess() : this("", "", "running") { }

    /// <summary>
    /// Because the record declares WatchPatterns itself, the compiler generates no property for the
    /// positional parameter. This initializer runs the constructor argument through the same
    /// null-to-empty rule the init accessor uses, so both construction and object initializers give
    /// a non-null list.
    /// </summary>
    private IReadOnlyList<string> _watchPatterns = WatchPatterns is null
        ? ValueList<string>.Empty
        : WatchPatterns as ValueList<string> ?? new ValueList<string>(WatchPatterns);

    /// <summary>Output patterns the command is watched for; never null.</summary>
    public IReadOnlyList<string> WatchPatterns
    {
        get => _watchPatterns;
        // A null list becomes empty, an existing ValueList is kept as it is, and any other list is
        // passed to a new ValueList.
        init => _watchPatterns = value is null
            ? ValueList<string>.Empty
            : value as ValueList<string> ?? new ValueList<string>(value);
    }

    // -- main, detail, output sourcing chips read ---------------------------------------------

    /// <summary>What the tool-call card chip speaks for this command.</summary>
    public string? BotWords { get; init; }

    /// <summary>The longest words a Taltedex matching tool wrote, without shortening on screen.</summary>
    public string? FullBotWords { get; init; }

    /// <summary>The honest note the transcript match left, or <c>null</c> when it landed.</summary>
    public string? BotNote { get; init; }

    /// <summary>The full bash command the matching tool used, when full verbs need it.</summary>
    public string? FullCommand { get; init; }

    /// <summary>
    /// The match is ordinal and case-sensitive, so any status other than exactly "running" reads as
    /// exited in Detail.
    /// </summary>
    public bool IsRunning => string.Equals(Status, "running", StringComparison.Ordinal);

    /// <summary>Words the user reads for this command: the matching tool's, not the raw bash.</summary>
    public string? EffectiveCommand => FullCommand ?? Command;

    /// <summary>Main line for the tasks screen — "Starting dev server" not the raw command.</summary>
    public string Headline => BackgroundJobWords.Headline(EffectiveCommand, BotWords);

    /// <summary>
    /// <see cref="Headline"/> without a length cut — the containing column breaks the words onto
    /// lines, so a command never ends in an ellipsis. Settled jobs carry FullBotWords in the probe
    /// snapshot; this keeps the rest honest without pre-truncating on screen.
    /// </summary>
    public string FullHeadline => BackgroundJobWords.FullHeadline(EffectiveCommand, FullBotWords, BotWords);

    /// <summary>Where it runs, when the bot or shell said so — never the raw command under <see cref="Headline"/>.</summary>
    public string DetailLine => BackgroundJobWords.Detail(EffectiveCommand, Cwd, Headline);

    /// <summary>
    /// Short noun for the transcript card and bossy bar — what kind of long job was running,
    /// not the prose of the checker that wrote about it.
    /// </summary>
    public string Title
    {
        get
        {
            // The generic fallback noun is replaced with a capitalised label; every other title
            // passes through unchanged.
            var t = BackgroundTaskText.Title(EffectiveCommand);
            return t == "background process" ? "Background command" : t;
        }
    }

    /// <summary>Command line for output that is still empty — never a frozen warm-up sentence.</summary>
    public string QuietLine => BackgroundTaskText.QuietLine(EffectiveCommand);

    public string Detail
    {
        get
        {
            // For example, a job that is not running with ExitCode 1 gives "Exited (code 1)", and
            // a running job with uptime 125.9 is truncated to 125 and gives "Running · 2m".
            if (!IsRunning) return ExitCode is { } code ? $"Exited (code {code})" : "Exited";
            return UptimeSeconds is { } seconds ? "Running · " + FormatDuration((int)seconds) : "Running";
        }
    }

    /// <summary>
    /// <see cref="OutputTail"/> with terminal escapes stripped, carriage-return progress collapsed
    /// and blank lines at both ends trimmed. The activity chip, latest-output column and detail
    /// panel all read this rather than the raw tail.
    /// </summary>
    public string CleanOutput => CleanTail(OutputTail);

    /// <summary>Non-blank lines of <see cref="CleanOutput"/>, in the order they were written.</summary>
    public IReadOnlyList<string> OutputLines
    {
        get
        {
            // Nothing is cached, so every read of this or of the properties built on it cleans the
            // tail again.
            var clean = CleanOutput;
            if (clean.Length == 0) return Array.Empty<string>();

            var lines = new List<string>();
            foreach (var part in clean.Split('\n'))
            {
                // Only spaces and tabs are trimmed from the ends. Whitespace-only lines drop out,
                // so indexes here do not line up with the raw tail's lines.
                var trimmed = part.Trim(' ', '\t');
                if (trimmed.Length > 0) lines.Add(trimmed);
            }
            return lines;
        }
    }

    /// <summary>
    /// Empty when there is no output, which is the case StatusLine tests to fall back to quiet
    /// wording.
    /// </summary>
    public string LastLine => OutputLines is { Count: > 0 } lines ? CapLine(lines[^1]) : "";

    /// <summary>Last two output lines newest-last, each capped — enough context to know whether it is still moving.</summary>
    public string TailLines
    {
        get
        {
            var lines = OutputLines;
            if (lines.Count == 0) return "";
            var start = Math.Max(0, lines.Count - 2);
            var slice = new string[lines.Count - start];
            for (int i = 0; i < slice.Length; i++)
                slice[i] = CapLine(lines[start + i]);
            return string.Join("\n", slice);
        }
    }

    /// <summary>Up to two older lines for preview — excludes the line already shown as latest.</summary>
    public IReadOnlyList<string> EarlierPreviewLines
    {
        get
        {
            var lines = OutputLines;
            if (lines.Count <= 1) return Array.Empty<string>();
            var latest = lines.Count - 1;
            var start = Math.Max(0, latest - 2);
            var slice = new string[latest - start];
            for (int i = 0; i < slice.Length; i++)
                slice[i] = CapLine(lines[start + i]);
            return slice;
        }
    }

    /// <summary>
    /// When there is no output, the wording comes from the command and the whole seconds of uptime,
    /// which may be null.
    /// </summary>
    public string StatusLine => LastLine.Length > 0
        ? LastLine
        : BackgroundJobWords.QuietLine(EffectiveCommand, (int?)UptimeSeconds);

    /// <summary>
    /// Uptime is truncated to whole seconds, so 3725.9 gives "Background task · 1h 2m".
    /// </summary>
    public string ChipWords => UptimeSeconds is { } seconds ? "Background task · " + FormatDuration((int)seconds) : "Background task";

    /// <summary>
    /// Empty when no last-output time was reported, so callers can test for length and hide it.
    /// </summary>
    public string FreshnessWords(DateTimeOffset now) =>
        LastOutputAt is { } at ? FormatFreshness(at, now) : "";

    /// <summary>
    /// Whole seconds on the ticker during a gap. Uses a reported <c>uptime_seconds</c> snapshot when
    /// present (observed at <paramref name="observedAt"/>), otherwise elapsed since the stored start.
    /// </summary>
    public int? ElapsedSeconds(DateTimeOffset? observedAt, DateTimeOffset now)
    {
        if (UptimeSeconds is { } upSeconds)
        {
            // A negative snapshot clamps to zero. Time since observation counts in whole seconds
            // and never goes below zero. For example, uptime 90.7 observed 10.4 s ago gives 90 +
            // 10 = 100.
            var baseSec = Math.Max(0, (int)upSeconds);
            if (observedAt is not { } obs) return baseSec;
            var extra = Math.Max(0, (int)Math.Floor((now - obs).TotalSeconds));
            return Math.Max(0, baseSec + extra);
        }

        // With no snapshot, the count runs from the stored start, and a start later than now gives
        // 0.
        if (StartedAt is { } started)
            return Math.Max(0, (int)Math.Floor((now - started).TotalSeconds));

        // Null when neither uptime nor start is known.
        return null;
    }

    /// <inheritdoc cref="ElapsedSeconds(DateTimeOffset?, DateTimeOffset)"/>
    public int? ElapsedSeconds(double? observedAtUnixSeconds, double nowUnixSeconds)
    {
        // Follows the same rules as the other overload, with both times given as Unix seconds that
        // may be fractional.
        if (UptimeSeconds is { } upSeconds)
        {
            var baseSec = Math.Max(0, (int)upSeconds);
            if (observedAtUnixSeconds is not { } obs) return baseSec;
            var extra = Math.Max(0, (int)Math.Floor(nowUnixSeconds - obs));
            return Math.Max(0, baseSec + extra);
        }

        if (StartedAt is { } started)
        {
            // The start is converted to Unix seconds at millisecond precision so it can be
            // subtracted from nowUnixSeconds.
            var startedUnix = started.ToUnixTimeMilliseconds() / 1000.0;
            return Math.Max(0, (int)Math.Floor(nowUnixSeconds - startedUnix));
        }

        return null;
    }

    /// <summary>Best-effort wall-clock start for sorting and copy.</summary>
    public DateTimeOffset? StartDate(DateTimeOffset? observedAt)
    {
        // A reported start wins. Otherwise the observation time is moved back by the uptime, so
        // uptime 30 gives a start 30 s before the observation.
        if (StartedAt is { } started) return started;
        if (UptimeSeconds is { } up && observedAt is { } obs)
            return obs.AddSeconds(-up);
        return null;
    }

    /// <summary>Bot receipt for this job's command, without mutating the process snapshot.</summary>
    public BackgroundProcess WithTranscriptMatch(IReadOnlyList<ChatMessage> messages)
    {
        // Matching uses the raw Command, not EffectiveCommand, so an earlier match's FullCommand
        // never steers the lookup. With no match the same instance comes back; with a match,
        // "with" copies every other value, the watch list included.
        var match = BackgroundJobWords.Match(Command, messages);
        return match is null
            ? this
            : this with
            {
                BotWords = match.BotWords,
                FullBotWords = match.FullBotWords,
                BotNote = match.BotNote,
                FullCommand = match.FullCommand,
            };
    }

    /// <summary>Compact label for running jobs — null when none are running.</summary>
    public static string? FormatChipWords(IReadOnlyList<BackgroundProcess> running) =>
        running.Count switch
        {
            0 => null,
            1 => running[0].ChipWords,
            var n => $"{n} background tasks",
        };

    public static string FormatFreshness(DateTimeOffset since, DateTimeOffset now)
    {
        // A since-time later than now clamps to 0, and under 5 s reads as just now. For example,
        // 75 s gives "Updated 1m ago".
        var seconds = Math.Max(0, (int)Math.Floor((now - since).TotalSeconds));
        return seconds < 5 ? "Updated just now" : "Updated " + FormatDuration(seconds) + " ago";
    }

    public static string FormatFreshness(double sinceUnixSeconds, double nowUnixSeconds)
    {
        // Follows the same rules as the DateTimeOffset overload, with both times as Unix seconds.
        var seconds = Math.Max(0, (int)Math.Floor(nowUnixSeconds - sinceUnixSeconds));
        return seconds < 5 ? "Updated just now" : "Updated " + FormatDuration(seconds) + " ago";
    }

    public static string FormatDuration(int seconds)
    {
        // Negative input clamps to 0. Units truncate rather than round: 59 gives "59s", 119 gives
        // "1m", 3600 gives "1h", and 5430 gives "1h 30m" because the remainder is 1830 s, which is
        // 30 whole minutes.
        var s = Math.Max(0, seconds);
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s / 60}m";
        var rem = s % 3600 / 60;
        return rem == 0 ? $"{s / 3600}h" : $"{s / 3600}h {rem}m";
    }

    /// <summary>Strip terminal escapes, collapse carriage-return progress to its last segment, and trim blank lines at both ends.</summary>
    public static string CleanTail(string? raw)
    {
        // Null and empty both give an empty string, so OutputLines sees no lines.
        if (string.IsNullOrEmpty(raw)) return "";

        // CRLF is normalised first, so any "\r" left afterwards marks an in-line redraw such as a
        // progress bar.
        var text = raw!.Replace("\r\n", "\n");
        if (text.Contains('\u001B')) text = AnsiEscape.Replace(text, "");

        if (text.Contains('\r'))
        {
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Only the last non-empty segment survives. "10%\r50%\r100%" gives "100%",
                // "done\r" keeps "done", and a line of only "\r" becomes empty.
                if (!lines[i].Contains('\r')) continue;
                var tail = lines[i].Split('\r', StringSplitOptions.RemoveEmptyEntries);
                lines[i] = tail.Length > 0 ? tail[^1] : "";
            }
            text = string.Join("\n", lines);
        }

        // Only blank lines at the two ends are removed. Blank lines in the middle stay, and
        // OutputLines drops them later.
        var nonEmpty = text.Split('\n');
        var start = 0;
        var end = nonEmpty.Length - 1;
        while (start <= end && string.IsNullOrWhiteSpace(nonEmpty[start])) start++;
        while (end >= start && string.IsNullOrWhiteSpace(nonEmpty[end])) end--;
        // This happens when every line is blank or whitespace.
        if (start > end) return "";
        return string.Join("\n", nonEmpty[start..(end + 1)]);
    }

    /// <summary>
    /// Matches ECMA-48 escapes: CSI sequences with parameters, intermediates and a final byte, OSC
    /// strings ended by BEL or ESC backslash, and two-character ESC sequences. The pattern only
    /// runs when an ESC is present.
    /// </summary>
    private static readonly Regex AnsiEscape = new(
        @"\x1B(?:\[[0-9;?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])",
        RegexOptions.Compiled);

    /// <summary>Parse <c>process(list)</c> JSON — <c>{"processes":[...]}</c> or a bare array.</summary>
    public static IReadOnlyList<BackgroundProcess> ParseList(JsonNode? json)
    {
        // The object's "processes" array is tried first, then the node itself as an array.
        // Anything else gives an empty list.
        var items = J.Get(json, "processes") as JsonArray ?? json as JsonArray;
        if (items is null) return Array.Empty<BackgroundProcess>();
        var list = new List<BackgroundProcess>(items.Count);
        foreach (var raw in items)
        {
            // Null entries and entries with neither session_id nor id are skipped, so the result
            // can be shorter than the array.
            if (raw is null) continue;
            var id = J.Text(raw, "session_id") ?? J.Text(raw, "id");
            if (id is null) continue;

            // Uptime is kept only when finite and non-negative. Otherwise it is null, and elapsed
            // time falls back to the start.
            double? parsedUptime = ActivityJson.Num(J.Get(raw, "uptime_seconds")) is { } up && double.IsFinite(up) && up >= 0
                ? up
                : null;

            var watchPatterns = new List<string>();
            if (J.Get(raw, "watch_patterns") is JsonArray patterns)
            {
                foreach (var pattern in patterns)
                {
                    // Entries that give no text or only whitespace are dropped, and the rest are
                    // trimmed.
                    var trimmed = ActivityJson.StrOrNull(pattern)?.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) watchPatterns.Add(trimmed!);
                }
            }

            // output_tail is preferred, then output_preview, then an empty string, so parsed
            // entries never carry a null tail.
            var outputTail = ActivityJson.StrOrNull(J.Get(raw, "output_tail"))
                ?? ActivityJson.StrOrNull(J.Get(raw, "output_preview"))
                ?? "";

            // A missing command becomes an empty string and a missing status becomes "running", so
            // an entry without a status counts as running.
            list.Add(new BackgroundProcess(
                Id: id,
                Command: ActivityJson.StrOrNull(J.Get(raw, "command")) ?? "",
                Status: ActivityJson.StrOrNull(J.Get(raw, "status")) ?? "running",
                UptimeSeconds: parsedUptime,
                ExitCode: ActivityJson.Int(J.Get(raw, "exit_code")),
                OutputTail: outputTail,
                Cwd: J.Text(raw, "cwd"),
                StartedAt: ParseTimestamp(J.Get(raw, "started_at")),
                Pid: ActivityJson.Int(J.Get(raw, "pid")),
                WatchPatterns: watchPatterns,
                WatchHit: J.Text(raw, "watch_hit"),
                LastOutputAt: ParseTimestamp(J.Get(raw, "last_output_at"))
            ));
        }
        return list;
    }

    // ISO 8601 layouts the bridge sends, with or without an offset.
    private static readonly string[] IsoTimestampFormats =
    {
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
        "yyyy-MM-dd'T'HH:mm:ssK",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFF",
        "yyyy-MM-dd'T'HH:mm:ss.SSS",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFF",
        "yyyy-MM-dd HH:mm:ss.SSS",
        "yyyy-MM-dd HH:mm:ss",
    };

    /// <summary>
    /// These are the DateTimeOffset limits in Unix milliseconds. Scaled numbers outside them are
    /// rejected, because FromUnixTimeMilliseconds would throw on them.
    /// </summary>
    private static readonly double MinUnixTimeMilliseconds = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    private static readonly double MaxUnixTimeMilliseconds = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    public static DateTimeOffset? ParseTimestamp(JsonNode? value)
    {
        if (value is null) return null;

        // A number is read as Unix seconds, possibly fractional, and scaled to milliseconds, so
        // 2.5 becomes 2500. Zero and negative numbers skip this branch.
        if (ActivityJson.Num(value) is { } millis && double.IsFinite(millis) && millis > 0)
        {
            var milliseconds = millis * 1000.0;
            if (!double.IsFinite(milliseconds) || milliseconds < MinUnixTimeMilliseconds || milliseconds > MaxUnixTimeMilliseconds)
                return null;
            return DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds);
        }

        var raw = ActivityJson.StrOrNull(value)?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;

        // The exact layouts are tried first, and AssumeLocal gives stamps without an offset the
        // local offset. The looser parse that follows runs only when the text holds both '-' and
        // ':'.
        if (DateTimeOffset.TryParseExact(raw, IsoTimestampFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var exact))
            return exact;

        // RFC-3339 or other full-offset stamp DateTimeOffset can always carry.
        if (raw.Contains('-') && raw.Contains(':')
            && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var loose))
            return loose;

        return null;
    }

    /// <summary>
    /// A longer line is cut to 159 characters plus an ellipsis, so a capped line is exactly 160
    /// characters.
    /// </summary>
    private static string CapLine(string line) => line.Length <= MaxLineLen ? line : line[..(MaxLineLen - 1)] + "…";

    /// <summary>
    /// The cap applies to LastLine, TailLines and EarlierPreviewLines, but not to OutputLines or
    /// CleanOutput.
    /// </summary>
    private const int MaxLineLen = 160;
}
