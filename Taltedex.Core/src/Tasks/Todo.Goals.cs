/*
 * Defines goal records (milestones, completion offers, check-ins and a measure) that are read from
 * and written back to JSON nodes. Each From reads fields through the J helpers and fills defaults
 * for missing ones; the Wire methods write them back and leave out optional fields that are null.
 * GoalMeasure nests a GoalSource and a list of GoalReading history entries, and works out who
 * keeps the number and whether progress runs downward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks
{
    public sealed record GoalMilestone(
        string Id,
        string Title,
        string? Due = null,
        bool Done = false,
        string? DoneAt = null)
    {
        /// <summary>
        /// An empty or missing due or done_at becomes null, so Wire later leaves that key out
        /// instead of writing an empty string.
        /// </summary>
        public static GoalMilestone From(JsonNode? n) => new(
                J.Str(n, "id") ?? "",
                J.Str(n, "title") ?? "",
                J.Str(n, "due") is { Length: > 0 } d ? d : null,
                J.Bool(n, "done") ?? false,
                J.Str(n, "done_at") is { Length: > 0 } at ? at : null);

        public JsonObject Wire()
        {
            var o = new JsonObject
            {
                ["id"] = string.IsNullOrEmpty(Id) ? TodoIds.Make() : Id,
                ["title"] = Title,
                ["done"] = Done,
            };
            // Optional keys are written only when set, so a node read with no due or done_at is
            // written back without them.
            if (Due is not null) o["due"] = Due;
            if (DoneAt is not null) o["done_at"] = DoneAt;
            return o;
        }
    }

    public sealed record GoalDoneOffer(string By, string Text, string? At = null, bool Kept = false)
    {
        /// <summary>
        /// A node that is not an object yields null rather than an offer; a missing "by" becomes
        /// "default".
        /// </summary>
        public static GoalDoneOffer? From(JsonNode? n) =>
            n is not JsonObject ? null : new GoalDoneOffer(
                J.Text(n, "by") ?? "default",
                J.Str(n, "text") ?? "",
                J.Text(n, "at"),
                J.Bool(n, "kept") ?? false);
    }

    public sealed record GoalCheckin(string Summary, string? At = null, string? By = null,
                                     bool Seen = false)
    {
        public static GoalCheckin? From(JsonNode? n)
        {
            if (n is not JsonObject) return null;
            // A check-in without a summary is dropped: the method returns null even when the node
            // is an object.
            var s = J.Text(n, "summary");
            return s is null
                ? null
                : new GoalCheckin(s, J.Text(n, "at"), J.Text(n, "by"), J.Bool(n, "seen") ?? false);
        }
    }

    /// <summary>
    /// What the goal is measured in. History is in here rather than on the todo
    /// because a goal owns its own measurement — the same way a recurring task owns
    /// its schedule.
    /// </summary>
    public sealed record GoalMeasure(
        string Unit,
        double Start,
        double Target,
        double Now)
    {
        public string? At { get; init; }

        public GoalSource? Source { get; init; }

        public string? CheckedAt { get; init; }

        /// <summary>
        /// Starts as an empty array, so Count and LastOrDefault work on a measure that was built
        /// without history.
        /// </summary>
        public IReadOnlyList<GoalReading> History { get; init; } = Array.Empty<GoalReading>();

        /// <summary>Who keeps the number: its own source, else the bot that logged the last reading.</summary>
        public GoalSource? EffectiveSource => Source
            ?? (History.LastOrDefault()?.By is { Length: > 0 } by && by != "you" ? new GoalSource("bot", by) : null);

        public static GoalMeasure From(JsonNode? n)
        {
            // A node that is not an object returns null even though the return type is not
            // nullable, so callers must check for it.
            if (n is not JsonObject) return null!;
            // When "now" is missing it falls back to start. For example, start 80 with no now
            // gives Now 80, which means no progress yet. History readings that GoalReading.From
            // turns into null are removed by OfType.
            var start = J.Num(n, "start") ?? 0;
            var m = new GoalMeasure(J.Str(n, "unit") ?? "", start, J.Num(n, "target") ?? 0,
                                    J.Num(n, "now") ?? start)
            {
                At = J.Str(n, "at") is { Length: > 0 } at ? at : null,
                Source = GoalSource.From(J.Get(n, "source")),
                CheckedAt = J.Str(n, "checked_at") is { Length: > 0 } chk ? chk : null,
                History = new ValueList<GoalReading>(J.Arr(n, "history")?
                    .Select(GoalReading.From).OfType<GoalReading>().ToList() ?? new List<GoalReading>()),
            };
            return m;
        }

        public JsonObject Wire()
        {
            var o = new JsonObject
            {
                ["unit"] = Unit,
                ["start"] = Start,
                ["target"] = Target,
                ["now"] = Now,
            };
            if (At is not null) o["at"] = At;
            if (Source is not null) o["source"] = Source.Wire();
            if (CheckedAt is not null) o["checked_at"] = CheckedAt;
            // An empty history writes no "history" key at all.
            if (History.Count > 0) o["history"] = new JsonArray(History.Select(h => h.Wire()).ToArray());
            return o;
        }

        /// <summary>Down means progress counts *down* — weight, an overdue backlog.</summary>
        public bool CountsDown => Target < Start;
    }
}
