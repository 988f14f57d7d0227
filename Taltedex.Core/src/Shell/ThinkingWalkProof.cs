using System.Text.Json.Nodes;

namespace Taltedex.Core.Shell;

using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

/// <summary>The walk that proves the thinking row names the step in flight, adds a timer past ten seconds,
/// and opens the turn's steps.</summary>
/// <remarks>The steps of the turn in flight, the thinking row, the inspector's Steps tab, and the POST of a prompt
/// into Ivy's chat (the stand-in stops there). Reads the state alone, never a picture; the `/__settings/*` control
/// plane is the test harness's, never the application's.</remarks>
public static class ThinkingWalkProof
{
    /// <summary>
    /// Walk, Tag and FinalShot all carry the same string, so renaming one of them does not rename
    /// the others.
    /// </summary>
    public const string Walk = "chat-thinking";            // the screenshot the verifier reads

    public const string Tag = "chat-thinking";             // the one line the runner prints
    public const int    Port = 9841;
    public const string Bot = "ivy";
    public const string BotName = "Ivy";

    public const string StatePath = "/__settings/state";
    public const string HoldPath = "/__settings/hold";
    public const string ReleasePath = "/__settings/release";

    public const string StepShot = "thinking-step";        // after a step lands, before the next one
    public const string StepsShot = "thinking-steps-open"; // Steps open afterwards
    public const string FinalShot = "chat-thinking";       // after the reply lands

    /// <summary>
    /// The ending is the single ellipsis character, not three dots. Row and Timer compare against
    /// it ordinally, so a row drawn with three periods fails.
    /// </summary>
    public const string Label = "Ivy is running npm test…"; // the row's first line while the last step runs
    /// <summary>
    /// Row allows no suffix below this many seconds, and Timer rejects any parsed timer under it.
    /// </summary>
    public const int    TimerFrom = 10;                    // no counter under ten seconds
    public const string StepsTab = "Steps";
    public const string StepCount = "1 step";              // the held turn's completed steps, whatever row it lands on
    public const string InspectorTabKey = "HQMacInspectorTab"; // the inspector's open tab, UserDefaults

    public const string Text = "Synthetic test run, please"; // a prompt only Ivy's chat gets
    public const string Reply = "Hi! I'm Ivy.";           // the turn's stubbed final reply

    /// <summary>
    /// Only the mid-turn shots are listed; FinalShot is left out.
    /// </summary>
    public static readonly IReadOnlyList<string> Shots = [StepShot, StepsShot];
    /// <summary>
    /// StepsOpen compares these with SequenceEqual, so the inspector must show exactly these four
    /// tabs in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> Tabs = ["Info", "Steps", "Files", "Helpers"];

    /// <summary>The step the held turn starts: the command its row names.</summary>
    public static JsonObject Step() => new()
    {
        ["name"] = "terminal",
        ["args"] = new JsonObject { ["command"] = "cd /Users/me/app && npm test" },
    };

    /// <summary>The body that holds the turn after that step.</summary>
    public static string HoldBody() => new JsonObject
    {
        ["steps"] = new JsonArray(Step()),
    }.ToJsonString();

    /// <summary>
    /// An empty JSON object is enough to release the hold.
    /// </summary>
    public static string ReleaseBody() => "{}";

    /// <summary>The same step the way the row words it: the command a terminal row names, whether it's still running.</summary>
    public static ToolCall StepCall()
    {
        JsonNode? args = Step()["args"];
        // The id matches the tool call and tool result in StoredTurn. Arguments text and JSON both
        // come from the same args node, so they cannot drift apart.
        return new ToolCall("call_hold_1", "terminal", HistoryFold.ArgsText(args), null, ToolState.Done, null,
                            HistoryFold.ArgsJson(args));
    }

    /// <summary>The words the Steps list puts on the held step's row.
    /// Deriving this here instead of relisting the prefixes keeps the proof checking the words the app exposes,
    /// so a renamed verb never takes the expectation with it.</summary>
    public static string StepRowWords() => StepWords.Words(StepCall());

    // The same turn as the database holds it once it lands: the prompt, the step, the reply.
    public static JsonArray StoredTurn(long userRow) => new()
    {
        new JsonObject { ["role"] = "user", ["content"] = Text, ["row_id"] = userRow },
        new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = "",
            ["row_id"] = userRow + 1,
            ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["id"] = "call_hold_1",
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = "terminal", ["arguments"] = Step()["args"]!.ToJsonString() },
            }),
        },
        new JsonObject { ["role"] = "tool", ["tool_call_id"] = "call_hold_1", ["content"] = "ok", ["row_id"] = userRow + 2 },
        new JsonObject { ["role"] = "assistant", ["content"] = Reply, ["row_id"] = userRow + 3 },
    };

    /// <summary>The step the Steps list owes once the reply lands: the held turn's one step.</summary>
    public static ToolCall? StoredStep()
    {
        // With userRow 1 the stored turn spans rows 1 to 4.
        IReadOnlyList<(ChatMessage Message, ToolCall Call)> steps = LatestSteps.Of(HistoryFold.Fold(StoredTurn(userRow: 1)));
        // Only exactly one step yields a call. No steps, or two or more, yield null.
        return steps is [var only] ? only.Call : null;
    }

    /// <summary>The words the Steps list puts on the finished reply's step row, or the empty string when the stored turn
    /// yields no single step. Derived from the stored turn the mock sends, so a reworded row never takes the expectation with it.</summary>
    public static string StepDoneWords()
    {
        ToolCall? step = StoredStep();
        // A null step gives the empty string rather than throwing.
        return step is null ? "" : StepWords.Words(step);
    }

    /// <summary>GETs the app made of the chat's messages route.</summary>
    public static int Reads(JsonNode state, string chatId) =>
        ((state["rest"]?.AsArray().OfType<JsonObject>() ?? System.Linq.Enumerable.Empty<JsonObject>()))
        .Count(r => r["method"]?.GetValue<string>() == "GET"
                    && (r["path"]?.GetValue<string>() ?? "").Split('?')[0] == "/api/sessions/" + chatId + "/messages");

    /// <summary>The command the held step's Steps row draws as its grey detail: the same words a terminal envelope shows elsewhere.</summary>
    public static string StepCode() => ToolLines.Line(StepCall()).Code;

    /// <summary>The row the held step builds: a row at all, its label, and that it opens the turn's steps.</summary>
    /// <remarks>Each observation is checked separately, so the failure names the claim that broke instead of a generic mismatch.</remarks>
    public static string? Words()
    {
        // A fixed instant keeps the build independent of the clock. The held message sits one
        // second later, so it orders after the prompt.
        DateTimeOffset at = DateTimeOffset.FromUnixTimeSeconds(1_790_000_000);
        ChatMessage prompt = new("u", Role.User, [new TextPart(Text)], at, RowId: 1);
        ChatMessage held = new("a", Role.Assistant, [new ToolPart(StepCall())], at.AddSeconds(1), RowId: 2, IsStreaming: true);

        // The row must exist before its label or OpensSteps mean anything, so absence is checked
        // first.
        WaitingRow? row = ThinkingRow.Build(new ThinkingRow.Input([prompt, held], IsRunning: true, BotName: BotName));
        if (row is null) { return "words: no thinking row for the held step"; }
        if (row.Label != Label) { return $"words: the row reads \"{row.Label}\", not \"{Label}\""; }
        if (!row.OpensSteps) { return "words: the row doesn't open the turn's steps"; }
        return null;
    }

    /// <summary>The hold holds the impression behind it: exactly one step, and the turn still open (or already answered against the stub).</summary>
    public static string? Held(JsonNode state, int count) => RowStepsWalkProof.Held(state, count);

    public static string? Prompt(JsonNode state, string chatId)
    {
        // POSTed to Ivy's chat, not another, by the stand-in: the mock attributes each message to the chat in its route.
        List<JsonObject> posted = state["prompts"]?.AsArray().OfType<JsonObject>()
                                      .Where(p => p["text"]?.GetValue<string>() == Text).ToList()
                                  ?? new List<JsonObject>();
        if (posted.Count == 0) { return $"stand-in: no prompt \"{Text}\""; }
        if (posted.Count > 1) { return $"stand-in: \"{Text}\" sent {posted.Count} times"; }
        // A missing session reads as null and never equals chatId, so it is reported as a wrong
        // chat.
        string? toChat = posted[0]["session"]?.GetValue<string>();
        return toChat == chatId ? null : $"stand-in: \"{Text}\" went to {toChat}, not Ivy's chat ({chatId})";
    }

    /// <summary>The row while the last step runs: the step's own line, never the model's name, no counter before ten seconds, and drawn.</summary>
    public static string? Row(string name, IReadOnlyList<string> texts, double seconds)
    {
        if (string.IsNullOrEmpty(name)) { return "no thinking row"; }
        // This runs before the prefix check, so a model-named row gets its own message instead of
        // a generic mismatch.
        if (name.Contains("Waiting for", StringComparison.Ordinal)) { return $"the row names the model: \"{name}\""; }
        if (!name.StartsWith(Label, StringComparison.Ordinal)) { return $"the row reads \"{name}\", not \"{Label}\""; }
        // Under ten seconds the name must be the label exactly, with any suffix counting as an
        // early counter.
        if (seconds < TimerFrom && name != Label) { return $"a counter before {TimerFrom} s: \"{name}\""; }
        // From ten seconds on, the bare label still passes here; Timer is what requires the
        // counter. A suffix must read like " · 0:12".
        if (seconds >= TimerFrom && name != Label && !System.Text.RegularExpressions.Regex.IsMatch(name[Label.Length..], @"^ · \d+:\d\d$"))
        {
            return $"the row reads \"{name}\"";
        }
        // The label must be drawn as its own text even when the name also carries the timer.
        return texts.Contains(Label) ? null : $"\"{Label}\" isn't drawn on the row (it draws {Quoted(texts)})";
    }

    /// <summary>Past ten seconds the row is the step's line and its timer, and the timer is drawn whole.</summary>
    public static string? Timer(string name, IReadOnlyList<string> texts)
    {
        if (string.IsNullOrEmpty(name)) { return "no thinking row"; }
        if (!name.StartsWith(Label, StringComparison.Ordinal)) { return $"the row reads \"{name}\", not \"{Label}\""; }
        // The timer group holds "· 0:12" without the leading space, which is the form the row must
        // draw as one text.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(name[Label.Length..], @"^ (?<timer>· (?<m>\d+):(?<s>\d\d))$");
        if (!m.Success) { return $"no timer on the row: \"{name}\""; }
        // Minutes and seconds fold into total seconds, so "1:05" is 65 and "0:09" fails.
        if (int.Parse(m.Groups["m"].Value) * 60 + int.Parse(m.Groups["s"].Value) < TimerFrom) { return $"a timer before {TimerFrom} s: \"{name}\""; }
        string timer = m.Groups["timer"].Value;
        // A timer split across several drawn texts fails here.
        if (!texts.Contains(timer)) { return $"the timer \"{timer}\" isn't drawn whole (the row draws {Quoted(texts)})"; }
        return texts.Contains(Label) ? null : $"\"{Label}\" isn't drawn on the row (it draws {Quoted(texts)})";
    }

    /// <summary>Only the thinking row names the step: the transcript draws neither the step nor a steps line while the reply works.</summary>
    public static string? OnlyTheRow(IReadOnlyList<string> transcriptTexts)
    {
        foreach (string text in transcriptTexts)
        {
            // This match ignores case, so "NPM Test" also counts as naming the step.
            if (text.Contains("npm test", StringComparison.OrdinalIgnoreCase)) { return $"the transcript names the step too: \"{text}\""; }
            // These prefixes are matched with their case as written.
            if (text.StartsWith("Working", StringComparison.Ordinal) || text.StartsWith("Worked", StringComparison.Ordinal)
                || text.StartsWith("Using", StringComparison.Ordinal))
            {
                return $"a steps line above the reply while it works: \"{text}\"";
            }
        }
        return null;
    }

    /// <summary>
    /// The check fails when the inspector is already shown, so the later click is what must open
    /// it.
    /// </summary>
    public static string? Closed(bool inspectorShown) => inspectorShown ? "the inspector is open before the click" : null;
    public static string? StepsOpen(bool inspectorShown, IReadOnlyList<(string Title, bool Active)> tabs,
                                    IReadOnlyList<string> texts, IReadOnlyList<string> buttonNames)
    {
        if (!inspectorShown) { return "the inspector stayed closed"; }
        if (!tabs.Select(t => t.Title).SequenceEqual(Tabs)) { return "the inspector's tabs are " + Quoted(tabs.Select(t => t.Title).ToList()); }
        List<string> active = tabs.Where(t => t.Active).Select(t => t.Title).ToList();
        // Exactly one tab may be active, and it must be Steps.
        if (active is not [StepsTab]) { return "the inspector shows " + Quoted(active) + ", not Steps"; }
        if (!texts.Contains(StepCount)) { return $"Steps doesn't say \"{StepCount}\" (it draws {Quoted(texts)})"; }
        string rowWords = StepRowWords();
        // The step row is found by its button name, which is derived from the app's own wording.
        if (!buttonNames.Contains(rowWords)) { return $"no step row \"{rowWords}\" (rows: {Quoted(buttonNames)})"; }
        string? code = StepCode();
        // A step with no command line skips this check.
        if (code is not null && !texts.Contains(code)) { return $"the step's command \"{code}\" isn't drawn (Steps draws {Quoted(texts)})"; }
        return null;
    }

    /// <summary>Steps kept listing the step once the reply lands: no empty screen, and the finished step's row still there.</summary>
    public static string? StepsKept(IReadOnlyList<(string Title, bool Active)> tabs,
                                    IReadOnlyList<string> texts, IReadOnlyList<string> buttonNames)
    {
        // Unlike StepsOpen, this does not check that the inspector is shown or the tab list.
        List<string> active = tabs.Where(t => t.Active).Select(t => t.Title).ToList();
        if (active is not [StepsTab]) { return "the inspector shows " + Quoted(active) + ", not Steps"; }
        // The empty state is checked before the count, so a lost step is named plainly.
        if (texts.Contains("No Steps in the Latest Reply")) { return "Steps lost the finished reply's step: \"No Steps in the Latest Reply\""; }
        if (!texts.Contains(StepCount)) { return $"Steps doesn't say \"{StepCount}\" (it draws {Quoted(texts)})"; }
        // The finished row may word the step differently from the held one, so its words come from
        // the stored turn.
        string rowWords = StepDoneWords();
        if (!buttonNames.Contains(rowWords)) { return $"no finished step row \"{rowWords}\" (rows: {Quoted(buttonNames)})"; }
        string? code = StepCode();
        if (code is not null && !texts.Contains(code)) { return $"the step's command \"{code}\" isn't drawn (Steps draws {Quoted(texts)})"; }
        return null;
    }

    /// <summary>Once the reply lands: no row, and the stub's one sentence as the last reply.</summary>
    public static string? Gone(bool rowShown, string rowName, string lastReply)
    {
        // The reply is checked first, so a missing reply is reported even when the row also
        // lingers.
        if (lastReply != Reply) { return $"the reply isn't written (the last reply is \"{lastReply}\")"; }
        return rowShown ? $"the row is still drawn: \"{rowName}\"" : null;
    }

    /// <summary>
    /// An empty list reads "nothing" rather than an empty string.
    /// </summary>
    static string Quoted(IReadOnlyList<string> texts) => texts.Count == 0 ? "nothing" : string.Join(", ", texts.Select(t => $"\"{t}\""));
}
