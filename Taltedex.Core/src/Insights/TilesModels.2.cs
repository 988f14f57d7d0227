/*
 * Declares the six tile sizes as an enum, valued 0 to 5 in declaration order.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileSize { Small, Medium, Tall, Banner, Large, ExtraLarge }
