using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>
/// One entry of the bot-said tile: the answer shown for a session and when it was given.
/// </summary>
public sealed record BotSaidEntry
{
    /// <summary>
    /// Taltedex <c>session_id</c>.
    /// </summary>
    public required string Session { get; init; }

    /// <summary>Epoch seconds of the shown answer.</summary>
    public double At { get; init; }

    /// <summary>The shown answer text (single-line).</summary>
    public string? Text { get; init; }

    /// <summary>Change mark of the chat (see <see cref="BotSaidRules.Mark"/>).</summary>
    public string? Mark { get; init; }

    /// <summary>Newest row timestamp, when known.</summary>
    public double? Newest { get; init; }

    /// <summary>Rule the entry was resolved under, when known.</summary>
    public int? Rule { get; init; }
}
