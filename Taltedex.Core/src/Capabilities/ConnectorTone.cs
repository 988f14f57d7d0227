namespace Taltedex.Core.Capabilities;

/// <summary>The Connectors page's status tones.</summary>
public enum ConnectorTone { Quiet, Good, Busy, Warn, Bad }
