using System.Text.Json.Nodes;
using Taltedex.Core.Kanban;

namespace Taltedex.Core.Tasks;

/// <summary>
/// The New Goal dialog's add: the goal shows at the front of the shelf at once, under a local id,
/// while the gateway makes it; its team, given meanwhile, is written once it exists.
/// </summary>
public sealed partial class TasksStore
{
    /// <summary>Team fields waiting for a goal still being made, by its local id.</summary>
    readonly Dictionary<string, JsonObject> _goalFieldsWaiting = [];

    /// <summary>What a goal's title says besides its name, read as of now; null when nothing.</summary>
    public static GoalRead? ParseSuccess(string title) => Phrasing.Read(title, DateTimeOffset.Now, TimeZoneInfo.Local);

    /// <summary>The goal the dialog adds: the date and number picked, else those the title says
    /// (unless the words are kept as typed), and the title without them.</summary>
    public static GoalDraft NewGoal(string title, string why, DateTimeOffset? due, IReadOnlyList<GoalMeasure>? measure, bool keepLiteral)
    {
        var read = keepLiteral ? null : ParseSuccess(title);
        var when = due ?? read?.Due;
        var number = measure?.FirstOrDefault()
            ?? (read?.Target is { } target ? new GoalMeasure(read.Unit ?? "", 0, target, 0) { At = TodoDates.Now() } : null);
        return new GoalDraft(read?.Name ?? Phrasing.Trim(title), why.Trim(),
            when is { } day ? TodoDates.Wire(day, false) : null, number);
    }

    /// <summary>Adds the goal, shown at once; the reason it can't be added, or null.</summary>
    public string? AddGoal(GoalDraft draft)
    {
        AddGoalFailure = null;
        if (draft.Title.Length == 0) return "Give the goal a name.";
        if (ReadOnlyGateway) return "Changes are off for this gateway.";
        if (!GoalsSupported) return "Goals Need a Newer Add-on";
        var fields = new JsonObject { ["title"] = draft.Title };
        if (draft.Why.Length > 0) fields["why"] = draft.Why;
        if (draft.Due is { } due) fields["due"] = due;
        if (draft.Measure is { } measure) fields["measure"] = measure.Wire();
        var shown = (JsonObject)fields.DeepClone();
        var localId = TodoIds.Local();
        shown["id"] = localId;
        shown["created_at"] = TodoDates.Now();
        if (Goal.From(shown) is not { } local) return "This goal couldn’t be read.";
        Goals = [local, .. Goals];
        // Kept through reads until the gateway's copy stands in.
        _addedAt[localId] = long.MaxValue;
        Raise();
        _ = MakeGoalAsync(localId, fields);
        return null;
    }

    async Task MakeGoalAsync(string localId, JsonObject fields)
    {
        try
        {
            var made = await Api.CreateGoalAsync(fields);
            // A read may have brought the gateway's copy already; it gives way to the one in place.
            Goals = [.. Goals.Where(g => g.Id != made.Id).Select(g => g.Id == localId ? made : g)];
            _addedAt.Remove(localId);
            _addedAt[made.Id] = ++_writes;
            Raise();
            if (_goalFieldsWaiting.Remove(localId, out var team)) await PatchGoalAsync(made.Id, team);
        }
        catch (Exception e)
        {
            Goals = [.. Goals.Where(g => g.Id != localId)];
            _addedAt.Remove(localId);
            _goalFieldsWaiting.Remove(localId);
            AddGoalFailure = KanbanRest.Reason(e);
            Raise();
            Tell("Couldn’t add the goal. " + AddGoalFailure);
        }
    }

    /// <summary>Puts the team on the goal with this name: the first bot leads, the rest help. The
    /// reason it can't, or null.</summary>
    public string? UpdateGoalBots(string name, IReadOnlyList<string> team)
    {
        if (team.Count == 0) return null;
        if (Goals.FirstOrDefault(g => g.Title == name || g.Shown == name) is not { } goal)
            return "The goal was added, but its team couldn’t be found to add.";
        var fields = GoalTeamPick.PatchFields(team[0], [.. team.Skip(1)]);
        if (TodoIds.IsLocal(goal.Id)) _goalFieldsWaiting[goal.Id] = fields;
        else _ = PatchGoalAsync(goal.Id, fields);
        return null;
    }
}
