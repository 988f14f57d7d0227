/*
 * Tile kind, size and view enums; unset values read as Image, Small and Grid.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileKind { Image, File, Link }
// TileSize stands in TileSizes.cs; the identical repeat that stood here is left out (TilesModels.2.cs).
public enum TilesView { Grid, Cards, List }
