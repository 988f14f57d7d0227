/*
 * Transcript part for the local divider that stands in for hidden system turns; its label
 * pluralises "turn" and offers show or hide depending on Expanded.
 */
using Taltedex.Core.Model;

namespace Taltedex.Core.Briefs;

/// <summary>
/// Local transcript part placed where presence-hidden system turns are, showing
/// how many are hidden and whether they are currently expanded.
/// </summary>
public sealed record SystemTurnsDividerPart(string Scope, int HiddenCount, bool Expanded) : ChatPart
{
    public string Label => Expanded
        ? $"{HiddenCount} system {(HiddenCount == 1 ? "turn" : "turns")} shown · hide"
        : $"{HiddenCount} system {(HiddenCount == 1 ? "turn" : "turns")} hidden · show";
}
