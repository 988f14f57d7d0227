using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>Where a Goal stands — a string in <c>goal.json</c>, kept in step with a list's lane (ADR 0012).</summary>
public enum GoalState { Active, Paused, Achieved, LetGo }

/// <summary>A desired end state (ADR 0012) — a Task's <c>goal.json</c>, in the same language as <see cref="TodoItem"/>: the keys bots and the app share, an
/// <c>extra</c> bag for what they add, and revisions so they don't step on each other (no synced database).</summary>
public sealed record Goal(string Id)
{
    /// <summary>The identifier (<c>g_</c> + 6 lowercase hex). Required — a Goal without one is dropped rather than guessed at.</summary>
    public string Id { get; init; } = Id;

    /// <summary>Bumped on every write; the newer copy wins, the bigger wins a tie (ADR 0025).</summary>
    public int Rev { get; init; }
    /// <summary>The Goal's name — one short line (the detail's title field).</summary>
    public string Title { get; init; } = "";
    /// <summary>Why it matters — the bit that gets dropped first if it's long.</summary>
    public string Why { get; init; } = "";

    /// <summary>The Goal's state — one of <c>active</c>, <c>paused</c>, <c>achieved</c>, <c>let_go</c>. The app sets it (ADR 0022); bots may too.</summary>
    public string Status { get; init; } = "active";
    /// <summary>When <see cref="Status"/> last changed — an ISO timestamp, or null until it has.</summary>
    public string StatusAt { get; init; }

    /// <summary>The color mark: one of <see cref="TodoListColors.All"/>, or absent.</summary>
    public string Color { get; init; }
    /// <summary>An optional deadline as <c>YYYY-MM-DD</c>, or absent.</summary>
    public string Due { get; init; }
    /// <summary>Where it sits among its peers (ADR 0025) — ascending; absent/0 means <see cref="Order"/> falls back to creation time.</summary>
    public double Position { get; init; }
    /// <summary>The Task's only bespoke structure — absent for a Task measured only by how many steps are done.</summary>
    public GoalMeasure Measure { get; init; }
    /// <summary>Checkpoints along the way — optional, because steps can stand alone on a Goal until one is worth being a milestone (ADR 0012).</summary>
    public System.Collections.Generic.IReadOnlyList<GoalMilestone> Milestones { get; init; } = System.Array.Empty<GoalMilestone>();
    /// <summary>When it was made.</summary>
    public string CreatedAt { get; init; }
    /// <summary>The last write's time (<see cref="Rev"/> bumps with it).</summary>
    public string UpdatedAt { get; init; }
    /// <summary>The bot credited for the work (ADR 0022); absent when nobody is named.</summary>
    public string Lead { get; init; }
    /// <summary>Bots advising or contributing, for when the job is shared.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Helpers { get; init; } = System.Array.Empty<string>();

    /// <summary>Who else may add a Goal here (ADR 0012): <c>open</c>, <c>ask</c>, or <c>closed</c> — "ask" when the field's absent.</summary>
    public string Adds { get; init; } = "ask";

    /// <summary>The Goal's own review settings (ADR 0012) — absent entirely means off.</summary>
    public GoalReview Review { get; init; }

    /// <summary>The in-file agreement flag (ADR 0022), false when absent; the field roundtrips.</summary>
    public bool KnownToAll { get; init; }

    /// <summary>The open questions bots have raised (ADR 0012) — "be heard, not obeyed".</summary>
    public GoalStands Stands { get; init; }

    /// <summary>A separate durable artifact for concurrent relay agreement (ADR 0013).</summary>
    public GoalCheckin Checkin { get; init; }

    /// <summary>The Goal's chat — the bags; bots append via api.patch §8C.</summary>
    public TodoChat Chat { get; init; }

    /// <summary>The app's last page-open time on this device (ADR 0023). Absent = this device never stamped the page.</summary>
    public string PageAt { get; init; }
    /// <summary>The bumper's last nudge time. Absent = never nudged.</summary>
    public string KeptAt { get; init; }
    /// <summary>What the bot offered as done while the app waits for review; null otherwise.</summary>
    public GoalDoneOffer Offer { get; init; }

    /// <summary>The Goal's own log (ADR 0012). A bot appends via api.patch (§8C).</summary>
    public System.Collections.Generic.IReadOnlyList<TodoLogEntry> Log { get; init; } = System.Array.Empty<TodoLogEntry>();

    /// <summary>The node exactly as read; commits patch a copy of it, so unknown keys survive the round trip (ADR 0002).</summary>
    public JsonObject Raw { get; init; } = new();

    /// <summary>Read a Goal, or null if <paramref name="n"/> isn't an object with an id — tolerant of anything extra or missing.</summary>
    public static Goal From(JsonNode n)
    {
        // Only an object carrying a non-empty string id is accepted, and an empty id counts as
        // missing. Checking the node kind first means arrays, primitives and null are turned away
        // before any field is read.
        if (n is not JsonObject || J.Str(n, "id") is not { Length: > 0 } id) {
            // A null return lets a caller reading many goals skip a bad entry instead of failing
            // the whole file.
            return null;
        }

        return new Goal(id) {
            Rev = (int)(J.Int(n, "rev") ?? 0),
            Title = J.Str(n, "title") ?? "",
            Why = J.Str(n, "why") ?? "",
            Status = J.Str(n, "status") ?? "active",
            StatusAt = J.Str(n, "status_at") is { Length: > 0 } sa ? sa : null,
            Color = J.Str(n, "color") is { Length: > 0 } c ? c : null,
            Due = J.Str(n, "due") is { Length: > 0 } d ? d : null,
            Position = J.Num(n, "position") ?? 0,
            Measure = GoalMeasure.From(J.Get(n, "measure")),
            Milestones = new ValueList<GoalMilestone>(
                [.. (J.Arr(n, "milestones") ?? new JsonArray()).Where(m => m is JsonObject).Select(GoalMilestone.From)]),
            CreatedAt = J.Str(n, "created_at"),
            UpdatedAt = J.Str(n, "updated_at"),
            Lead = J.Text(n, "lead"),
            Helpers = new ValueList<string>([.. (J.Arr(n, "helpers") ?? new JsonArray())
                .Select(J.AsString).OfType<string>().Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(System.StringComparer.Ordinal)]),
            Adds = J.Text(n, "adds") ?? "ask",
            Review = GoalReview.From(J.Get(n, "review")),
            KnownToAll = J.Bool(n, "known_to_all") ?? false,
            Stands = GoalStands.From(J.Get(n, "stands")),
            Checkin = GoalCheckin.From(J.Get(n, "checkin")),
            Chat = TodoChat.From(J.Get(n, "chat")),
            PageAt = J.Text(n, "page_at"),
            KeptAt = J.Text(n, "kept_at"),
            Offer = GoalDoneOffer.From(J.Get(n, "offer")),
            Log = new ValueList<TodoLogEntry>(
                [.. (J.Arr(n, "log") ?? new JsonArray()).Select(TodoLogEntry.From).OfType<TodoLogEntry>()]),
            Raw = (JsonObject)n.DeepClone(),
        };
    }

    /// <summary>Where the Goal stands — the status string drives everything (ADR 0012); anything unrecognized is active.</summary>
    public GoalState State => Status switch {
        "paused" => GoalState.Paused,
        "achieved" => GoalState.Achieved,
        "let_go" => GoalState.LetGo,
        _ => GoalState.Active,
    };

    /// <summary>Who is (or would be) pulling on this: the lead first, then the helpers other than the lead.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Team =>
        Lead is { } lead
            ? new ValueList<string>([lead, .. Helpers.Where(h => h != lead)])
            : Helpers;

    /// <summary>Whether anyone is named for the work.</summary>
    public bool HasBots => Lead != null || Helpers.Count > 0;

    /// <summary>The color word for a goal's fill and stripe — a name outside the palette reads blue.</summary>
    public string Tint => Color is { } c && TodoListColors.All.Contains(c) ? c : "blue";

    /// <summary>Where the goal sits among its peers: lowest first (ADR 0025). A goal never moved reads <c>position</c> as 0 and falls back to its creation
    /// time in seconds, or 0 when that is unknown.</summary>
    public double Order => Position == 0 ? (TodoDates.Moment(CreatedAt)?.ToUnixTimeMilliseconds() / 1000.0 ?? 0) : Position;

    /// <summary>One milestone by id — null for null/unknown (ADR 0003).</summary>
    public GoalMilestone Milestone(string id) => id == null ? null : Milestones.FirstOrDefault(m => m.Id == id);

    /// <summary>What a screen names this Goal: its title, or <b>Untitled Goal</b> (ADR 0012).</summary>
    public string Shown => Title.Length > 0 ? Title : "Untitled Goal";
}
