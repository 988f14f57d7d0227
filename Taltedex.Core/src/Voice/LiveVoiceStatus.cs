/*
 * Turns a gateway JSON node into a live-voice status, accepting alternate key names and returning
 * Unavailable for a null node; a second record carries one transcript fragment with its item,
 * role, text and finality.
 */
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice
{
    public sealed record LiveVoiceStatus(
        bool Available,
        bool Configured,
        string? DefaultVoice = null,
        string? Model = null,
        string? Reason = null)
    {
        public static readonly LiveVoiceStatus Unavailable = new(false, false);

        public static LiveVoiceStatus Parse(JsonNode? node)
        {
            if (node is null) return Unavailable;
            var available = J.Bool(node, "available") ?? J.Bool(node, "enabled") ?? false;
            // When the configured lookup gives null, the availability value is reused, so a node
            // carrying only available true reads as configured.
            var configured = J.Bool(node, "configured") ?? available;
            return new(
                available,
                configured,
                J.Text(node, "voice") ?? J.Text(node, "default_voice"),
                J.Text(node, "model"),
                J.Text(node, "reason") ?? J.Text(node, "detail"));
        }
    }

    public sealed record LiveTranscriptFragment(string? ItemId, string? Role, string? Text, bool IsFinal);
}
