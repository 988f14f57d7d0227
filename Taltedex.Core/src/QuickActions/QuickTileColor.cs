/*
 * Nine tile colours; an unset colour reads as Accent.
 */
using System.Text.Json;

namespace Taltedex.Core.QuickActions;

public enum QuickTileColor
{
    Accent,
    Red,
    Orange,
    Yellow,
    Green,
    Teal,
    Indigo,
    Pink,
    Gray
}
