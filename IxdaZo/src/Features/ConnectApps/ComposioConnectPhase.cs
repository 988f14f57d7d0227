namespace IxdaZo.Features.ConnectApps;

/// <summary>The steps of one app's sign-in, as its Connect button shows them; Idle when none runs.</summary>
public enum ComposioConnectPhase { Idle, Preparing, Link, SignIn, Checking }
