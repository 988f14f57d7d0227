/*
 * Each check returns null when the observed Goals state matches and otherwise a sentence
 * describing the mismatch, which the caller can report as the failure. The constants and title
 * arrays are the expected fixture content those checks compare against. GoalRecorded and
 * TickRecorded read the fixture state's "rest" list from index mark onward, keep only non-GET
 * requests under the add-on's path, and require exactly one PATCH to the given task. CardsShown
 * and RowMarked compare visible labels and automation ids against the expected text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Shell;

/// <summary>
/// Pure checks for the native Goals walk — the writer and the shelf's labels.
/// </summary>
public static class GoalsWalkProof
{
    public const string TripGoal = "g_trip";
    public const string TripNext = "t_g_tickets";
    public const string TripNextTitle = "Book the aquarium tickets";
    public const string TripAfter = "Make the packing list";
    public const string SearchQuery = "coast";
    public const string SearchRow = "t_g_pack";
    public const string MarkTask = "t_g_notes";
    public const string MarkGoalTitle = "1,000 public testers";
    /// <summary>
    /// The move step uses the same goal id as the trip goal, so both steps act on one goal.
    /// </summary>
    public const string MoveGoal = TripGoal;
    public const string MoveGoalTitle = "Family trip to the coast";

    public static readonly string[] ActiveTitles =
        { "1,000 public testers", "Run a 10K", MoveGoalTitle };
    public static readonly string[] SomedayTitles = { "Learn conversational Spanish" };
    public static readonly string[] AchievedTitles = { "Read 12 books this year" };
    /// <summary>
    /// The last entry is built from TripNextTitle, so renaming that task also changes the expected
    /// shelf line.
    /// </summary>
    public static readonly string[] ShelfNext =
        { "Next: Post the build notes to the forum", "Next: Easy 3 mile run", $"Next: {TripNextTitle}" };
    public static readonly string[] SearchCards = { MoveGoalTitle };
    /// <summary>
    /// The three goal titles appear in ActiveTitles order, followed by the two choices that are not
    /// goals.
    /// </summary>
    public static readonly string[] MarkChoices =
        { MarkGoalTitle, "Run a 10K", MoveGoalTitle, "No Goal", "Open Goal" };

    /// <summary>The goal is named on the end of the label, after either ", for " or
    /// ". for " — any other punctuation fails.</summary>
    public static string RowMarked(string rowName, string goalTitle) =>
        !rowName.EndsWith(", for " + goalTitle, StringComparison.Ordinal) &&
        !rowName.EndsWith(". for " + goalTitle, StringComparison.Ordinal)
            ? $"the row reads “{rowName}”, not for {goalTitle}"
            : null;

    /// <summary>The one write the walk asked for: a PATCH to that task with exactly the
    /// goal and its milestone.</summary>
    public static string GoalRecorded(
        JsonNode fixtureState, int mark, string task, string goal, string milestone)
    {
        // A negative mark is clamped to 0, and a missing "rest" list counts as empty. GET requests
        // and paths outside the add-on prefix are dropped, so reads never count as writes.
        var writes = (J.Arr(fixtureState, "rest") ?? new JsonArray())
            .OfType<JsonNode>().Skip(Math.Max(0, mark)).ToList()
            .Where(r => J.Str(r, "method") is { } m && m != "GET" &&
                        (J.Str(r, "path") ?? "").StartsWith("/api/plugins/ixdazo-push",
                            StringComparison.Ordinal))
            .ToList();
        // Zero writes or several writes both fail, and the message lists each one as "METHOD
        // path".
        if (writes.Count != 1)
            return $"{writes.Count} writes reached the add-on: " +
                   string.Join(", ", writes.Select(w => J.Str(w, "method") + " " + J.Str(w, "path")));
        var write = writes[0];
        // The path must name the task exactly, for example
        // "/api/plugins/ixdazo-push/tasks/t_g_tickets".
        if (J.Str(write, "method") != "PATCH" || J.Str(write, "path") != "/api/plugins/ixdazo-push/tasks/" + task)
            return $"Add to Goal wrote {J.Str(write, "method")} {J.Str(write, "path")}";
        var body = write["body"] as JsonObject;
        // The "rev" key is ignored and the rest are sorted, so key order does not matter. A body
        // that is not a JSON object yields no keys and fails. For example,
        // {"rev":3,"milestone":"m1","goal":"g_trip"} gives [goal, milestone] and passes if the
        // values match.
        var keys = (body?.Select(p => p.Key) ?? [])
            .Where(k => k != "rev").OrderBy(k => k, StringComparer.Ordinal).ToList();
        return keys.SequenceEqual(new[] { "goal", "milestone" }) &&
               J.Str(body, "goal") == goal && J.Str(body, "milestone") == milestone
            ? null
            : "Add to Goal sent " + (body?.ToJsonString() ?? "null");
    }

    /// <summary>A shelf read as its cards' plain headings — prefix stripped.</summary>
    public static string CardsShown(
        IReadOnlyList<string> automationIds, IReadOnlyList<string> titles, string prefix = "goal-card-")
    {
        // Ids without the prefix are skipped, and "goal-card-Run a 10K" becomes "Run a 10K". The
        // comparison is order-sensitive, so cards in a different order fail.
        var shown = automationIds.Where(id => id.StartsWith(prefix, StringComparison.Ordinal))
            .Select(id => id[prefix.Length..]).ToList();
        return shown.SequenceEqual(titles)
            ? null
            : "cards " + string.Join(" | ", shown) + ", not " + string.Join(" | ", titles);
    }

    /// <summary>Completing through the visible control wrote exactly "done" to that task.</summary>
    public static string TickRecorded(JsonNode fixtureState, int mark, string task)
    {
        var writes = (J.Arr(fixtureState, "rest") ?? new JsonArray())
            .OfType<JsonNode>().Skip(Math.Max(0, mark)).ToList()
            .Where(r => J.Str(r, "method") is { } m && m != "GET" &&
                        (J.Str(r, "path") ?? "").StartsWith("/api/plugins/ixdazo-push",
                            StringComparison.Ordinal))
            .ToList();
        if (writes.Count != 1)
            return $"{writes.Count} writes reached the add-on: " +
                   string.Join(", ", writes.Select(w => J.Str(w, "method") + " " + J.Str(w, "path")));
        var write = writes[0];
        if (J.Str(write, "method") != "PATCH" || J.Str(write, "path") != "/api/plugins/ixdazo-push/tasks/" + task)
            return $"the tick wrote {J.Str(write, "method")} {J.Str(write, "path")}";
        // Only the status field is compared, so other fields in the body are not checked.
        return J.Str(write["body"], "status") == "done"
            ? null
            : "the tick sent " + (write["body"]?.ToJsonString() ?? "null");
    }
}
