using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks
{
    public sealed record GoalCardModel(
        string Id, string Title, string Color, double? Fraction, string Line,
        GoalPace Pace, string NextId, string NextTitle, bool Quiet,
        bool GreyRing, string Spoken)
    {
        public static GoalCardModel Make(Goal goal, IReadOnlyList<TodoTask> tasks,
                                         DateTimeOffset now, TimeZoneInfo zone)
        {
            var active = goal.State == GoalState.Active;
            // Only an active goal gets a next task, so for any other state NextId and NextTitle
            // stay null.
            var next   = active ? GoalViews.NextTask(goal, tasks) : null;
            // Inactive goals show the status line, and a null status becomes an empty string.
            // Quiet covers every non-active state, while GreyRing covers only Paused and LetGo.
            return new(
                Id:        goal.Id,
                Title:     goal.Shown,
                Color:     goal.Tint,
                Fraction:  GoalViews.Fraction(goal, tasks),
                Line:      active ? GoalViews.Line(goal, tasks, now, zone)
                                  : GoalViews.StatusLine(goal, now, zone) ?? "",
                Pace:      GoalViews.Pace(goal, tasks, now, zone),
                NextId:    next?.Id,
                NextTitle: next?.Title,
                Quiet:     !active,
                GreyRing:  goal.State == GoalState.Paused || goal.State == GoalState.LetGo,
                Spoken:    GoalViews.Spoken(goal, tasks, now, zone));
        }

        /// <summary>"42 percent" - VoiceOver never says "4 2"; no fraction reads
        /// "No plan yet".</summary>
        public string RingWords =>
            Fraction is double f ? $"{(int)Math.Floor(Math.Round(f * 100, 6))} percent" : "No plan yet";

        /// <summary>
        /// The id is built from the title, so it changes when the goal is renamed.
        /// </summary>
        public string AutomationId => $"goal-card-{Title}";
    }

    public sealed record GoalShelfCard(
        string Id, string Title, string Color, double? Fraction, string Line,
        string NextId, string Next, string Spoken)
    {
        public string AutomationId => $"goal-shelf-{Title}";
    }

    public static class GoalShelf
    {
        public const string HeadingId = "goals.shelf.heading";
        public const string AllId     = "goals.shelf.all";
        public const string ShelfId   = "goals.shelf";

        /// <summary>Shown only on today, when not searching, with goals supported,
        /// in the "all" or "@me" scope, and with at least one active goal.</summary>
        public static bool Shows(TodoView view, bool searching, string scope,
                                 bool goalsSupported, IEnumerable<Goal> goals) =>
            view == TodoView.Today && !searching && goalsSupported
            && (scope == "all" || scope == "@me")
            && goals.Any(g => g.State == GoalState.Active);

        /// <summary>
        /// Only the active group becomes cards, in the order that group enumerates.
        /// </summary>
        public static List<GoalShelfCard> Cards(IEnumerable<Goal> goals,
            IReadOnlyList<TodoTask> tasks, DateTimeOffset now, TimeZoneInfo zone) =>
            GoalViews.Groups(goals).Active.Select(g => Card(g, tasks, now, zone)).ToList();

        /// <summary>
        /// Unlike GoalCardModel.Make, this looks up the next task whatever the goal's state; Cards
        /// passes only active goals.
        /// </summary>
        public static GoalShelfCard Card(Goal goal, IReadOnlyList<TodoTask> tasks,
                                         DateTimeOffset now, TimeZoneInfo zone)
        {
            var fraction = GoalViews.Fraction(goal, tasks);
            var next = GoalViews.NextTask(goal, tasks);
            // An empty title reads "Untitled Task". With no next task, the words depend on whether
            // the goal has a fraction at all.
            var nextWords = next != null
                ? "Next: " + (next.Title.Length == 0 ? "Untitled Task" : next.Title)
                : fraction is null ? "No plan yet" : "Nothing next";
            return new(goal.Id, goal.Shown, goal.Tint, fraction, GoalViews.ShortLine(goal, tasks, now, zone),
                       next?.Id, nextWords, GoalViews.Spoken(goal, tasks, now, zone));
        }

        /// <summary>The heading carries the count only while the rows are folded away.</summary>
        public static int? HeadingCount(int count, bool folded) => folded ? count : null;

        public static string AllWords(int count) => $"All {count}";
        /// <summary>
        /// For example, 3 goals while folded gives "3, hidden".
        /// </summary>
        public static string HeadingValue(int count, bool folded) =>
            $"{count}, {(folded ? "hidden" : "shown")}";
    }

    /// <summary>"Goals" copy, named once: the labels and the automation ids.</summary>
    public static class GoalsCopy
    {
        /// <summary>The pill and the "New Goal" menu words.</summary>
        public const string Goals = "Goals", NewGoal = "New Goal";
        public const string PillKey = "goals";
        public const string NewId = "goals.new";
        public const string EmptyId = "goals.empty";
        public const string EmptyNewId = "goals.empty.new";

        /// <summary>The card tick's automation id.</summary>
        public const string TickId = "goal.card.tick";
        /// <summary>Row label for rows that open a goal.</summary>
        public const string OpensTheGoal = "Opens the goal";

        /// <summary>"Mark " + title + " Done".</summary>
        public static string MarkDone(string title) => "Mark " + title + " Done";
    }

    /// <summary>The palette: each named colour read as RGB; unknown names fall
    /// back to blue.</summary>
    public static class GoalTints
    {
        /// <summary>
        /// Names match exactly and case-sensitively, so "Green" or "grey" gets blue.
        /// </summary>
        public static (byte R, byte G, byte B) Rgb(string name) => name switch
        {
            "green" => (0x34, 0xC7, 0x59), "orange" => (0xFF, 0x95, 0x00),
            "red" => (0xFF, 0x3B, 0x30),   "purple" => (0xAF, 0x52, 0xDE),
            "pink" => (0xFF, 0x2D, 0x55),  "teal" => (0x30, 0xB0, 0xC7),
            "yellow" => (0xFF, 0xCC, 0x00),"gray" => (0x8E, 0x8E, 0x93),
            _ => (0x00, 0x7A, 0xFF),       // blue
        };
    }

    /// <summary>The goal group's fold flag, kept in the device's own key-value
    /// store. One bool, one key.</summary>
    public sealed class GoalShelfFold
    {
        private readonly Composer.IKeyValueStore store;
        public const string Key = "HQGoalShelfFolded";
        public GoalShelfFold(Composer.IKeyValueStore store) => this.store = store;

        public bool Folded
        {
            // Only the exact text "true" reads as folded; a missing key reads as unfolded.
            get => store.Get(Key) == "true";
            // Unfolding writes null rather than "false".
            set => store.Set(Key, value ? "true" : null);
        }
    }
}
