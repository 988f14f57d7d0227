/*
 * Tile kind, size and view enums; unset values read as Image, Small and Grid.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileKind { Image, File, Link }
public enum TileSize { Small, Medium, Tall, Banner, Large, ExtraLarge }
public enum TilesView { Grid, Cards, List }
