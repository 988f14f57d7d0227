namespace IxdaZo.Features.ConnectApps;

/// <summary>Where the Connect Apps page stands: loading, asking for a key, ready, or failed to start.</summary>
public enum ComposioPhase { Loading, Setup, Ready, Failed }
