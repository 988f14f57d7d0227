/*
 * Approval choices, and the transport that prompts use to call, respond, fail, read config and
 * reconnect.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Questions;

/// <summary>
/// Deny is last; an unset choice reads as Once, which is an approval.
/// </summary>
public enum ApprovalChoice
{
    Once,
    Session,
    Always,
    Deny
}

public interface IQuestionTransport
{
    Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout);
    /// <summary>
    /// Answers a request by its id and returns an int, as FailAsync does for failures.
    /// </summary>
    Task<int> RespondAsync(string id, JsonNode result);
    Task<int> FailAsync(string id, int code, string message);
    bool DeclinesNotShown { get; }
    bool Connected { get; }
    Task<JsonNode> ConfigAsync(string profile);
    void ReconnectNow();
}
