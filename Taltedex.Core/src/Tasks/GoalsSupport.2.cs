/*
 * Declares the states a goal can be in and the TaskNowKind values.
 */
namespace Taltedex.Core.Tasks;

public enum GoalState { Active, Paused, Achieved, LetGo }

public enum TaskNowKind { Reopen, Answer, Share, OpenLink, OpenFile, Call, AskUpdate, AskStart, AskHelp, MarkDone }
