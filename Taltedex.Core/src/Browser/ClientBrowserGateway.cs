using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Browser;

/// <summary>
/// A client's gateway adapted to the browser pages: JSON requests through its session, plugin sockets
/// dialed with a freshly minted ticket and the session's cookie, and the RPC link's state.
/// </summary>
public sealed class ClientBrowserGateway(TaltedexClient client) : IBrowserGateway
{
    /// <summary>How long a minted socket ticket is asked to last.</summary>
    private static readonly TimeSpan TicketWait = TimeSpan.FromSeconds(10);

    public TaltedexClient Client { get; } = client;

    public string AccountId => Client.AccountId;

    public Uri? BaseUrl => Client.Session.Address.Base;

    public IDisposable ConnectionStates(Action<ConnectionState> handler)
    {
        Client.Rpc.StateChanged += handler;
        // The current state is handed over at once, so the first one seen is never taken for a
        // restore.
        handler(Client.Rpc.State);
        return new Subscription(() => Client.Rpc.StateChanged -= handler);
    }

    public async Task<JsonNode> JsonAsync(string method, string path, IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var answer = await Client.Session.SendAsync(new HttpMethod(method), path, query, body, timeout, ct: ct)
            .ConfigureAwait(false);
        // A non-OK answer throws the error GatewaySession builds, so a 404 reads as a missing plugin.
        return GatewaySession.Require(answer);
    }

    public async Task<IBrowserSocket> PluginSocketAsync(string path, IEnumerable<KeyValuePair<string, string?>> query,
        int maxMessage, CancellationToken ct = default)
    {
        // Each dial mints its own ticket, so a redial never reuses an old one.
        var ticket = await Client.Session.MintTicketAsync(TicketWait, ct).ConfigureAwait(false);
        var url = (ticket is null ? null : BrowserWire.SocketUrl(Client.Session.Address.Base, path, query, ticket))
            ?? throw new GatewayException("invalid-url", "That doesn't look like a gateway address.");
        return await ClientBrowserSocket.ConnectAsync(url, Client.Session.CookieHeader(url), maxMessage, ct)
            .ConfigureAwait(false);
    }

    private sealed class Subscription(Action stop) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) stop();
        }
    }
}
