namespace Taltedex.Core.Capabilities;

/// <summary>What the Marketplace is browsing.</summary>
public enum MarketplaceKind { All, Plugins, Skills }
