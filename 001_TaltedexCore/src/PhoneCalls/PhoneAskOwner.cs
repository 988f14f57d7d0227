using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public static class PhoneAskOwner
{
    public const string ToolName = "ask_owner";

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
