using System.Text.Json.Nodes;
using Taltedex.Core.Kanban;
namespace Taltedex.Core.Tasks;
// Attachments, close offers, offers and goals.
public sealed partial class TasksStore
{
    // ---- Files & links -------------------------------------------------------

    public async Task<bool> AttachFileAsync(string taskId, string fileName, byte[] bytes)
    {
        // An ID not on the board returns false with no notice.
        if (Refuse(taskId) || Find(taskId) is null)
        {
            return false;
        }

        // The gateway has no row for a local ID yet.
        if (TodoIds.IsLocal(taskId))
        {
            Tell("This task is still being added. Try again in a moment.", taskId);
            return false;
        }

        // No copy is shown first. The count only keeps a read from overwriting the row until the
        // answer arrives.
        Begin(taskId);
        try
        {
            var saved = await Api.AttachFileAsync(taskId, fileName, bytes);
            Put(saved);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            // Nothing was changed locally, so a failure only sends a notice.
            Tell("Couldn’t attach file. " + KanbanRest.Reason(e), taskId);
            return false;
        }
        finally
        {
            End(taskId);
        }
    }

    public async Task<bool> AttachLinkAsync(string taskId, string? title, string url)
    {
        if (Refuse(taskId) || Find(taskId) is null)
        {
            return false;
        }

        if (TodoIds.IsLocal(taskId))
        {
            Tell("This task is still being added. Try again in a moment.", taskId);
            return false;
        }

        // ValidLinkUrl gives back the link to send, or null when the link is not usable.
        if (TodoMade.ValidLinkUrl(url) is not { } clean)
        {
            Tell("Enter a valid http:// or https:// link.", taskId);
            return false;
        }

        Begin(taskId);
        try
        {
            // A blank title falls back to the link itself.
            var saved = await Api.AttachLinkAsync(taskId, string.IsNullOrWhiteSpace(title) ? clean : title.Trim(), clean);
            Put(saved);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            Tell("Couldn’t attach link. " + KanbanRest.Reason(e), taskId);
            return false;
        }
        finally
        {
            End(taskId);
        }
    }

    public async Task<bool> DetachMadeAsync(string taskId, string madeId)
    {
        if (Refuse(taskId) || Find(taskId) is not { } baseTask)
        {
            return false;
        }

        // Immediate local removal; the gateway's copy follows.
        var shown = baseTask with { Made = [.. baseTask.Made.Where(m => m.Id != madeId)] };
        Put(shown);
        Raise();
        // Begun after the local removal, so reads keep the copy without the attachment.
        Begin(taskId);
        try
        {
            var saved = await Api.DetachMadeAsync(taskId, madeId);
            Put(saved);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            // The row from before the removal comes back.
            Put(baseTask);
            Raise();
            Tell("Couldn’t remove attachment. " + KanbanRest.Reason(e), taskId);
            return false;
        }
        finally
        {
            End(taskId);
        }
    }

    /// <summary>Keeps a task open against the agent's close offer, showing the
    /// offer as kept at once.</summary>
    public async Task<bool> KeepTaskOpenAsync(string taskId)
    {
        if (Refuse(taskId) || Find(taskId) is not { } baseTask)
        {
            return false;
        }

        // Immediate local copy; the gateway's answer replaces it.
        if (baseTask.Offer is not null)
        {
            // Only a task with an offer shows a change before the answer. The write goes either
            // way.
            Put(baseTask with { Offer = baseTask.Offer with { Kept = true } });
            Raise();
        }

        Begin(taskId);
        try
        {
            var saved = await Api.KeepTaskOpenAsync(taskId);
            Put(saved);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            Put(baseTask);
            Raise();
            Tell("Couldn’t keep task open. " + KanbanRest.Reason(e), taskId);
            return false;
        }
        finally
        {
            End(taskId);
        }
    }

    // ---- Offers ------------------------------------------------------------

    public async Task<TodoOfferAnswer?> AnswerOfferAsync(string offerId, TodoOfferAction action)
    {
        if (Refuse())
        {
            return null;
        }

        // Built only for its WireAction, the form the gateway takes.
        var ch = new TodoOfferButton(action, "", false, false);
        try
        {
            var ans = await Api.AnswerOfferAsync(offerId, ch.WireAction);
            // Tasks and goals the answer changed show on the board at once.
            foreach (var task in ans.AddedTasks)
            {
                Put(task);
            }

            if (ans.UpdatedGoal is { } goal)
            {
                PutGoal(goal);
            }

            // An offer the answer still carries is replaced. One it leaves out is dropped from
            // Offers.
            if (ans.Offer is { } updated)
            {
                Offers = [.. Offers.Select(o => o.Id == offerId ? updated : o)];
            }
            else
            {
                Offers = [.. Offers.Where(o => o.Id != offerId)];
            }

            // One Raise covers tasks, goal and offers.
            Raise();
            // A plan taken is told apart, so its goal's lead can be handed the plan.
            if (ans.Offer is { Kind: "plan" } plan) NotePlanTaken(plan);
            return ans;
        }
        catch (Exception e)
        {
            // Nothing was shown before the answer, so a failure changes nothing here.
            Tell("Couldn’t answer offer. " + KanbanRest.Reason(e));
            return null;
        }
    }

    /// <summary>Puts a goal into the shown list, replacing the one with its ID or
    /// adding it at the end.</summary>
    void PutGoal(Goal goal)
    {
        // Goals is read-only to callers, so a new list replaces it.
        var shown = Goals.ToList();
        var at = shown.FindIndex(g => g.Id == goal.Id);
        if (at >= 0)
        {
            shown[at] = goal;
        }
        else
        {
            shown.Add(goal);
        }

        Goals = shown;
    }

    // ---- Goals ------------------------------------------------------------

    /// <summary>
    /// Writes fields onto a goal the way a task's write goes. Shows the copy at
    /// once, then takes the gateway's row; on a conflict the change is reapplied
    /// over the newer copy when it can be. 404 counts as deleted.
    /// </summary>
    public async Task<bool> PatchGoalAsync(string goalId, JsonObject fields)
    {
        if (Refuse(goalId) || FindGoal(goalId) is not { } baseGoal)
        {
            return false;
        }

        // When Applying gives no copy, nothing is shown first, but the write still goes.
        if (GoalWire.Applying(fields, baseGoal) is { } shown)
        {
            PutGoal(shown);
            Raise();
        }

        try
        {
            // baseGoal.Rev is the revision the change was made against.
            var saved = await Api.PatchGoalAsync(goalId, baseGoal.Rev, fields);
            PutGoal(saved);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            if (TasksApi.GoalConflict(e) is { } current)
            {
                // A null revision means the change does not apply over the newer copy, so that
                // copy is shown instead.
                if (GoalWire.Resolve(baseGoal, current, fields) is { } rev)
                {
                    try
                    {
                        var retry = await Api.PatchGoalAsync(goalId, rev, fields);
                        PutGoal(retry);
                        Raise();
                        return true;
                    }
                    catch (Exception)
                    {
                        // fell out again between the read and the retry; the
                        // newer copy below stands, with a note that says so
                    }
                }

                PutGoal(current);
                Raise();
                Tell("This goal changed somewhere else. Showing the latest.", goalId);
                return false;
            }

            if (KanbanRest.Status(e) == 404)
            {
                Goals = [.. Goals.Where(g => g.Id != goalId)];
                Raise();
                Tell("This goal was deleted somewhere else.", goalId);
                return false;
            }

            // Any other failure puts back the goal from before the change.
            PutGoal(baseGoal);
            Raise();
            Tell("Couldn’t save goal. " + KanbanRest.Reason(e), goalId);
            return false;
        }
    }

    /// <summary>Deletes a goal, removing it at once. A 404 counts as gone, and the
    /// goal returns on any other failure.</summary>
    public async Task<bool> DeleteGoalAsync(string goalId)
    {
        if (Refuse(goalId) || FindGoal(goalId) is null)
        {
            return false;
        }

        // The whole list is kept so a failure restores the goal in its place.
        var before = Goals;
        Goals = [.. Goals.Where(g => g.Id != goalId)];
        Raise();
        try
        {
            await Api.DeleteGoalAsync(goalId);
            return true;
        }
        catch (Exception e)
        {
            if (KanbanRest.Status(e) == 404)
            {
                // A goal already gone on the gateway counts as deleted.
                return true;
            }

            Goals = before;
            Raise();
            Tell("Couldn’t delete goal. " + KanbanRest.Reason(e), goalId);
            return false;
        }
    }

    /// <summary>Marks a goal's milestone done or not, stamping when it was done.</summary>
    public Task<bool> SetGoalMilestoneDoneAsync(string goalId, string milestoneId, bool done)
    {
        if (FindGoal(goalId) is not { } goal)
        {
            return Task.FromResult(false);
        }

        // Only the named milestone changes, and undoing it clears its done time. An unknown
        // milestone ID still sends the list unchanged.
        var now = TodoDates.Now();
        var milestones = goal.Milestones.Select(m => m.Id == milestoneId
            ? m with { Done = done, DoneAt = done ? now : null }
            : m);
        return PatchGoalAsync(goalId, new JsonObject { ["milestones"] = GoalWire.Milestones(milestones) });
    }

    /// <summary>Adds a milestone to a goal, with an optional due date.</summary>
    public Task<bool> AddGoalMilestoneAsync(string goalId, string title, string? due = null)
    {
        var heading = title.Trim();
        if (heading.Length == 0 || FindGoal(goalId) is not { } goal)
        {
            return Task.FromResult(false);
        }

        // A new milestone starts not done, with no done time, at the end of the list.
        var milestones = goal.Milestones.Append(
            new GoalMilestone(TodoIds.Make(), heading, due, false, null));
        return PatchGoalAsync(goalId, new JsonObject { ["milestones"] = GoalWire.Milestones(milestones) });
    }

    /// <summary>Removes a milestone from a goal.</summary>
    public Task<bool> DeleteGoalMilestoneAsync(string goalId, string milestoneId)
    {
        if (FindGoal(goalId) is not { } goal)
        {
            return Task.FromResult(false);
        }

        // The whole list is written back without the milestone. An unknown ID sends it unchanged.
        var milestones = goal.Milestones.Where(m => m.Id != milestoneId);
        return PatchGoalAsync(goalId, new JsonObject { ["milestones"] = GoalWire.Milestones(milestones) });
    }

    /// <summary>Writes a goal's measure back whole; <c>null</c> takes the measure
    /// off.</summary>
    public Task<bool> UpdateGoalMeasureAsync(string goalId, GoalMeasure? measure)
        => PatchGoalAsync(goalId, new JsonObject { ["measure"] = measure?.Wire() });

    /// <summary>Keeps a goal going, stamping when it was kept.</summary>
    public Task<bool> KeepGoalGoingAsync(string goalId)
        => PatchGoalAsync(goalId, new JsonObject { ["kept_at"] = TodoDates.Now() });

    /// <summary>Answers whether a goal that looks done is achieved — yes marks it
    /// achieved, no stamps it as kept going.</summary>
    public Task<bool> AnswerGoalLooksDoneAsync(string goalId, bool achieved)
        => achieved
            ? PatchGoalAsync(goalId, new JsonObject
            {
                ["status"] = "achieved",
                ["status_at"] = TodoDates.Now(),
            })
            : PatchGoalAsync(goalId, new JsonObject { ["kept_at"] = TodoDates.Now() });
}
