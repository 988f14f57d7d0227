using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Where a goal came from: a kind, with an optional reference and label.
/// </summary>
public sealed record GoalSource(string Kind, string? Ref = null, string? Label = null)
{
    /// <summary>The number set by hand, by you.</summary>
    public static GoalSource You { get; } = new("you");

    /// <summary>The bot that reads the number, for a bot's source; null otherwise.</summary>
    public string? Bot => Kind == "bot" ? Ref : null;

    /// <summary>What the number is read from, in words.</summary>
    public string? What => Label;

    /// <summary>
    /// Reads one, or null for one without a kind.
    /// </summary>
    public static GoalSource? From(JsonNode? n)
    {
        // Arrays, plain values and null give null here rather than a source.
        if (n is not JsonObject)
        {
            return null;
        }

        // Kind is required; a node without one yields null, while ref and label may be absent.
        return J.Text(n, "kind") is { } kind
            ? new GoalSource(kind, J.Text(n, "ref"), J.Text(n, "label"))
            : null;
    }

    /// <summary>
    /// The entry as the wire holds it.
    /// </summary>
    public JsonObject Wire()
    {
        // Unset optional fields are left out, not written as JSON null.
        var o = new JsonObject { ["kind"] = Kind };
        if (Ref != null)
        {
            o["ref"] = Ref;
        }

        if (Label != null)
        {
            o["label"] = Label;
        }
        return o;
    }
}

/// <summary>
/// One measurement against a goal, when it was taken, with an optional note and
/// who took it.
/// </summary>
public sealed record GoalReading(double Value, string At, string? Note = null, string? By = null)
{
    /// <summary>
    /// Reads one, or null when it has no value.
    /// </summary>
    public static GoalReading? From(JsonNode? n)
    {
        // A reading needs a numeric value; without one the whole entry is dropped.
        if (n is not JsonObject || J.Num(n, "value") is not { } value)
        {
            return null;
        }

        // A missing "at" becomes an empty string, so At is never null, unlike Note and By.
        return new GoalReading(value, J.Str(n, "at") ?? "", J.Text(n, "note"), J.Text(n, "by"));
    }

    /// <summary>
    /// The entry as the wire holds it.
    /// </summary>
    public JsonObject Wire()
    {
        // Value and at are always written; note and by only when set.
        var o = new JsonObject { ["value"] = Value, ["at"] = At };
        if (Note != null)
        {
            o["note"] = Note;
        }

        if (By != null)
        {
            o["by"] = By;
        }
        return o;
    }
}

/// <summary>
/// How often a goal is reviewed, when it last was and when it is next due.
/// </summary>
public sealed record GoalReview(string Every, string? At = null, string? NextAt = null)
{
    /// <summary>A weekly check-in on one weekday (0 is Sunday) at a clock time ("08:00").</summary>
    public GoalReview(int day, string time) : this(GoalBots.Weekdays[day].ToLowerInvariant(), time) { }

    /// <summary>The weekday of a weekly check-in, 0 for Sunday; -1 for any other cadence.</summary>
    public int Day => GoalBots.Weekdays.ToList().FindIndex(d => d.Equals(Every, StringComparison.OrdinalIgnoreCase));

    /// <summary>The check-in's clock time.</summary>
    public string? Time => At;

    /// <summary>
    /// Reads one, or null for one without a cadence.
    /// </summary>
    public static GoalReview? From(JsonNode? n)
    {
        if (n is not JsonObject)
        {
            return null;
        }

        // The cadence is required; "next_at" on the wire maps to NextAt.
        return J.Text(n, "every") is { } every ? new GoalReview(every, J.Text(n, "at"), J.Text(n, "next_at")) : null;
    }

    /// <summary>
    /// The entry as the wire holds it.
    /// </summary>
    public JsonObject Wire()
    {
        var o = new JsonObject { ["every"] = Every };
        if (At != null)
        {
            o["at"] = At;
        }

        if (NextAt != null)
        {
            // Same snake_case key that From reads, so a written review reads back unchanged.
            o["next_at"] = NextAt;
        }
        return o;
    }
}

/// <summary>
/// A check-in against a goal: where it stands now, what comes next, and when
/// and by whom it was said.
/// </summary>
public sealed record GoalStands(string Summary, string? Next = null, string? At = null, string? By = null)
{
    /// <summary>Where it stands, and what comes next when said.</summary>
    public string Text => string.IsNullOrWhiteSpace(Next) ? Summary : Summary + " Next: " + Next;

    /// <summary>
    /// Reads one, or null for one without a summary.
    /// </summary>
    public static GoalStands? From(JsonNode? n)
    {
        if (n is not JsonObject)
        {
            return null;
        }

        // A check-in without a summary yields null, whatever else it holds.
        return J.Text(n, "summary") is { } summary ? new GoalStands(summary, J.Text(n, "next"), J.Text(n, "at"), J.Text(n, "by")) : null;
    }

}
