namespace Taltedex.Core.Capabilities;

/// <summary>Where one connector of a connection operation stands (the legacy vocabulary).</summary>
public enum ConnectionTargetState { Pending, Initiated, Connecting, AwaitingAccount, Connected, Skipped, Failed, Expired, NotConnected }
