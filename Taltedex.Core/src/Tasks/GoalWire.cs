using System.Globalization;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

public sealed record GoalGroups(
    IReadOnlyList<Goal> Active,
    IReadOnlyList<Goal> Someday,
    IReadOnlyList<Goal> Achieved,
    IReadOnlyList<Goal> LetGo
)
{
    /// <summary>
    /// Every group, in the order the projection sorts them; drives rendering
    ///  without a switch.
    /// </summary>
    public IEnumerable<(GoalGroupKey Key, IReadOnlyList<Goal> Items)> All()
    {
        yield return (GoalGroupKey.Active, Active);
        yield return (GoalGroupKey.Someday, Someday);
        yield return (GoalGroupKey.Achieved, Achieved);
        yield return (GoalGroupKey.LetGo, LetGo);
    }

    public bool IsEmpty => Active.Count == 0 && Someday.Count == 0 && Achieved.Count == 0 && LetGo.Count == 0;
}

internal static class GoalNumbers
{
    public static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");
}

public static class GoalWire
{
    /// <summary>
    /// A goal's milestones in wire shape — ids echoed back keep the durable
    ///  wedges stored against.
    /// </summary>
    public static JsonArray Milestones(IEnumerable<GoalMilestone> milestones) =>
        [.. milestones.Select(m => m.Wire())];

    /// <summary>
    /// The create/update JSON body: title required; empty and absent fields
    ///  omitted so an update stays sparse. A measure's own nested unit shape
    ///  is handled inside GoalMeasure.Wire.
    ///
    ///  helpers carries the kept helper ids; a list (even an empty one) is
    ///  sent so the server's replace-semantics can remove — null leaves the
    ///  membership alone.
    /// </summary>
    public static JsonObject CreateBody(
        string title,
        string why = "",
        string? due = null,
        GoalMeasure? measure = null,
        string? lead = null,
        IEnumerable<string>? helpers = null)
    {
        var body = new JsonObject { ["title"] = title.Trim() };
        var trimmed = why.Trim();
        // A whitespace-only why is left out, keeping an update sparse.
        if (trimmed.Length > 0) body["why"] = trimmed;
        if (due is { Length: > 0 }) body["due"] = due;
        if (measure != null) body["measure"] = measure.Wire();
        if (lead is { Length: > 0 }) body["lead"] = lead;
        // Null leaves helpers out of the body; otherwise blanks drop and duplicates collapse
        // ordinally, so ["a", " ", "a"] sends ["a"].
        var members = helpers is null ? null : helpers.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.Ordinal).ToList();
        if (members is not null)
            body["helpers"] = new JsonArray([.. members.Select(h => (JsonNode?)h)]);
        return body;
    }

    /// <summary>
    /// A simulated Goal: the raw payload with fields merged on — a null field
    ///  removes its key — with the typed view reprojected so a WhatIf shows
    ///  the same badges a real edit would.
    /// </summary>
    public static Goal Applying(JsonObject fields, Goal goal)
    {
        // Cloned so the merge below never writes into the goal's own payload.
        var raw = (JsonObject)goal.Raw.DeepClone();
        // An empty payload is seeded from the typed properties, so the preview still carries id,
        // rev, title, why and status.
        if (raw.Count == 0)
        {
            // outside the typed fields, scalars survive a projection — keep the identity a WhatIf reports
            raw["id"] = goal.Id;
            raw["rev"] = goal.Rev;
            raw["title"] = goal.Title;
            raw["why"] = goal.Why;
            raw["status"] = goal.Status;
        }

        foreach (var (key, value) in fields)
            raw[key] = value?.DeepClone();
        return Goal.From(TodoEdits.Reparse(raw));
    }

    /// <summary>
    /// The compact JSON of a field's value on a goal's payload, or "null" when
    ///  absent — the same rendering expected_rev precondition failures quote,
    ///  so a field name compares to a value.
    /// </summary>
    public static string ValueOf(string key, Goal goal) =>
        J.Get(goal.Raw, key)?.ToJsonString() ?? "null";

    /// <summary>
    /// The id to send as expected_rev for a staged edit: the snapshot the
    ///  patch was built against (base), so any write that moved a staged
    ///  field since surfaces as the server's precondition failure rather than
    ///  being clobbered. rev itself never counts as a clash — it is the token
    ///  being rolled forward, not a field the edit sets.
    /// </summary>
    public static int? Resolve(Goal @base, Goal current, JsonObject fields)
    {
        foreach (var (key, _) in fields)
        {
            if (key == "rev") continue;
            // Any staged field whose value moved between base and current returns null instead of
            // a rev; staging title when base has "Run" and current "Walk" yields null.
            if (ValueOf(key, @base) != ValueOf(key, current))
                return null;
        }

        // Reached only when every staged field still matches; an empty field set also lands here.
        return current.Rev;
    }
}
