/*
 * Names what a stock watch can report about availability, and what a shopping request can ask the
 * agent to do.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Shopping;

/// <summary>What the daemon's watch agent finds -- its current word on whether the thing is
/// available, and if so at what price.</summary>
public enum StockState
{
    InStock,
    Out,
    Preorder,
    Backorder
}

/// <summary>What a shopping request asks the agent to do.</summary>
public enum ShoppingAsk
{
    Buy,
    WatchStock,
    WatchPrice
}
