/*
 * Sets how a card's material is drawn, from off to solid.
 */
namespace Taltedex.Core.Settings;

/// <summary>How a card's material is drawn when the toggle is on.</summary>
public enum CardStyle
{
    Off,
    Tinted,
    Glass,
    Solid
}
