/*
 * Plain data types for a plan: one primary action plus secondary actions, each holding a kind, a
 * title and an optional target.
 */
namespace Taltedex.Core.Tasks;

public enum TaskNowKind { NeedsHedUp, Answer, Lift, FromDecide, Start, IdeasFew, Timer, Ideas, HardwareTest, WebCalls, Dashboards }

public sealed record TaskNowAction(TaskNowKind Kind, string Title, string? Target = null, bool Primary = false);

public sealed record TaskNowPlan(TaskNowAction Primary, IReadOnlyList<TaskNowAction> Secondary);
