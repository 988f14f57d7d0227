using System.Text.Json.Nodes;

namespace Taltedex.Core.Net;

/// <summary>What the bot, session and group lists ask of the gateway: RPC calls and REST reads
/// and writes, for one account.</summary>
public interface IListsGateway
{
    /// <summary>The account these lists belong to; keys their device-local state.</summary>
    string AccountId { get; }
    Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default);
    /// <summary>A REST request whose answer, any status, is handed back as it came.</summary>
    Task<RestAnswer> RestAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null, CancellationToken ct = default);
}
