/*
 * Names the layout roles a responsive shape can be assigned.
 */
using System.Text.Json;

namespace Taltedex.Core.Settings;

public enum ShapeRole
{
    Inline,
    Control,
    Tile,
    Card,
    Bubble,
    Field,
    Capsule,
    Group,
    Sheet
}
