using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

/// <summary>
/// The one transport seam for a gateway that holds session authority (its ready event says
/// <c>session_authority: true</c>): outgoing calls carry the session's generation as the pin
/// the gateway fences on, and answers and events report the generation they were made under.
/// </summary>
public static class AuthorityWire
{
    /// <summary>The method and params as sent. The params are always a copy, so the caller's
    /// object can be sent again; with authority and a known generation they carry
    /// <c>expected_generation</c>.</summary>
    public static (string Method, JsonObject Params) Adapt(string method, JsonObject parameters, bool authority, long? generation)
    {
        var sent = (JsonObject)parameters.DeepClone();
        if (authority && generation is { } g && !sent.ContainsKey("expected_generation"))
            sent["expected_generation"] = g;
        return (method, sent);
    }

    /// <summary>The generation an answer, event or replayed event was made under; null when it
    /// names none.</summary>
    public static long? Generation(JsonNode? node) => node is null ? null : J.Int(node, "generation");

    /// <summary>The id a submit is known by: the sending chat session's nonce with the row's local id,
    /// so a retried submit of the same row is one turn and any other message has an id of its own.</summary>
    public static string SubmissionId(string sessionNonce, string localId) => sessionNonce + ":" + localId;
}
