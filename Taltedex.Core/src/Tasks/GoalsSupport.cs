/*
 * Enumerations for goal groups and states, add actions, task-now kinds, goal choices and pace
 * tone. GoalGroupKey and GoalState share Active, Achieved and LetGo at positions zero, two and
 * three, but position one is Someday in one and Paused in the other.
 */
namespace Taltedex.Core.Tasks;

public enum GoalGroupKey { Active, Someday, Achieved, LetGo, Found }

// GoalState stands in Goal.Record.cs; the identical repeat that stood here is left out (GoalsSupport.2.cs).

public enum GoalsAddAction { NewTask, NewGoal, UpdateAddOn }

// TaskNowKind stands in TaskNow.cs (same members, other order); the repeat that stood here is left out (GoalsSupport.2.cs).

public enum GoalChoiceKind { Goal, NoMilestone, Milestone, NoGoal, OpenGoal }

public enum GoalPaceTone { Good, Behind, Late }
