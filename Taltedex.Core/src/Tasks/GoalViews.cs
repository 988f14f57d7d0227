using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>One row in the goal setup block — a plain label beside the value it carries. Pure data
/// so the grouping and formatting can be tested off the desktop UI.</summary>
public sealed record GoalSetupRow(string Label, string Value);

/// <summary>The small rules the goal-setup offer card is painted from — which rows of the proposal to
/// show, which buttons it answers with, and the attribution line — kept as plain values so the
/// boundaries stay covered by tests.</summary>
public static class GoalOffers
{
    /// <summary>The proposal's plain-words sources for the setup. Empty when the proposal named none.</summary>
    public static IReadOnlyList<string> BuiltOnLines(TodoOffer offer) => offer.Plan?.BuiltOn ?? [];

    /// <summary>A goal's offers, waiting ones first, then those settled.</summary>
    public static IReadOnlyList<TodoOffer> OnGoal(IEnumerable<TodoOffer> offers, string goalId)
        => [.. offers.Where(o => o.GoalId == goalId).OrderBy(o => o.IsWaiting ? 0 : 1)];

    /// <summary>"1 milestone", "3 milestones".</summary>
    public static string MilestoneCount(int milestones) => milestones == 1 ? "1 milestone" : $"{milestones} milestones";

    /// <summary>The rows of the proposal — the goal, why, the number, and the due date — skipping
    /// anything left blank.</summary>
    public static IReadOnlyList<GoalSetupRow> SetupRows(GoalPlanSetup plan, DateTimeOffset now, TimeZoneInfo zone)
    {
        var rows = new List<GoalSetupRow>();
        // Names and reasons that are blank or only whitespace get no row.
        if (!string.IsNullOrWhiteSpace(plan.Name)) rows.Add(new("Goal", plan.Name));
        if (!string.IsNullOrWhiteSpace(plan.Why)) rows.Add(new("Why", plan.Why));
        if (plan.Measure is { } m) rows.Add(new("Number", GoalViews.MeasureWords(new GoalMeasure(m.Unit, m.Start, m.Target, m.Now), true)));
        // The first ten characters of Due are read as the day. Shorter text, or text that does not
        // parse, leaves out the "By" row.
        if (plan.Due is { Length: >= 10 } due && TodoDates.Day(due[..10], zone) is { } day)
            rows.Add(new("By", TodoWords.MonthDay(day, now, zone)));
        return rows;
    }

    /// <summary>Which buttons answer this offer. The rules live in
    /// <see cref="TodoOfferRules.OfferButtons"/>, so all surfaces agree.</summary>
    public static IReadOnlyList<TodoOfferButton> Buttons(TodoOffer offer) => TodoOfferRules.OfferButtons(offer);

    /// <summary>The attribution/result line under the buttons: who proposed it while it waits, else the
    /// outcome once it has run, else nothing.</summary>
    public static string? Foot(TodoOffer offer, Func<string, string> botName)
    {
        // A waiting offer always shows who proposed it, even if a done label exists.
        if (offer.IsWaiting) return "Proposed by " + botName(offer.By);
        var done = TodoOfferRules.DoneLabel(offer);
        // A null or empty done label means there is no foot line.
        return done is { Length: > 0 } ? done + " · " + botName(offer.By) : null;
    }
}

/// <summary>Which goals a surface has already told about a setup-plan proposal — so the announcement
/// runs once per goal and proposal. Remembered for the session only.</summary>
public sealed class GoalPlanTold
{
    /// <summary>
    /// Add returns false when the pair is already known, so the caller announces only when this
    /// returns true.
    /// </summary>
    public bool Remember(string goalId, string offerId) => _seen.Add(goalId + ":" + offerId);
    public bool WasTold(string goalId, string offerId) => _seen.Contains(goalId + ":" + offerId);
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
}

/// <summary>Which goals have a plan request in flight, so the same goal isn't asked for twice at once.
/// End it when the answer is handled.</summary>
public sealed class GoalPlanGuard
{
    /// <summary>
    /// Returns false while the goal is in flight. If End is never called, the goal stays busy for
    /// as long as this guard lives.
    /// </summary>
    public bool TryBegin(string goalId) => _inFlight.Add(goalId);
    public void End(string goalId) => _inFlight.Remove(goalId);
    public bool IsBusy(string goalId) => _inFlight.Contains(goalId);
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
}

/// <summary>The parts of the "Ask a bot to plan this" flow that don't need a UI: which bot the card
/// defaults to, the home-timeline bubble it posts, and the prompt it sends. Kept in Core so the
/// boundaries stay covered by tests.</summary>
public static class GoalBots
{
    /// <summary>Set when a new goal's lead was asked to draft its plan.</summary>
    public static bool PendingPlan { get; set; }

    /// <summary>The weekdays a check-in falls on, Sunday first, as cron counts them.</summary>
    public static readonly IReadOnlyList<string> Weekdays = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>The clock times a check-in is offered at.</summary>
    public static readonly IReadOnlyList<string> ReviewTimes = ["08:00", "09:00", "12:00", "17:00", "20:00"];

    /// <summary>"08:00" as "8:00 AM".</summary>
    public static string Time(string clock)
        => TimeSpan.TryParse(clock, System.Globalization.CultureInfo.InvariantCulture, out var t)
            ? DateTime.Today.Add(t).ToString("h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"))
            : clock;

    /// <summary>"Mondays at 8:00 AM", "Off" without a check-in.</summary>
    public static string ReviewWords(GoalReview? review)
    {
        if (review is null) return "Off";
        var day = review.Day >= 0 ? Weekdays[review.Day] + "s" : review.Every;
        return review.Time is { Length: > 0 } at ? day + " at " + Time(at) : day;
    }

    /// <summary>Who keeps the number and when it last moved: "Scout reads it · 3h ago".</summary>
    public static string? SourceWords(GoalMeasure measure, DateTimeOffset now, Func<string, string> botName, TimeZoneInfo zone)
    {
        var when = TodoWords.Ago(measure.At ?? measure.CheckedAt, now, zone);
        if (measure.EffectiveSource?.Bot is { Length: > 0 } bot)
            return botName(bot) + " reads it" + (when.Length > 0 ? " · " + when : "");
        return when.Length > 0 ? "updated " + when : null;
    }

    /// <summary>A bot's "looks done" word on a live goal, while not answered.</summary>
    public static GoalDoneOffer? LooksDone(Goal goal)
        => goal.State == GoalState.Active && goal.Offer is { Kept: false } offer ? offer : null;

    public static string LooksDoneText(GoalDoneOffer offer, Goal goal, Func<string, string> botName)
        => $"{botName(offer.By)} thinks “{goal.Shown}” is done." + (string.IsNullOrWhiteSpace(offer.Text) ? "" : " " + offer.Text.Trim());

    public static string LooksDoneYes(GoalDoneOffer offer) => "Mark Achieved";

    /// <summary>A goal needs your decision while one of its offers waits for an answer.</summary>
    public static bool WaitsForYou(Goal goal, IEnumerable<TodoOffer> offers)
        => offers.Any(o => o.IsWaiting && o.GoalId == goal.Id);

    /// <summary>The goal a place argument pushes ("goal:g_ab12cd"); null for any other argument.</summary>
    public static string? PushedGoal(string argument)
        => argument.StartsWith("goal:", StringComparison.Ordinal) && argument.Length > 5 ? argument[5..] : null;

    /// <summary>The card's default bot: the assigned lead, else the first helper, else "default" if it
    /// is available, else the first available bot, else "default".</summary>
    public static string PickPlanner(Goal goal, IReadOnlyList<string> availableBots)
    {
        // An empty lead counts as no lead.
        if (goal.Lead is { Length: > 0 } lead) return lead;
        // Only the first helper is looked at; if it is blank, the pick falls through to the
        // available bots even when later helpers are set.
        if (goal.Helpers.FirstOrDefault() is { Length: > 0 } first) return first;
        // "default" wins if it is among the available bots. An empty list still gives "default".
        return availableBots.FirstOrDefault(b => b == "default") ?? availableBots.FirstOrDefault() ?? "default";
    }

    /// <summary>The prompt sent to the planner, which names the goal by id so its proposal lands on this
    /// goal rather than being guessed from the conversation.</summary>
    public static string PlanRequest(Goal goal)
    {
        // A blank reason adds nothing. Otherwise the reason is trimmed and put on its own line
        // after the goal sentence.
        var why = string.IsNullOrWhiteSpace(goal.Why) ? "" : "\nWhy it matters: " + goal.Why.Trim();
        return $"Help me set up a clear, realistic plan for my goal “{goal.Shown}” (goal id: {goal.Id}).{why}\n" +
               "Suggest a target number (if useful), 3–5 concrete milestones, and the first few tasks as a Goal Setup Plan offer.";
    }

    /// <summary>The sender's own line in the home timeline when a plan request is sent — a one-line echo,
    /// not a second copy of the prompt.</summary>
    public static string PlanBubble(Goal goal, string botName) => $"Asked {botName} to draft a setup plan for “{goal.Shown}”.";

    /// <summary>The line that says a drafted plan is ready for review.</summary>
    public static string PlanTakenRequest(Goal goal, string botName) =>
        $"{botName} has drafted a setup plan for “{goal.Shown}”. Review the milestones and tasks to accept or adjust them.";
}

/// <summary>Who works on the goal — the collaboration update and its summary line.</summary>
public static class GoalTeamPick
{
    /// <summary>The payload of the collaboration update. Lead and helpers every time, and the adds
    /// setting always ("auto" or "ask"). Helpers keep their order, trimmed, minus blanks, the lead,
    /// and any seen twice.</summary>
    public static JsonObject PatchFields(string? lead, IReadOnlyList<string> helpers, string adds = "ask", bool knownToAll = false)
    {
        string? cleanLead = string.IsNullOrWhiteSpace(lead) ? null : lead.Trim();
        // The lead is trimmed before helpers are compared to it, and helpers are trimmed before
        // the duplicate check. For example, lead " a " with helpers ["a", " b", "b", ""] gives
        // lead "a" and helpers ["b"].
        var cleanHelpers = helpers.Select(h => h.Trim()).Where(h => h.Length > 0 && !string.Equals(h, cleanLead, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToList();
        // The lead key is always written, as JSON null when blank. Any adds value other than
        // "auto" is sent as "ask".
        return new JsonObject
        {
            ["lead"] = cleanLead,
            ["helpers"] = new JsonArray(cleanHelpers.Select(h => (JsonNode)h).ToArray()),
            ["adds"] = adds == "auto" ? "auto" : "ask",
            ["known_to_all"] = knownToAll,
        };
    }

    /// <summary>The summary line on the Team row: "Just Me", "Led by X", "Led by X + N", or the
    /// helpers joined.</summary>
    public static string Summary(Goal goal, Func<string, string> botName)
    {
        // With no lead, the summary names every helper. With a lead, it shows only the helper
        // count, for example "Led by X + 2".
        if (goal.Lead == null && goal.Helpers.Count == 0) return "Just Me";
        if (goal.Lead == null) return string.Join(", ", goal.Helpers.Select(botName));
        return goal.Helpers.Count == 0 ? "Led by " + botName(goal.Lead)
            : $"Led by {botName(goal.Lead)} + {goal.Helpers.Count}";
    }
}
