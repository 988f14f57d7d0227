using System.Text.Json.Nodes;

namespace Taltedex.Core.Net;

/// <summary>The lists' gateway over a signed-in client: RPC through its socket, REST through its
/// session.</summary>
public sealed class ClientGateway(TaltedexClient client) : IListsGateway
{
    public string AccountId => client.AccountId;

    public Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default) =>
        client.Rpc.RequestAsync(method, parameters, timeout, ct);

    public async Task<RestAnswer> RestAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null, CancellationToken ct = default)
    {
        var answer = await client.Session.SendAsync(method, path, query, body, ct: ct);
        return new RestAnswer(answer.Status, answer.Body);
    }
}
