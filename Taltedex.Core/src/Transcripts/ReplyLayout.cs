using Taltedex.Core.Model;
using System.Linq;

namespace Taltedex.Core.Transcripts;

/// The rows one reply becomes — and the one rule for whether work shows at all.
public static class ReplyLayout
{
    /// How many wrapped body lines a bubbles tool row shows before clipping.
    public const int BubbleShownLines = 8;

    /// The reply as an ordered sequence of rows. The ordering is the stream's: parts arrive in
    /// stream order, so walking the parts in order keeps text, reasoning and tool steps exactly
    /// where they happened.
    public static IReadOnlyList<ReplyRow> Build(ChatMessage m, ReplyContext c)
    {
        var rows = new List<ReplyRow>();
        // The open run of consecutive steps. Flush turns it into one row.
        var run = new List<ToolCall>();
        // One-line only: finished steps taken out of the flow for the top row.
        var folded = new List<ToolCall>();
        var oneLine = ToolCallStyleWords.Folds(c.Style);
        // One-line: every finished step across the whole reply, plus the notes between them,
        // gathers into a single faint line at the TOP.
        var thoughts = new List<string>();
        // Index of the first folded note or reasoning. Its measured seconds title a reasoning-only
        // top row.
        int? firstThought = null;
        var thoughtRun = false;
        // Stays -1 when no part draws.
        var lastVisible = -1;

        void Flush(int end)
        {
            if (run.Count == 0) return;
            // A clarify waits on its own row, so its card is never folded into one-line words.
            if (oneLine && !run.Any(d => d.Name == "clarify"))
            {
                folded.AddRange(run);
                run = [];
                return;
            }
            // A run that reaches the newest visible part of a streaming reply is still live.
            var carried = m.IsStreaming && end >= lastVisible;
            var id = run[0].Id;
            if (c.Style == ToolCallStyle.Bubbles && !run.Any(d => d.Name == "clarify"))
            {
                var body = run.Select(ToolLines.Line).ToList();
                var from  = body.Count <= BubbleShownLines ? 0 : body.Count - BubbleShownLines + 1;
                rows.Add(new ToolBubbleRow(id, run, body, from));
            }
            else
            {
                var summary = RunSummary.Summarize(run, carried);
                rows.Add(new StepsRow(id, run, summary, RunSummary.GlyphFor(summary), carried));
            }
            // A new list rather than Clear, because the row just added keeps a reference to this
            // one.
            run = [];
        }

        // The newest renderable part: past it no tool row has finished yet.
        for (var scan = m.Parts.Count - 1; scan >= 0 && lastVisible < 0; scan--)
            if (Draws(m.Parts[scan])) lastVisible = scan;
        // Decided once for the whole reply. The Header style always hides.
        var hidden = StepsHidden(m, c);
        // One-line: the note-sized text between tool steps of a finished reply folds into the top line.
        var progressNotes = oneLine && !hidden ? ProgressNotes(m, c.Working) : new HashSet<int>();

        // Reasoning shows only while the steps are not hidden and the preference allows it.
        var collectReasoning = !hidden && c.ShowReasoning;

        for (var i = 0; i < m.Parts.Count; i++)
        {
            var part = m.Parts[i];
            switch (part)
            {
                case TextPart t:
                    var text = t.Text.Trim();
                    if (text.Length == 0) break;
                    if (progressNotes.Contains(i))
                    {
                        thoughts.Add(text);
                        firstThought ??= i;
                        thoughtRun = false;   // the notes between two tools are ONE thought, not two
                    }
                    else
                    {
                        // Text ends the open run, so those steps take their row above the words.
                        Flush(i - 1);
                        // Several runs fold into ONE CommonMark block so blank lines keep your paragraphs
                        // — no “…” padding that breaks fenced code / tables / quotes. Only words with
                        // nothing between them merge: after a run the words start their own row.
                        if (!thoughtRun && rows.Count > 0 &&
                            rows[^1] is WordsRow w)
                            rows[^1] = w with { Text = w.Text + "\n\n" + text, Streaming = m.IsStreaming };
                        else
                            rows.Add(new WordsRow(text, i, m.IsStreaming));
                        // Later words merge into this row until a step or another part sets
                        // thoughtRun.
                        thoughtRun = false;
                    }
                    break;

                case ReasoningPart r:
                    var reasoning = r.Text.Trim();
                    if (reasoning.Length == 0) break;
                    if (!collectReasoning) break;
                    // One-line folds reasoning into the top row's body instead of a ThoughtRow,
                    // and the open run stays open.
                    if (oneLine)
                    {
                        thoughts.Add(reasoning);
                        firstThought ??= i;
                    }
                    else
                    {
                        Flush(i - 1);
                        // Reasoning at or past the newest visible part of a streaming reply is still live.
                        var live = m.IsStreaming && i >= lastVisible;
                        rows.Add(new ThoughtRow(
                            StepWords.ThoughtTitle(
                                c.ReasoningSeconds is not null && c.ReasoningSeconds.TryGetValue(i, out var elapsed)
                                    ? elapsed
                                    : null,
                                live), reasoning, live, i));
                    }
                    break;

                case ToolPart tp:
                    var call = tp.Call;
                    // A hidden call neither ends the run nor sets thoughtRun, so the words on both
                    // sides of it still merge.
                    if (RunSummary.Hidden(call)) break;
                    // Set before the hidden check, so a step hidden with the rest still splits the
                    // words around it.
                    thoughtRun = true;
                    // Order is fidelity: a call that stands in its own place — a clarify or a finished
                    // design image waiting on YOU, or a delegate that owns its live header — never joins
                    // a run; a run before it is flushed first.
                    if (call.Name is "clarify" or "image_generate" || call.Name == "delegate_task" && !oneLine && !hidden)
                    {
                        // && binds tighter than ||, so clarify and image_generate always reach
                        // here, even when steps are hidden or folded. delegate_task reaches here
                        // only when neither applies.
                        Flush(i - 1);   // the steps before it finish their own row first
                        rows.Add(new CardRow(call));
                    }
                    else if (hidden)
                        break;          // off the screen
                    else if (RunSummary.StandsAlone(call.Name) && !oneLine)
                    {   // a step that stands alone gets a row of its own
                        Flush(i - 1);
                        // The run before is flushed, then the lone step is flushed as its own
                        // one-call run.
                        run = [call];
                        Flush(i);
                    }
                    else
                        run.Add(call);
                    break;

                default:
                    // Any other part ends the run and keeps its stream position as its own row.
                    Flush(i - 1);
                    rows.Add(new PartRow(m.Parts[i], i));
                    thoughtRun = true;
                    break;
            }
        }
        // A trailing run ends at the last index, so in a streaming reply it always counts as live.
        Flush(m.Parts.Count - 1);

        var runningTail = c.Style == ToolCallStyle.Bottom && c.RunningTail;

        // One-line style: the folded steps and notes of the whole reply collapse into a single line
        // at the TOP, unless a Bottom reply's run is still going at its tail.
        if (oneLine)
        {
            // While a Bottom reply runs at its tail, the folded steps and notes draw nowhere.
            if ((folded.Count > 0 || thoughts.Count > 0) && !runningTail)
                rows.Insert(0, OneLineRow(m, folded, thoughts, firstThought, lastVisible, c));
        }

        // Taken before the error rows: a stop after visible content becomes a caption, and a stop
        // before any content becomes its own row.
        var anyOnScreen = rows.Count > 0;
        // An error wins over the interrupted flag.
        switch (m.Error)
        {
            case { } text:
                rows.Add(new ErrorRow(text, c.CanRetry));
                break;
            case var _ when m.Interrupted && anyOnScreen:
                rows.Add(new CaptionRow("Stopped"));
                break;
            case var _ when m.Interrupted:
                rows.Add(new StoppedEarlyRow($"Stopped before {c.BotName} replied", c.CanRetry));
                break;
        }
        return rows;
    }

    private static double? Seconds(ReplyContext c, int part) =>
        c.ReasoningSeconds is not null && c.ReasoningSeconds.TryGetValue(part, out var s) ? s : null;

    /// <summary>
    /// Steps that keep their own row and reset progress-note folding.
    /// </summary>
    private static readonly HashSet<string> OwnRows = new() { "message_agent", "image_generate", "clarify" };

    /// Whether a part stands on its own line. A text or reasoning part draws only with words in it
    /// — whitespace between invisible tool parts must not summon an empty line. A tool part draws
    /// unless it is hidden.
    private static bool Draws(ChatPart p) => p switch
    {
        TextPart t => t.Text.Trim().Length > 0,
        ReasoningPart r => r.Text.Trim().Length > 0,
        ToolPart tp => !RunSummary.Hidden(tp.Call),
        _ => true,
    };
    /// Whether the whole reply's tool steps are hidden: always under the header style, otherwise when
    /// the preference hides them, they are not revealed, and the reply finished without a standing failure.
    public static bool StepsHidden(ChatMessage m, ReplyContext c) =>
        c.Style == ToolCallStyle.Header
        || (c.HideSteps && !c.Revealed && State(m.Parts, c.Working) == StepsState.Done);

    /// The reply's steps culled to their verdict: still running, finished, or stopped on a failure
    /// the reply wrote nothing after.
    public static StepsState State(IReadOnlyList<ChatPart> parts, bool working)
    {
        // A working agent holds the steps open whatever the parts say.
        if (working) return StepsState.Working;
        // The newest failed step holds the steps open unless the reply went on to write text after it.
        var failed = -1;
        for (var i = parts.Count - 1; i >= 0; i--)
            if (parts[i] is ToolPart p && p.Call is { State: ToolState.Failed })
            {
                failed = i;
                break;
            }
        // Parts [failed tool, text "Done"] read Done. Parts [text, failed tool] read Failed. Blank
        // text after the failure does not count.
        if (failed < 0) return StepsState.Done;                                       // no failed step held it open
        return parts.Skip(failed + 1).Any(p => p is TextPart t && t.Text.Trim().Length > 0)
            ? StepsState.Done                                                        // the reply went on after the failure
            : StepsState.Failed;
    }

    /// Whether a reply has any visible tool step.
    public static bool HasSteps(ChatMessage m) =>
        m.Parts.Any(p => p is ToolPart tp && !RunSummary.Hidden(tp.Call));

    /// Text blocks of a finished reply that fold into the one-line top row as progress notes: a
    /// note-sized block ([`IsNote`]) before a tool step counts once further text follows that step.
    /// A step that stands in its own row breaks the sweep. Nothing folds while the reply streams,
    /// failed, or the agent still works.
    public static HashSet<int> ProgressNotes(ChatMessage m, bool working)
    {
        var notes = new HashSet<int>();
        // Returns an empty set, so nothing folds.
        if (m.IsStreaming || m.Error is not null || working) return notes;
        var owned = new List<int>();    // blocks the nearest tool step after them takes
        var pending = new List<int>();  // blocks still seen nothing after
        for (var i = 0; i < m.Parts.Count; i++)
        {
            switch (m.Parts[i])
            {
                case TextPart t when t.Text.Trim().Length > 0:
                    notes.UnionWith(pending);   // text after a tool step confirms the notes before it
                    pending = [];
                    if (IsNote(t.Text))
                        owned.Add(i);
                    else
                        owned = [];
                    break;
                case ToolPart tp when !RunSummary.Hidden(tp.Call):
                    // A message_agent, image_generate or clarify step stands in its own row, so the
                    // text above it is never folded away as commentary.
                    if (OwnRows.Contains(tp.Call.Name)) { owned = []; pending = []; break; }
                    // Notes before this step wait for text after it. If none follows, they stay
                    // ordinary words.
                    pending.AddRange(owned);
                    owned = [];
                    break;
            }
        }
        return notes;   // pending (after the last tool step) has nothing after it — it must draw
    }

    /// Whether a text block is short enough to read as tool progress rather than an answer, and
    /// carries no media.
    public static bool IsNote(string text)
    {
        var t = text.Trim();
        // The length is measured after trimming, so 600 characters with padding still count as a
        // note and 601 do not.
        return t.Length != 0 && t.Length <= 600
            && !t.Contains("MEDIA:") && !t.Contains("![");
    }

    /// The one-line row for the turn's progress notes AND its tool steps: one faint words/steps line
    /// at the TOP, with the notes folded behind it.
    private static StepsRow OneLineRow(
        ChatMessage m,
        List<ToolCall> steps,
        List<string> thoughts,
        int? firstThought,
        int lastVisible,
        ReplyContext c)
    {
        var carried = lastVisible >= 0 && lastVisible < m.Parts.Count ? m.Parts[lastVisible] : null;
        // ExternalTail stands in for streaming. A text part at the tail never reads as a live
        // step.
        var liveTranscriptStep = (m.IsStreaming || c.ExternalTail) && carried is not null
            && carried is not TextPart;
        string word;
        StepGlyph glyph;
        string? roll = null;
        string? runningRoll = null;
        if (liveTranscriptStep && carried is ReasoningPart)
        {
            word = "Thinking";
            glyph = StepGlyph.Thinking;
        }
        else if (liveTranscriptStep && steps.Count > 0)
        {                                   // live: the newest step (same wording as its own row)
            // Only the newest step is named, phrased live. The total count goes into roll.
            word = RunSummary.Summarize(new[] { steps[^1] }, true);
            glyph = RunSummary.GlyphFor(word);
            if (steps.Count > 1) roll = $"{steps.Count} steps";
        }
        else if (steps.Count == 0)                    // reasoning only: the thought‘s title alone
        {
            word = StepWords.ThoughtTitle(firstThought is { } fi ? Seconds(c, fi) : null,
                false);
            glyph = StepGlyph.Thinking;
        }
        else                                          // finished: the turn's worked summary;
                                                      // a multi-step one doubles as its disclosure label
        {
            var timed = steps.All(s => s.DurationSeconds is not null);
            // The streamed turn time wins. Otherwise the steps are summed only when every one is
            // timed, and with no time the plain summary is used.
            var turn = c.TurnSeconds ?? (timed ? steps.Sum(s => s.DurationSeconds ?? 0) : (double?)null);
            if (turn is { } t)
            {
                // 0.4 s rounds to 0 and reads "Worked briefly". 0.5 rounds away from zero to 1 and
                // reads as a timed turn.
                var seconds = (int)Math.Round(t, MidpointRounding.AwayFromZero);
                word = (seconds < 1 ? "Worked briefly" : "Worked for " + StepWords.FormatElapsed(seconds))
                    + (steps.Count > 1 ? $" · {steps.Count} steps" : "");
            }
            else
            {
                word = RunSummary.Summarize(steps, false);   // no timings: the plain summary
                if (steps.Count > 1)
                {
                    roll = $"{steps.Count} steps";
                    runningRoll = $"{steps.Count} steps";
                }
            }
            glyph = StepGlyph.Worked;
        }
        // Notes join with blank lines so each stays its own paragraph.
        string? body = thoughts.Count == 0 ? null : string.Join("\n\n", thoughts);
        return new StepsRow("line", steps, word, glyph, liveTranscriptStep, roll, runningRoll, body,
            true);
    }

    /// Where the reply stands — live, finished cleanly, or finished after a step failed. Decides what
    /// [`StepsHidden`] shows for it.
    public enum StepsState
    {
        Working,
        Done,
        Failed
    }
}
