/*
 * Holds the data for placing outbound calls: a per-call request record, a saved-settings record
 * that checks whether a call can be placed and round-trips through JSON, and an in-memory
 * per-account key store. ToJson writes the same keys that FromJson reads, so a saved setup reloads
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

/// A call the assistant is dialing: everything one outbound call needs.
public sealed record PhoneDialRequest(
    string To,
    string From,
    string ConnectionId,
    string AssistantId,
    string Goal,
    string TargetName,
    PhoneVoicemailChoice Voicemail,
    string OwnerName,
    bool Record,
    string IdempotencyKey);

/// The saved phone settings: which number to call from, which
/// connection/assistant to use, and the owner's standing preferences.
public sealed record PhoneSetup
{
    public string? FromNumber { get; init; }
    public string? ConnectionId { get; init; }
    public string? AssistantId { get; init; }
    public string OwnerName { get; init; } = "";
    public bool RecordCalls { get; init; }
    public bool SendResultsToChat { get; init; } = true;
    public string? PreferredVoice { get; init; }

    /// True when the minimum setup to place a call exists.
    public bool HasRequiredFields =>
        PhoneFormatting.IsE164(FromNumber) &&
        !string.IsNullOrWhiteSpace(ConnectionId) &&
        !string.IsNullOrWhiteSpace(AssistantId);

    /// <summary>
    /// The key send_results differs from the property name, so renaming it here breaks reading
    /// older saved settings.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["from_number"] = FromNumber,
        ["connection_id"] = ConnectionId,
        ["assistant_id"] = AssistantId,
        ["owner_name"] = OwnerName,
        ["record_calls"] = RecordCalls,
        ["send_results"] = SendResultsToChat,
        ["preferred_voice"] = PreferredVoice,
    };

    public static PhoneSetup FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        // Null, arrays or plain values yield defaults: empty OwnerName, recording off, results
        // sent to chat.
        if (node is not JsonObject obj) return new PhoneSetup();
        return new PhoneSetup
        {
            FromNumber = J.Text(node, "from_number"),
            ConnectionId = J.Text(node, "connection_id"),
            AssistantId = J.Text(node, "assistant_id"),
            OwnerName = J.Text(node, "owner_name") ?? "",
            RecordCalls = J.Bool(node, "record_calls") ?? false,
            SendResultsToChat = J.Bool(node, "send_results") ?? true,
            PreferredVoice = J.Text(node, "preferred_voice"),
        };
    }
}

public sealed class MemoryPhoneKeyStore : IPhoneKeyStore
{
    /// <summary>
    /// Ordinal comparison makes account ids case-sensitive exact matches.
    /// </summary>
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    public string? ReadKey(string accountId) =>
        _keys.TryGetValue(accountId, out var k) ? k : null;
    /// <summary>
    /// The key is trimmed on save, so ReadKey returns it without surrounding whitespace; saving
    /// again overwrites.
    /// </summary>
    public void SaveKey(string accountId, string apiKey) => _keys[accountId] = apiKey.Trim();
    public void DeleteKey(string accountId) => _keys.Remove(accountId);
}
