/*
 * Holds the goal and criterion action names as string constants, plus builders for the argument
 * objects that the add and remove criterion actions take.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

/// The exact vocabulary the local GoalManager accepts.
public static class GoalActions
{
    public const string Pause = "goal.pause";
    public const string Resume = "goal.resume";
    public const string Unwait = "goal.unwait";
    public const string Clear = "goal.clear";
    public const string AddCriterion = "subgoal.add";
    public const string RemoveCriterion = "subgoal.remove";
    public const string ClearCriteria = "subgoal.clear";

    public static JsonObject AddCriterionArgs(string text) =>
        new() { ["text"] = text.Trim() };

    public static JsonObject RemoveCriterionArgs(int index) =>
        new() { ["index"] = (double)index };
}

/// A titled run of text.
public sealed record GoalDetailSection(string Label, string Text, bool Mono);
