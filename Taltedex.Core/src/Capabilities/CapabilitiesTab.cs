namespace Taltedex.Core.Capabilities;

/// <summary>The Capabilities page's tabs (<see cref="CapabilitiesTabs.All"/> gives their order).</summary>
public enum CapabilitiesTab { Skills, Tools, Connectors, Plugins }
