/*
 * Declares a wait barrier whose target is an integer.
 */
namespace Taltedex.Core.Activity;

/// <summary>
/// Reason is passed up to the WaitBarrier base record.
/// </summary>
public sealed record WaitPid(int Target, string Reason) : WaitBarrier(Reason);
