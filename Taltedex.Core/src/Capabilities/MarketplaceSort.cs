namespace Taltedex.Core.Capabilities;

/// <summary>The Marketplace order; the first, Stars, is the default listing's.</summary>
public enum MarketplaceSort { Stars, Name, Newest, Updated }
