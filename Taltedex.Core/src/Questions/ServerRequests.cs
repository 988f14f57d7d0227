using System.Text.Json.Nodes;

namespace Taltedex.Core.Questions;

/// <summary>A request only the server can answer (approval or clarify prompt), carried by either a live callback frame or an open-request
/// snapshot.</summary>
/// <param name="Id">The server's tunnel-call id.</param>
/// <param name="Method">The method to answer.</param>
/// <param name="Params">The call parameters.</param>
/// <param name="SessionId">The session the request belongs to.</param>
/// <param name="Replayed">Whether the server re-registered the request from an open-request snapshot.</param>
public sealed record ServerRequest(string Id, string Method, JsonObject Params, string SessionId, bool Replayed, int Epoch);

/// <summary>A complete authority snapshot and the requests invalidated by replacing that snapshot.</summary>
public sealed record OpenRequests(
    string SessionId,
    IReadOnlyList<string> Ids,
    JsonObject? PendingApproval,
    string Method,
    int Epoch,
    IReadOnlyList<string>? PromptIds);

/// <summary>Builds the JSON-RPC response frame for a server request the client resolved.</summary>
public static class ServerRequestFrames
{
    /// <summary>A success response to the server's tunnel call.</summary>
    public static JsonObject Response(string id, JsonNode result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["result"] = result.DeepClone()
    };

    /// <summary>An error response, so a call the client cannot answer fails rather than hanging on the server.</summary>
    public static JsonObject ErrorResponse(string id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    };
}

/// <summary>Turns an open-request snapshot into the request events the client answers: each annotated <see cref="ServerRequest"/> plus
/// every pending prompt as a <see cref="Rpc.RpcEvent"/>.</summary>
public static class OpenRequestsIntercept
{
    /// <summary>The methods whose responses carry an open-request snapshot.</summary>
    public static readonly IReadOnlySet<string> Methods = new HashSet<string> { "session.resume", "session.activate", "session.events.since" };

    /// <summary>The events a response carries: one per request registration and per prompt, in snapshot order, followed by the
    /// <see cref="OpenRequests"/> snapshot. Empty unless <paramref name="method"/> is a snapshot method and
    /// <paramref name="result"/> is an object carrying a session id.</summary>
    public static IReadOnlyList<object> Events(string method, JsonObject parameters, JsonNode? result, int epoch)
    {
        // Any other method, or a result that is not an object, carries no snapshot, so nothing is
        // emitted.
        if (!Methods.Contains(method) || result is not JsonObject)
        {
            return [];
        }
        // The result's session id takes precedence over the one in the call parameters.
        var sessionId = J.Text(result, "session_id") ?? J.Str(parameters, "session_id") ?? "";
        // With no session id from either place, even the OpenRequests boundary event is left out.
        if (sessionId.Length == 0)
        {
            return [];
        }

        var events = new List<object>();
        var requestIds = new List<string>();
        // Register every request before any prompt: a prompt answer arrives as its request's response, which must find the request.
        foreach (var entry in J.Arr(result, "open_requests") ?? [])
        {
            // An entry missing its id or method is dropped, and it is also left out of the
            // snapshot's Ids.
            if (J.Str(entry, "id") is not { } id || J.Str(entry, "method") is not { } requestMethod)
            {
                continue;
            }
            // The clone gives the event nodes detached from the response. Absent or non-object
            // params become an empty object.
            var requestParams = J.Obj(entry, "params")?.DeepClone() as JsonObject ?? new JsonObject();
            // A request's own session id overrides the snapshot's.
            var requestSession = J.Str(requestParams, "session_id") ?? sessionId;
            requestIds.Add(id);
            events.Add(new ServerRequest(id, requestMethod, requestParams, requestSession, Replayed: true, epoch));
        }
        // The prompt ids stay null when the snapshot carries no prompts list.
        List<string>? promptIds = null;
        if (J.Arr(result, "prompts") is { } prompts)
        {
            // An empty list means the snapshot listed no prompts, which differs from null.
            promptIds = [];
            foreach (var prompt in prompts)
            {
                // Only clarify prompts that carry a prompt id become events. Other kinds are
                // skipped and left out of the prompt ids.
                if (J.Str(prompt, "kind") != "clarify" || J.Text(prompt, "prompt_id") is not { } promptId)
                {
                    continue;
                }
                promptIds.Add(promptId);
                // Prompts always take the snapshot's session id, unlike requests.
                events.Add(new Taltedex.Core.Rpc.RpcEvent("clarify.request", sessionId, prompt.DeepClone()));
            }
        }
        // This is null when the field is absent or not an object.
        var pendingApproval = J.Obj(result, "pending_approval")?.DeepClone() as JsonObject;
        // Apply the replacement boundary as an ordered event, after the requests and prompts it covers.
        events.Add(new OpenRequests(sessionId, requestIds, pendingApproval, method, epoch, promptIds));
        return events;
    }
}
