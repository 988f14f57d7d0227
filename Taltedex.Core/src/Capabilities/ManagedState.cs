namespace Taltedex.Core.Capabilities;

/// <summary>The single state a member sees for a managed app.</summary>
public enum ManagedState { Available, Connecting, Connected, Broken, Expired, Off, Unknown }
