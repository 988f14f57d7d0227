/*
 * Version-kind and offer enums; an unset offer reads as Hidden.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileVersionKind { Made, Changed, Outside, First }
public enum TileVersionsOffer { Hidden, Disabled, Enabled }
