using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Attachments;

/// <summary>An image generation's tool call, shown as the picture it made once its result is in.</summary>
public static class GeneratedImages
{
    public const string Tool = "image_generate";

    /// <summary>
    /// A stored tool row answering an image generation: its paired call becomes the picture.
    /// <paramref name="images"/> holds each generation call's arguments by call id.
    /// </summary>
    public static void Apply(List<ChatPart> turn, JsonObject row, IReadOnlyDictionary<string, JsonNode?> images)
    {
        string? callId = J.Text(row, "tool_call_id");
        if (callId is null || !images.TryGetValue(callId, out JsonNode? args)) return;
        int at = turn.FindIndex(p => p is ToolPart { Call.Id: var id } && id == callId);
        if (at < 0) return;
        if (GeneratedImageInfo.From(args ?? new JsonObject(), J.Get(row, "content"), false) is { } image)
            turn[at] = new GeneratedImagePart(callId, image);
    }

    /// <summary>
    /// A live completion of an image generation: the picture, or null when the call is another
    /// tool, failed, or gave no image.
    /// </summary>
    public static GeneratedImagePart? FromComplete(string callId, string callName, JsonNode? payload, bool failed)
    {
        if (failed || callName != Tool) return null;
        JsonNode args = J.Get(payload, "args") ?? new JsonObject();
        return GeneratedImageInfo.From(args, J.Get(payload, "result"), false) is { } image
            ? new GeneratedImagePart(callId, image)
            : null;
    }
}
