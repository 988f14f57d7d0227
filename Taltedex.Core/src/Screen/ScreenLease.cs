using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

// The desktop one-seat lease: who may drive the machine's one display,
// an agent or one attached human, by epoch. The hash, never the id,
// names the human.
public sealed record ScreenLease(
    ScreenHolder Holder = ScreenHolder.Agent,
    string? ViewerHash = null,
    long Epoch = 0)
{
    /// <summary>
    /// Returns null unless the node is an object whose holder is exactly "agent" or "human"; an
    /// empty viewer_hash reads as none and a negative epoch clamps to 0.
    /// </summary>
    public static ScreenLease? Parse(JsonNode? value)
    {
        if (value is not JsonObject)
        {
            return null;
        }

        return ScreenJson.Str(value, "holder") switch
        {
            "agent" => ScreenHolder.Agent,
            "human" => ScreenHolder.Human,
            _ => (ScreenHolder?)null,
        } is not { } holder
            ? null
            : new ScreenLease(
                holder,
                ScreenJson.Str(value, "viewer_hash") is { Length: > 0 } hash ? hash : null,
                Math.Max(0, ScreenJson.Int(value, "epoch") ?? 0));
    }

    /// <summary>
    /// False for a null other and for equal epochs.
    /// </summary>
    public bool IsOlder(ScreenLease other) => other is not null && Epoch < other.Epoch;
}
