using System.Text.Json.Nodes;
using Taltedex.Core.Heads;

namespace Taltedex.Core.Groups;

/// <summary>
/// The colour-hex mapping for a <see cref="ChatSender"/>.
/// </summary>
public static class ChatSenderColors
{
    /// <summary>
    /// A member's colour reduced to its accent hex: null for the hue-less ink and paper
    /// colours, so the tile stays neutral.
    /// </summary>
    public static string? Hex(JsonNode? head, string profile)
    {
        var color = Head.Resolve(head, profile).Color;
        // The check runs on the resolved colour, not the stored head. Only Ink and Paper give
        // null; every other colour gets an accent hex.
        if (color is HeadColor.Ink or HeadColor.Paper)
        {
            return null;
        }

        return HeadTones.Accent(Head.Resolve(head, profile).Color).ToString();
    }
}
