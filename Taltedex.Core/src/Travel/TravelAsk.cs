/*
 * Names where a travel watch stops to ask a person, either to book or to watch the price.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Travel;

/// <summary>The two places where a watch closure hands control back to a person.</summary>
public enum TravelAsk
{
    Book,
    WatchPrice
}
