using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Transcripts;

/// Generates the preview the cache holds. Every hop out of Taltedex — the
/// page, each redirect, the icon — passes the same host policy. No cookies
/// ever leave: a fetch here is for pixels, and a session carrying
/// someone's login off to a stranger is not one of them.
public sealed class LinkPreviewFetcher : ILinkFetching
{
    /// The whole budget of one fetch, redirects included.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// Redirects followed before the walk is refused.
    public const int MaxRedirects = 5;

    /// The walk's one host; answered only by the loopback stand-in below.
    public const string WalkLinkHost = "example.com";

    private readonly HttpClient _client;
    private readonly PublicHostPolicy.PublicHosts _hosts;
    private readonly Func<Uri, Uri>? _transport;

    public LinkPreviewFetcher() : this(null, true, null) { }

    /// Test seam only: `checksPeer: false` skips the socket's address
    /// screen, `transport` rewrites each request's URL to the stand-in.
    internal LinkPreviewFetcher(PublicHostPolicy.PublicHosts? hosts,
                                bool checksPeer, Func<Uri, Uri>? transport)
    {
        _hosts = hosts ?? PublicHostPolicy.PublicHosts.Shared;
        _transport = transport;
        var handler = new SocketsHttpHandler
        {
            // Default-deny cookies: the handler's own store is disabled so
            // nothing the fetch receives can be replayed on a later one.
            UseCookies = false,
            AllowAutoRedirect = false, // the redirect chain is walked here
            UseProxy = false,
            Credentials = null,
            PreAuthenticate = false,
            MaxConnectionsPerServer = 2,
            ConnectTimeout = Timeout,
            AutomaticDecompression = DecompressionMethods.All,
        };
        if (checksPeer)
        {
            // The host is resolved and screened HERE, on the socket that
            // connects, so no separate lookup can hand a validated hostname
            // a private address.
            handler.ConnectCallback = ConnectPublic;
        }
        // The client's own timeout is off because the 5-second token in ReadAsync is the only
        // budget. It spans every redirect hop and the body read, and a per-request timeout would
        // restart on each SendAsync.
        _client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    private static async ValueTask<Stream> ConnectPublic(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        string raw = context.DnsEndPoint.Host;
        // The host may be a bracketed IPv6 literal. A literal is screened as it stands, with no
        // lookup.
        IPAddress[] addresses = IPAddress.TryParse(raw.Trim('[', ']'), out IPAddress? literal)
            ? [literal!]
            : await Dns.GetHostAddressesAsync(raw, ct);
        // Every address must be public, not just one, because ConnectAsync may try any of them. A
        // name with no addresses is refused too.
        if (addresses.Length == 0 || !addresses.All(PublicHostPolicy.PublicAddress))
        {
            // This surfaces as the InnerException of an HttpRequestException, which ReadAsync
            // unwraps back into a refusal.
            throw new LinkFetchRefusedException("peer is not public");
        }
        var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
        {
            NoDelay = true,
        };
        try
        {
            // The socket connects to exactly the screened addresses; the name is never looked up
            // again.
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
            // The stream owns the socket, so disposing the stream closes it. On failure no stream
            // exists, hence the Dispose below.
            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// The walk's stand-in: one loopback listener answering for the page
    /// origin. It must be http on loopback, and its host table knows only
    /// the walk's host.
    public static LinkPreviewFetcher LoopbackStandIn(Uri standIn)
    {
        // IsAbsoluteUri is tested first because IsLoopback throws on a relative Uri.
        if (!standIn.IsAbsoluteUri || !standIn.IsLoopback || standIn.Scheme != "http")
        {
            throw new ArgumentException("the walk's link stand-in must be http on loopback", nameof(standIn));
        }
        // Any host other than the walk's resolves to no addresses, so the host policy turns it
        // away.
        Func<string, CancellationToken, Task<byte[][]>> resolve = (host, _) => Task.FromResult(
            string.Equals(host, WalkLinkHost, StringComparison.OrdinalIgnoreCase)
                ? new[] { new byte[] { 93, 184, 216, 34 } }
                : Array.Empty<byte[]>());
        return new LinkPreviewFetcher(new PublicHostPolicy.PublicHosts(resolve), false,
            url => StandInRoute(standIn, url));
    }

    public static Uri StandInRoute(Uri standIn, Uri url)
    {
        // The host and the path both ride in the stand-in's path, so the
        // stand-in sees which page of the walk was asked for.
        return new Uri(standIn, "/__extras/link/" + url.IdnHost + url.AbsolutePath + url.Query);
    }

    /// Pages are cut at 256K; icons larger than 64K are refused.
    public Task<LinkFetchResult> PageAsync(Uri url) =>
        ReadAsync(url, "text/html,application/xhtml+xml;q=0.9,*/*;q=0.1", 256 * 1024, truncates: true);

    public Task<LinkFetchResult> ImageAsync(Uri url) =>
        ReadAsync(url, "image/*", 64 * 1024, truncates: false);

    private async Task<LinkFetchResult> ReadAsync(Uri url, string accept, int limit, bool truncates)
    {
        // Only the first URL is checked here; each redirect target is checked in the loop.
        if (!await PublicHostPolicy.AllowedAsync(url, _hosts))
        {
            throw new LinkFetchRefusedException("not a public https host");
        }
        using var timeout = new CancellationTokenSource(Timeout);
        CancellationToken ct = timeout.Token;
        Uri current = url;
        try
        {
            for (int hop = 0; ; hop++)
            {
                // Only the request target is rewritten. `current` stays the real URL, so relative
                // redirects resolve against it and the result reports it.
                using var request = new HttpRequestMessage(HttpMethod.Get, _transport?.Invoke(current) ?? current);
                request.Headers.Accept.ParseAdd(accept);
                using HttpResponseMessage response = await _client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct);
                int status = (int)response.StatusCode;
                // A 3xx without Location falls through and is refused by the status check.
                if (status is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    Uri next = location.IsAbsoluteUri ? location : new Uri(current, location);
                    // With MaxRedirects 5, the redirect seen on hop 4 is followed and the one on
                    // hop 5 is refused, so at most six requests go out. A redirect away from https
                    // is refused even when the first URL was allowed.
                    if (hop + 1 > MaxRedirects
                        || !string.Equals(next.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                        || !await PublicHostPolicy.AllowedAsync(next, _hosts))
                    {
                        throw new LinkFetchRefusedException("redirect refused");
                    }
                    current = next;
                    continue;
                }
                if (status is < 200 or >= 300)
                {
                    throw new LinkFetchRefusedException($"status {status}");
                }
                // This is an early refusal for icons. A missing Content-Length compares false, and
                // the read loop enforces the cap anyway.
                if (!truncates && response.Content.Headers.ContentLength > limit)
                {
                    throw new LinkFetchRefusedException("too large");
                }
                string type = response.Content.Headers.ContentType?.ToString() ?? "";
                Stream input = await response.Content.ReadAsStreamAsync(ct);
                await using (input.ConfigureAwait(false))
                {
                    var body = new MemoryStream();
                    var buffer = new byte[16 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        // Truncating keeps exactly `limit` bytes. For example, with 256000 held,
                        // limit 262144 and 16K read, only 6144 bytes are written.
                        if (body.Length + read > limit)
                        {
                            if (!truncates)
                            {
                                throw new LinkFetchRefusedException("too large");
                            }
                            body.Write(buffer, 0, limit - (int)body.Length);
                            break;
                        }
                        body.Write(buffer, 0, read);
                        // Once exactly at the cap, nothing more is read from the network.
                        if (truncates && body.Length == limit) break;
                    }
                    // The URL reported is the one reached after redirects.
                    return new LinkFetchResult(current, type, body.ToArray());
                }
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new LinkFetchTransientException("timed out");
        }
        catch (HttpRequestException e) when (e.InnerException is LinkFetchRefusedException refused)
        {
            throw refused;
        }
        catch (HttpRequestException e) when (Transient(e))
        {
            throw new LinkFetchTransientException(e.Message);
        }
        catch (HttpRequestException e)
        {
            // No TLS, refused, reset, an invalid header — everything else
            // is one thing to the cache: there is no preview, and the
            // answer is cacheable like any other absence.
            throw new LinkFetchRefusedException(e.Message);
        }
        catch (IOException e)
        {
            throw new LinkFetchTransientException(e.Message);
        }
    }

    /// Failures a later retry may cure: name lookup, connecting, and
    /// socket-level network errors. Timeouts are caught by the caller.
    private static bool Transient(HttpRequestException e)
    {
        // A TLS handshake that failed is an answer about the peer, not a
        // bad moment.
        if (e.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return false;
        }
        if (e.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError)
        {
            return true;
        }
        // Socket errors can be nested more than one level deep, so the whole cause chain is
        // searched.
        for (Exception? cause = e; cause is not null; cause = cause.InnerException)
        {
            if (cause is not System.Net.Sockets.SocketException socket) continue;
            switch (socket.SocketErrorCode)
            {
                case System.Net.Sockets.SocketError.NetworkDown or
                     System.Net.Sockets.SocketError.NetworkUnreachable or
                     System.Net.Sockets.SocketError.ConnectionAborted or
                     System.Net.Sockets.SocketError.ConnectionReset or
                     System.Net.Sockets.SocketError.TimedOut or
                     System.Net.Sockets.SocketError.ConnectionRefused or
                     System.Net.Sockets.SocketError.HostUnreachable or
                     System.Net.Sockets.SocketError.HostNotFound or
                     System.Net.Sockets.SocketError.TryAgain or
                     System.Net.Sockets.SocketError.NoData:
                    return true;
            }
        }
        return false;
    }
}
