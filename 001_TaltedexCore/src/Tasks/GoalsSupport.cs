/*
 * Enumerations for goal groups and states, add actions, task-now kinds, goal choices and pace
 * tone. GoalGroupKey and GoalState share Active, Achieved and LetGo at positions zero, two and
 * three, but position one is Someday in one and Paused in the other.
 */
namespace Taltedex.Core.Tasks;

public enum GoalGroupKey { Active, Someday, Achieved, LetGo, Found }

public enum GoalsAddAction { NewTask, NewGoal, UpdateAddOn }

public enum GoalChoiceKind { Goal, NoMilestone, Milestone, NoGoal, OpenGoal }

public enum GoalPaceTone { Good, Behind, Late }
