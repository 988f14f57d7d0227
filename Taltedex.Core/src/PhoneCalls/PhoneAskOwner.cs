using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public static class PhoneAskOwner
{
    public const string ToolName = "ask_owner";

    /// <summary>
    /// The assistant's first words on an outbound call: a plain hello, so the callee answers and
    /// the instructions carry the rest of the conversation.
    /// </summary>
    public const string BareOutboundGreeting = "Hello?";

    /// <summary>Speech recognition as the call-quality check expects it.</summary>
    public static JsonObject RecommendedTranscription() => new() { ["model"] = "deepgram/flux" };

    /// <summary>The callee may talk over the assistant.</summary>
    public static JsonObject RecommendedInterruption() => new() { ["enable"] = true };

    /// <summary>
    /// The recommended call pacing: noise suppression, a 400 ms greeting delay, a 30-minute limit,
    /// a 180-second idle timeout, a 5-second idle reply, and the requested recording flag.
    /// </summary>
    public static JsonObject RecommendedTelephony(bool recording) => new()
    {
        ["noise_suppression"] = "aicoustics",
        ["greeting_delay_ms"] = 400,
        ["time_limit_secs"] = 1800,
        ["user_idle_timeout_secs"] = 180,
        ["user_idle_reply_secs"] = 5,
        ["recording_settings"] = new JsonObject { ["enabled"] = recording },
    };

    public static string Instructions(string ownerName)
    {
        // Null, empty or whitespace-only names fall back to "the owner"; other names are trimmed
        // before use.
        var owner = string.IsNullOrWhiteSpace(ownerName) ? "the owner" : ownerName.Trim();
        // The prompt and the tool definition both use ToolName, so the name the agent is told to
        // call matches the tool.
        return $"You are calling on behalf of {owner}. Be concise, polite, and clear. " +
               $"If the other party asks a question you cannot answer or asks for confirmation, call `{ToolName}` " +
               "with a short question and optional quick-reply choices, then wait for the answer before responding.";
    }

    /// <summary>
    /// A new object is built on every call. Only "question" is required, so "choices" may be
    /// absent.
    /// </summary>
    public static JsonObject ToolDefinition() => new()
    {
        ["type"] = "webhook",
        ["webhook"] = new JsonObject
        {
            ["name"] = ToolName,
            ["description"] = "Ask the caller's owner a short question when confirmation or missing information is needed.",
            ["parameters"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["question"] = new JsonObject { ["type"] = "string", ["description"] = "Short question for the owner." },
                    ["choices"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional short quick-reply choices." }
                },
                ["required"] = new JsonArray("question")
            }
        }
    };
}
