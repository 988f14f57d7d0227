/*
 * Describes a tile for its button: the glyph of its symbol and the line under its name, which for
 * an unavailable tile say so instead.
 */
using System;
using Taltedex.Core.QuickActions;

namespace IxdaZo.Features.QuickActions;

/// <summary>Describes tiles for the page, naming their bots through <paramref name="botName"/>
/// (null for a bot it doesn't know).</summary>
internal sealed class QuickActionsRunner(Func<string?, string?> botName)
{
    /// <summary>The glyph and subtitle a tile shows; an unavailable tile shows the dashed
    /// question mark and "Unavailable", so its state doesn't rest on its dimming alone.</summary>
    public (string Glyph, string Line) Describe(QuickTile tile, bool available) => available
        ? (QuickActionsPage.Glyph(tile.Symbol), tile.Subtitle(botName(tile.Bot)))
        : (QuickActionsPage.Glyph("questionmark.square.dashed"), "Unavailable");
}
