namespace Taltedex.Core.Capabilities;

/// <summary>What is wrong with a connector: it failed, or it needs signing in.</summary>
public enum IssueKind { Error, NeedsAuth }
