using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>The gateway as the bot pages use it: REST calls whose failures throw, and RPC calls.
/// <see cref="ClientPagesGateway"/> is the client's.</summary>
public interface IPagesGateway
{
    /// <summary>One REST call; the answer's body, which may be null. A failed answer throws.</summary>
    Task<string?> RestAsync(string method, string path, IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default);

    Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default);
}
