/*
 * Version-kind and offer enums; an unset offer reads as Hidden.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

// TileVersionKind stands in TileVersions.cs; the identical repeat that stood here is left out (TilesPolicy.2.cs).
public enum TileVersionsOffer { Hidden, Disabled, Enabled }
