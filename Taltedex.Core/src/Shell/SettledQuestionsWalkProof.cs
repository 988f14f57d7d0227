using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Questions;

namespace Taltedex.Core.Shell;

/// <summary>
/// The pure checks the questions-settled walk stands on: the chat's settled cards,
/// Answer Now's dock, the late answer's bubble, and the stand-in's recorded requests.
/// </summary>
public static class SettledQuestionsWalkProof
{
    public const string Walk = "questions-settled";
    public const string Bot = "default";

    public const string OtherBot = "sam";

    public const string AnsweredPrompt = "Pick one city for me";
    public const string AnsweredQuestion = "Which city should I book?";
    public const string AnsweredChoice = "Lisbon";

    public const string SkippedPrompt = "Quick text question about the project name";
    public const string SkippedQuestion = "What should I name the new project?";

    /// <summary>The late answer; the chat shows the words alone.</summary>
    public const string LateAnswer = "Harbor Lights";

    public const string AnsweredReply = "Thanks, I have your answers.";
    public const string SkippedReply = "Questions skipped.";
    public const string LiveSkip = "Skip";
    public const string LaterSkip = "Cancel";
    public const string SendTitle = "Send";
    public const string DockName = "Question";

    public static readonly IReadOnlyList<string> Shots =
    [
        "questions-settled-card",
        "questions-answer-now",
        "questions-answer-now-dock",
        "questions-answer-now-sent",
    ];

    public sealed record CardSeen(string Spoken, bool AnswerNow);
    public sealed record DockSeen(string Question, IReadOnlyList<string> Buttons, bool SendEnabled);

    /// <summary>The answered case's settled card, without Answer Now.</summary>
    public static CardSeen Answered { get; } =
        new(SettledClarify.Spoken(Card(AnsweredQuestion, AnsweredChoice, false)), false);

    /// <summary>The skipped case's settled card, offering Answer Now.</summary>
    public static CardSeen Skipped { get; } =
        new(SettledClarify.Spoken(Card(SkippedQuestion, "", false)), true);

    /// <summary>The skipped case's card once answered later.</summary>
    public static CardSeen AnsweredLater { get; } =
        new(SettledClarify.Spoken(Card(SkippedQuestion, LateAnswer, true)), false);

    /// <summary>The message Answer Now sends for the skipped question.</summary>
    public static string LateMessage { get; } =
        ClarifyLate.Message(ClarifyLate.Key([SkippedQuestion]), [(SkippedQuestion, LateAnswer)]);

    /// <summary>
    /// An empty answer drives both boolean arguments, giving the skipped form of the card. The key
    /// comes from the single question, the same way LateMessage builds it.
    /// </summary>
    private static SettledClarifyCard Card(string question, string answer, bool later) =>
        new(
            [new ClarifyQA(question, answer, answer.Length == 0, null)],
            ClarifyLate.Key([question]), "", new HashSet<string>(), answer.Length == 0, later);

    /// <summary>The settled cards the chat shows, in order, each with its “Answer Now”
    /// flag; null when they're as expected.</summary>
    public static string? Cards(IReadOnlyList<CardSeen> seen, IReadOnlyList<CardSeen> expected)
    {
        // Empty lists read as "none" so the message stays readable.
        string Say(IEnumerable<CardSeen> cards) => !cards.Any()
            ? "none"
            : string.Join(" | ", cards.Select(c => $"“{c.Spoken}”{(c.AnswerNow ? " + Answer Now" : "")}"));
        // Records compare by value and SequenceEqual is order-sensitive, so a missing, extra or
        // reordered card fails.
        return seen.SequenceEqual(expected) ? null : $"the chat's settled cards are {Say(seen)}, not {Say(expected)}";
    }

    /// <summary>Answer Now's dock, proven: it asks the skipped question, reads
    /// Cancel (never Skip), send waits for a typed answer, and Cancel is on offer.
    /// Null when it's as the walk wants.</summary>
    public static string? LaterDock(DockSeen dock, bool typed)
    {
        if (dock.Question != SkippedQuestion)
            return $"Answer Now's dock asks “{dock.Question ?? "nothing"}”, not “{SkippedQuestion}”";
        if (!dock.Buttons.Contains(LaterSkip))
            return $"Answer Now's dock has no {LaterSkip} (its buttons: {string.Join(", ", dock.Buttons)})";
        // The live dock's "Skip All" counts as a live-question button too.
        if (dock.Buttons.Contains(LiveSkip) || dock.Buttons.Contains("Skip All"))
            return "Answer Now's dock offers Skip, as a live question's";
        if (!dock.Buttons.Contains(SendTitle))
            return "Answer Now's dock has no Send";
        // Send must be enabled exactly when an answer is typed, never otherwise.
        if (dock.SendEnabled != typed)
            return typed ? "Send can't be pressed with the answer typed" : "Send can be pressed with nothing typed";
        return null;
    }

    /// <summary>The late message's bubble shows the answer's words alone.
    /// Null when the bubble is as the walk wants.</summary>
    public static string? BubbleShowsAnswersAlone(IReadOnlyCollection<string> texts)
    {
        var words = ClarifyLate.BubbleWords(LateMessage);
        // This checks ClarifyLate.BubbleWords on the expected message first, so a wrong extraction
        // is reported apart from a wrong bubble on screen.
        if (words != LateAnswer)
            return $"the late message's bubble words are “{words}”, not “{LateAnswer}”";
        if (!texts.Contains(words))
            return $"your bubble doesn't read “{words}” (it shows {string.Join(" / ", texts.Select(t => $"“{t}”"))})";
        // Any of these three markers in a shown text means the bubble renders the raw message
        // rather than the answer alone; only these markers are looked for.
        var leaked = texts.FirstOrDefault(t => t.Contains("[IxdaZo question ") || t.Contains("which went unanswered") || t.Contains("Q: "));
        return leaked is not null ? $"your bubble shows the message's own words “{leaked}”" : null;
    }

    /// <summary>Answer Now restarts on a fresh session: the stand-in must make one
    /// and the app must open it. Null when the app opened the stand-in's new session.</summary>
    public static string? FreshSession(string before, string opened, string made)
    {
        if (string.IsNullOrEmpty(made)) return "the stand-in made no new session";
        // An id equal to the old one means no new session was made.
        if (made == before) return $"the stand-in's new session is the old one";
        if (opened != made) return $"the app opened {opened}, not the stand-in's new session {made}";
        return null;
    }

    /// <summary>The stand-in's clarify requests, in order.</summary>
    private static List<JsonNode> Clarifies(JsonNode requests) =>
        (requests["requests"] as JsonArray ?? new JsonArray())
            .Where(r => r?["method"]?.GetValue<string>() == "clarify")
            .Select(r => r!).ToList();

    /// <summary>
    /// Gives null for a missing key or a non-string value, which lets the messages fall back to
    /// "unsettled".
    /// </summary>
    private static string? Str(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The answered case's server truth: one clarify request, held,
    /// settled submitted, with q0 alone locked to Lisbon. Null when it is.</summary>
    public static string? AnsweredAndHeld(JsonNode requests)
    {
        var clarifies = Clarifies(requests);
        // A repeated clarify request fails here just as a missing one does.
        if (clarifies.Count != 1) return $"the stand-in has {clarifies.Count} clarify requests, not 1";
        var c = clarifies[0];
        if (Str(c, "outcome") != "submitted")
            return $"the clarify request is {Str(c, "outcome") ?? "unsettled"}, not submitted";
        // A missing or non-boolean "held" counts as not held.
        if (c["held"] is not JsonValue holdV || !holdV.TryGetValue<bool>(out var held) || !held)
            return "the stand-in isn't holding the clarify tool (clarify_hold)";
        var locks = (c["answers"] as JsonArray ?? new JsonArray()).Where(a => Str(a, "kind") == "lock").ToList();
        // Exactly one lock is allowed, and it must be for q0.
        if (locks.Count != 1 || Str(locks[0], "question_id") != "q0")
            return $"the app locked {locks.Count} answers, not q0 alone";
        // BareChoice is applied before comparing, so the locked answer may carry more than the
        // choice itself; a missing answer compares as empty.
        if (ClarifyText.BareChoice(Str(locks[0], "answer") ?? "") != AnsweredChoice)
            return $"the app answered “{Str(locks[0], "answer")}”, not {AnsweredChoice}";
        return null;
    }

    /// <summary>The skipped case's server truth: the second clarify request settled
    /// skipped, with no answer locked. Null when it is.</summary>
    public static string? SkippedOnStandIn(JsonNode requests)
    {
        var clarifies = Clarifies(requests);
        if (clarifies.Count != 2) return $"the stand-in has {clarifies.Count} clarify requests, not 2";
        // With exactly two requests, the last is the skipped case's; the first belongs to the
        // answered case.
        var later = clarifies[^1];
        if (Str(later, "outcome") != "skipped")
            return $"the second clarify request is {Str(later, "outcome") ?? "unsettled"}, not skipped";
        var locks = (later["answers"] as JsonArray ?? new JsonArray()).Where(a => Str(a, "kind") == "lock");
        return locks.Any() ? "the skipped question got an answer locked" : null;
    }

    /// <summary>The late answer, proven at the stand-in: the card's message went to the
    /// chat's own bot as a plain prompt, and no further clarify request was made.
    /// Null when it is.</summary>
    public static string? LateSent(JsonNode state, JsonNode requests)
    {
        // Prompts come from the state's "rpc" log, not from the clarify requests; a missing log
        // reads as no prompts.
        var prompts = (state["rpc"] as JsonArray ?? new JsonArray())
            .Where(r => Str(r, "method") == "prompt.submit").ToList();
        if (prompts.Count == 0) return "the stand-in took no prompt";
        // Only the most recent prompt is compared, so earlier prompts in the log don't matter.
        var prompt = prompts[^1]["params"];
        if (Str(prompt, "text") != LateMessage)
            return $"the stand-in's last prompt is “{Str(prompt, "text")}”, not the card's message";
        var profile = Str(prompt, "profile");
        // A prompt with no profile passes; only one naming a different profile fails.
        if (profile is not null && profile != Bot) return $"the card's message went to {profile}, not {Bot}";
        var clarifies = Clarifies(requests);
        // A count still at 2 means Answer Now sent a plain prompt instead of opening a new clarify
        // request.
        if (clarifies.Count != 2) return $"the stand-in has {clarifies.Count} clarify requests after Answer Now, not 2";
        return null;
    }
}
