namespace Taltedex.Core.Activity;

/// <summary>One parsed step of a helper tail. At is null when the tail gave no time.</summary>
public sealed record HelperTailStep(string Text, SubagentStreamKind Kind, double? At = null, bool IsError = false);

/// <summary>One file a helper read or wrote.</summary>
public sealed record HelperTailFile(string Path, bool Written);
