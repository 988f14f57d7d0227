namespace Taltedex.Core.Coding;

/// <summary>What a PR's checks add up to.</summary>
public enum SessionPRCheckState { Passed, Failed, Running }
