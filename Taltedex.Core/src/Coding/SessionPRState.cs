namespace Taltedex.Core.Coding;

/// <summary>A session's pull-request state, as the add-on reports it (<see cref="SessionPRStateExtensions"/>
/// gives the wire token and label).</summary>
public enum SessionPRState { None, Draft, Open, Merged, Closed, Unknown }
