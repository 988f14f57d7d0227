/*
 * Builds a display-socket URL from a gateway base, path and ticket and connects a screen socket to
 * it; For binds a session so callers supply only path, ticket and token.
 */
using Taltedex.Core.Net;

namespace Taltedex.Core.Screen;

public static class ScreenDialer
{
    public static async Task<IScreenSocket> DialAsync(Uri @base, string path, string ticket, string? cookie, CancellationToken ct)
    {
        var url = ScreenWire.DisplaySocketUrl(@base, path, ticket)
            ?? throw new GatewayException("invalid-url", "That doesn't look like a gateway address.");
        return await ClientScreenSocket.ConnectAsync(url, cookie, ct);
    }

    // the live display socket: same gateway, same minted cookie
    public static Func<string, string, CancellationToken, Task<IScreenSocket>> For(GatewaySession session)
    {
        return (path, ticket, ct) =>
        {
            var probe = ScreenWire.DisplaySocketUrl(session.Address.Base, path, ticket);
            // The URL is built here only to pick the cookie; if it is null, no cookie is looked up
            // and DialAsync rebuilds it and throws invalid-url.
            var cookie = probe is null ? null : session.CookieHeader(probe);
            return DialAsync(session.Address.Base, path, ticket, cookie, ct);
        };
    }
}
