/*
 * Converts a transcript line to and from a JSON object, and FromJson reads back the fields ToJson
 * writes.
 */
using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

/// <summary>One line of a call transcript.</summary>
public sealed record PhoneTranscriptLine(string Id, PhoneSpeaker Speaker, string Text, DateTimeOffset? At = null, bool Pending = false)
{
    /// <summary>
    /// Pending isn't written, and FromJson always restores it as false. At uses the round-trip "O"
    /// format, or null when it is absent.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["speaker"] = Speaker.ToString().ToLowerInvariant(),
        ["text"] = Text,
        ["at"] = At?.ToString("O")
    };

    public static PhoneTranscriptLine? FromJson(JsonNode? node)
    {
        // Non-objects and lines without text yield null, so callers can drop them.
        if (node is not JsonObject) return null;
        var text = J.Text(node, "text");
        if (text is null) return null;
        // Speaker names are matched case-insensitively, and missing or unrecognised values fall
        // back to Assistant.
        PhoneSpeaker speaker = J.Str(node, "speaker")?.ToLowerInvariant() switch
        {
            "them" => PhoneSpeaker.Them,
            "you" => PhoneSpeaker.You,
            "system" => PhoneSpeaker.System,
            _ => PhoneSpeaker.Assistant
        };
        // A missing id gets the first 8 hex characters of a new GUID, so repeated loads produce
        // different ids.
        var id = J.Text(node, "id") ?? Guid.NewGuid().ToString("N")[..8];
        return new PhoneTranscriptLine(id, speaker, text, PhoneCallEvent.ParseTimestamp(J.Str(node, "at")), false);
    }
}
