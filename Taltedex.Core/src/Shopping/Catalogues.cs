using System;

namespace Taltedex.Core.Shopping;

/// <summary>A buyable option.</summary>
/// <param name="Name">The option name.</param>
/// <param name="Value">The option value.</param>
public sealed record ProductChoice(string Name, string Value);

/// <summary>One line of specifications.</summary>
/// <param name="Label">The specification label.</param>
/// <param name="Value">The specification value.</param>
public sealed record ProductSpec(string Label, string Value);

/// <summary>A retailer offer.</summary>
/// <param name="Store">The retailer display name.</param>
/// <param name="Url">The retailer page.</param>
/// <param name="Price">The current price.</param>
/// <param name="Was">The strike price.</param>
/// <param name="Stock">The stock state.</param>
/// <param name="Delivery">The delivery note.</param>
public sealed record ProductOffer(string Store, Uri Url, double? Price, double? Was, StockState Stock, string Delivery);
