namespace Taltedex.Core.Capabilities;

/// <summary>The one action a managed app offers in its state.</summary>
public enum ManagedVerb { Connect, StopWaiting, TryAgain, Reconnect, TurnBackOn }
