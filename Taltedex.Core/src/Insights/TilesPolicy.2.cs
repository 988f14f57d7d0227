/*
 * Declares the four tile version kinds as an enum, valued 0 to 3 in declaration order.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileVersionKind { Made, Changed, Outside, First }
