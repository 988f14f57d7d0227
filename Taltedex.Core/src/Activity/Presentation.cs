/*
 * Formats reasoning timers and helper cards for the activity view. ReasoningClock is fed by
 * repeated Note calls. For each message id and part index, it records when a non-blank reasoning
 * part was first seen and when it was first judged closed. Seconds turns those pairs into
 * whole-second durations, which ThoughtTitle renders, and Reset drops all recorded state.
 * SubagentWords is stateless: it maps SubagentProgress snapshots to status text, count lines,
 * elapsed timers and capped lists of steps and files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;

namespace Taltedex.Core.Activity;

/// <summary>Per-reasoning-part thinking durations for a streaming message.</summary>
public sealed class ReasoningClock
{
    /// <summary>
    /// Message id to part index to the time that part was first seen with non-blank text.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, DateTimeOffset>> _starts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Message id to part index to the time that part was first judged closed. TryAdd keeps the
    /// earliest value.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, DateTimeOffset>> _ends =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Ids still being watched. An id leaves only when its message is no longer found or has
    /// stopped streaming.
    /// </summary>
    private readonly HashSet<string> _tracked = new(StringComparer.Ordinal);

    /// <summary>Injected time source so durations are deterministic.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Records first-visible and close times for every reasoning part.</summary>
    public void Note(string? streamingId, Func<string, ChatMessage?> find)
    {
        // Ids added on earlier calls stay tracked, so a message that finished between calls still
        // gets its end times recorded here.
        if (streamingId is not null)
        {
            _tracked.Add(streamingId);
        }

        if (_tracked.Count == 0)
        {
            return;
        }

        // One timestamp serves the whole pass, so every part that starts or closes in this call
        // shares it.
        var now = Clock();
        // The loop works on a snapshot because it removes ids from _tracked.
        foreach (var id in _tracked.ToList())
        {
            var message = find(id);
            if (message is null)
            {
                _tracked.Remove(id);
                continue;
            }

            // Scans backwards for the last visible part, or -1 if none. Whitespace-only text and
            // reasoning do not count as visible, while any other part kind does.
            var lastVisible = -1;
            for (var i = message.Parts.Count - 1; i >= 0; i--)
            {
                if (IsVisible(message.Parts[i]))
                {
                    lastVisible = i;
                    break;
                }
            }

            for (var i = 0; i < message.Parts.Count; i++)
            {
                if (message.Parts[i] is not ReasoningPart part ||
                    part.Text.Trim().Length == 0)
                {
                    continue;
                }

                if (!_starts.TryGetValue(id, out var starts))
                {
                    starts = _starts[id] = [];
                }

                starts.TryAdd(i, now);
                // A part stays open only while the message streams and no visible part follows it.
                // For example, streaming parts [reasoning, text "Hi"] give lastVisible 1, so the
                // reasoning at 0 closes now. With streaming [reasoning] alone, 0 >= 0 keeps it
                // open.
                if (!(message.IsStreaming && i >= lastVisible))
                {
                    if (!_ends.TryGetValue(id, out var ends))
                    {
                        ends = _ends[id] = [];
                    }

                    ends.TryAdd(i, now);
                }
            }

            // The end times are recorded in the loop above before the finished message is dropped.
            if (!message.IsStreaming)
            {
                _tracked.Remove(id);
            }
        }
    }

    private static bool IsVisible(ChatPart part) => part switch
    {
        TextPart text => text.Text.Trim().Length > 0,
        ReasoningPart reasoning => reasoning.Text.Trim().Length > 0,
        _ => true
    };

    /// <summary>Wall-clock seconds per part index.</summary>
    public IReadOnlyDictionary<int, double> Seconds(string messageId)
    {
        // A message with no closed part has no _ends entry and yields an empty map. Parts that
        // have started but not closed are left out.
        if (!_starts.TryGetValue(messageId, out var starts) ||
            !_ends.TryGetValue(messageId, out var ends))
        {
            return new Dictionary<int, double>();
        }

        var result = new Dictionary<int, double>();
        foreach (var (i, start) in starts)
        {
            if (ends.TryGetValue(i, out var end))
            {
                // The duration is floored and clamped at zero, so 2.9 s gives 2 and a negative gap
                // gives 0.
                result[i] = Math.Floor(Math.Max(0, (end - start).TotalSeconds));
            }
        }

        return result;
    }

    /// <summary>Clears tracking (navigation away).</summary>
    public void Reset()
    {
        _starts.Clear();
        _ends.Clear();
        _tracked.Clear();
    }

    /// <summary>Past-tense title for a reasoning row.</summary>
    public static string ThoughtTitle(double? seconds, bool live)
    {
        if (live)
        {
            return "Thinking";
        }

        if (seconds is not { } value)
        {
            return "Thought";
        }

        // The cast truncates, so anything under one second reads "Thought briefly". For example,
        // 75.4 gives 75, which is passed to FormatElapsed.
        var whole = (int)value;
        return whole == 0 ? "Thought briefly" : "Thought for " + SubagentRules.FormatElapsed(whole);
    }
}

/// <summary>Wording + formatting shared by the helper cards.</summary>
public static class SubagentWords
{
    public const string StepsPlaceholder = "Choose a helper to see its steps.";
    public const string SteerPlaceholder = "Steer this helper…";
    public const string Steer = "Steer";
    public const string Stop = "Stop";
    public const string TruncatedOutput = "Showing the latest 16 KB";
    public const string SteerQueued = "Queued for the next checkpoint";
    public const string StopRequested = "Stop requested";
    public const string Rejected = "The helper didn’t accept your message.";
    public const int FoldedOutputLines = 12;
    /// <summary>
    /// ShownSteps caps the list Steps returns, and ShownFiles caps the list Files returns.
    /// </summary>
    public const int ShownSteps = 12;
    public const int ShownFiles = 8;

    public static string FormatElapsed(int seconds) => SubagentRules.FormatElapsed(seconds);

    /// <summary>Human status line for a helper's lifecycle state.</summary>
    public static string Status(SubagentStatus s) => s switch
    {
        SubagentStatus.Running => "Running",
        SubagentStatus.Queued => "Queued",
        SubagentStatus.Dispatched => "Dispatched · status unavailable",
        SubagentStatus.Completed => "Done",
        SubagentStatus.Failed => "Failed",
        _ => "Stopped"
    };

    /// <summary>Whole seconds for a helper.</summary>
    public static int Elapsed(SubagentProgress child, double now)
    {
        // A live helper counts from StartedAt to the caller's now. A finished one prefers a
        // positive DurationSeconds, rounded through ActivityJson.Round, and otherwise uses
        // UpdatedAt minus StartedAt clamped at zero.
        if (child.IsLive)
        {
            return (int)(now - child.StartedAt);
        }

        if (child.DurationSeconds is { } seconds && seconds > 0)
        {
            return (int)ActivityJson.Round(seconds);
        }

        return (int)Math.Max(0, child.UpdatedAt - child.StartedAt);
    }

    /// <summary>Elapsed timer text for a helper.</summary>
    public static string Timer(SubagentProgress child, double now) =>
        FormatElapsed(Elapsed(child, now));

    /// <summary>One-line description under a helper's goal.</summary>
    public static string RowLine(SubagentProgress child)
    {
        // A finished helper with a summary shows it. Otherwise the row shows the newest stream
        // entry, or a placeholder chosen by status.
        if (!child.IsLive && !string.IsNullOrEmpty(child.Summary))
        {
            return child.Summary!;
        }

        return child.Stream.Count > 0
            ? child.Stream[child.Stream.Count - 1].Text
            : (child.Status == SubagentStatus.Queued
                ? "Queued"
                : "Waiting for activity");
    }

    /// <summary>Accessibility label for a helper row.</summary>
    public static string RowAccessibilityLabel(SubagentProgress child) =>
        child.Goal + ", " + Status(child.Status);

    /// <summary>Back-navigation title.</summary>
    public static string BackRow(int count) =>
        count == 1 ? "All Helpers" : $"All {count} Helpers";

    /// <summary>Back-navigation right value.</summary>
    public static string BackRowValue(int live) =>
        live > 0 ? $"{live} running" : "All finished";

    /// <summary>Counts line joined with " · " segments.</summary>
    public static string CountLine(IReadOnlyCollection<SubagentProgress> children)
    {
        // The total is always present, and running and queued are appended only when non-zero. For
        // example, three children with one running give "3 helpers · 1 running".
        var segments = new List<string>
        {
            children.Count == 1 ? "1 helper" : $"{children.Count} helpers"
        };
        var running = children.Count(c => c.Status == SubagentStatus.Running);
        var queued = children.Count(c => c.Status == SubagentStatus.Queued);
        if (running > 0)
        {
            segments.Add($"{running} running");
        }

        if (queued > 0)
        {
            segments.Add($"{queued} queued");
        }

        return string.Join(" · ", segments);
    }

    /// <summary>Swipe-row sublabel.</summary>
    public static string HelperCounts(IEnumerable<SubagentStatus> live, int done)
    {
        var states = live.ToList();
        var queued = states.Count(s => s == SubagentStatus.Queued);
        // Every non-queued state in live counts as running, unlike CountLine, which counts only
        // Running. All-zero input gives an empty string.
        var running = states.Count - queued;
        var segments = new List<string>();
        if (running > 0)
        {
            segments.Add($"{running} running");
        }

        if (queued > 0)
        {
            segments.Add($"{queued} queued");
        }

        if (done > 0)
        {
            segments.Add($"{done} done");
        }

        return string.Join(" · ", segments);
    }

    /// <summary>The child's final result, shown verbatim above steps once present.</summary>
    public static string? Result(SubagentProgress child) =>
        !child.IsLive && !string.IsNullOrEmpty(child.Summary) ? child.Summary : null;

    /// <summary>Visible steps: the recent tail, without summary entries once a result is present.</summary>
    public static (IReadOnlyList<SubagentStreamEntry> Shown, int Total) Steps(SubagentProgress child)
    {
        // Once a result exists it is shown above the steps, so Summary entries are dropped. Total
        // counts the list after that filter.
        var steps = Result(child) is null
            ? child.Stream.ToList()
            : child.Stream.Where(e => e.Kind != SubagentStreamKind.Summary).ToList();
        // Keeps the newest ShownSteps entries. For example, 20 steps skip 8 and show the last 12,
        // with Total 20.
        return (steps.Skip(Math.Max(0, steps.Count - ShownSteps)).ToList(), steps.Count);
    }

    /// <summary>Steps header including a truncated count.</summary>
    public static string StepsHeader(int shown, int total) =>
        total <= shown ? "Steps" : $"Steps · latest {shown} of {total}";

    /// <summary>Shown files: writes first, capped.</summary>
    public static (IReadOnlyList<(string Path, bool Written)> Shown, int Total) Files(SubagentProgress child)
    {
        // Written paths come first, then read paths, and only the first ShownFiles are kept. A
        // path in both lists appears twice, and Total is the combined count.
        var all = child.FilesWritten.Select(p => (Path: p, Written: true))
            .Concat(child.FilesRead.Select(p => (Path: p, Written: false))).ToList();
        return (all.Take(ShownFiles).ToList(), all.Count);
    }

    /// <summary>Files header including a truncated count.</summary>
    public static string FilesHeader(int shown, int total) =>
        total <= shown ? "Files" : $"Files · {total}";

    /// <summary>Accessibility label for one file row.</summary>
    public static string FileAccessibilityLabel(string path, bool written) =>
        (written ? "Wrote" : "Read") + " " + path;

    /// <summary>Inline toggle label for a folded output receipt.</summary>
    public static string OutputToggle(bool expanded, int lineCount) =>
        expanded ? "Show Less" : $"Show All {lineCount} Lines";

    /// <summary>Seconds from dispatch to an entry.</summary>
    public static int StepOffset(SubagentStreamEntry entry, SubagentProgress child) =>
        (int)(entry.At - child.StartedAt);
}
