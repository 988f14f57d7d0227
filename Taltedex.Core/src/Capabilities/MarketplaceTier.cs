namespace Taltedex.Core.Capabilities;

/// <summary>Who stands behind a Marketplace item.</summary>
public enum MarketplaceTier { Official, Verified, Community }
