/*
 * Declares one enum whose three members name the possible viewing steps: Nothing, Report and
 * Clear.
 */
namespace Taltedex.Core.Notifications;

public enum ViewingStepKind { Nothing, Report, Clear }
