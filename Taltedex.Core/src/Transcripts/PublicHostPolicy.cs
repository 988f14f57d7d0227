using System.Net;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>Decides whether a URL named by agent-authored content can
/// take part in a fetch. Transcripts name arbitrary endpoints, and a
/// fetch carries the user's session cookie and token, so a name must
/// point at the public internet rather than at the machine's or network
/// and its services (§10.3). HTTPS only, a host that names a domain,
/// and a host whose every answer is a globally routable address.</summary>
public static partial class PublicHostPolicy
{
    /// <summary>
    /// Hosts under these suffixes are refused even when they would resolve publicly. The match is
    /// ordinal, so it relies on the host being lowercased first.
    /// </summary>
    private static readonly string[] LocalSuffixes =
        [".local", ".localhost", ".internal", ".home.arpa", ".ts.net"];

    [GeneratedRegex("^(0x[0-9a-f]*|[0-9]+)$")]
    private static partial Regex NumericLabel();

    /// <summary>The URL fits a public HTTPS fetch: HTTPS, a domain
    /// rather than an address, not a local or private name, and not
    /// IPv6. It may still resolve to an address that is not public
    /// (§10.3).</summary>
    public static bool PublicHttps(Uri? url)
    {
        // Any URL that carries user info ("user:pass@") is refused, whatever its host.
        if (url is null || !url.IsAbsoluteUri
            || !string.Equals(url.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            || url.UserInfo.Length > 0)
        {
            return false;
        }
        // IdnHost gives the ASCII form that DNS is asked for, so the suffix and number tests see
        // the same name as the lookup does.
        var host = url.IdnHost.ToLowerInvariant().TrimEnd('.');
        // Requiring a dot refuses single-label names such as "localhost". The colon and
        // HostNameType tests refuse IPv6 literals.
        if (host.Length == 0 || !host.Contains('.')
            || host.Contains(':') || url.HostNameType == UriHostNameType.IPv6
            || LocalSuffixes.Any(s => host.EndsWith(s, StringComparison.Ordinal)))
        {
            return false;
        }
        var labels = host.Split('.');
        // A domain name passes here. Its addresses are judged later, by ResolvesPublicAsync.
        if (!NumericLabel().IsMatch(labels[^1]))
        {
            return true;
        }
        // A host that ends in a number is an address. An address that
        // parses only in a less strict shape (a bare number, or a hex or
        // octal form, which the OS fills out) is not one we vouch for,
        // and neither is one outside the routable range.
        var parts = labels
            .Where(l => l.Length <= 3 && (l.Length < 2 || l[0] != '0') && byte.TryParse(l, out _))
            .Select(byte.Parse).ToArray();
        return labels.Length == 4 && parts.Length == 4 && PublicAddress(parts);
    }

    /// <summary>The address is globally routable, that is the public
    /// internet's, not something this machine or its network serves.
    /// Accepts an IPv4 address as its four network-order bytes, or an
    /// IPv6 address as its sixteen bytes; an IPv4 address carried inside
    /// an IPv6 one is unwrapped and judged by the IPv4 rules.</summary>
    public static bool PublicAddress(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 4)
        {
            return (bytes[0], bytes[1], bytes[2]) is not (
                (0 or 10 or 127, _, _) or           // "this" network, private, loopback
                (>= 224, _, _) or                   // above is not an address
                (100, >= 64 and < 128, _) or        // shared
                (169, 254, _) or (172, >= 16 and < 32, _) or (192, 168, _) or
                (192, 0, 0 or 2) or                 // assignments, test-net
                (198, >= 18 and < 20, _) or (198, 51, 100) or (203, 0, 113));
        }
        // Any length other than 4 or 16 is never public.
        if (bytes.Length != 16)
        {
            return false;
        }
        var tail = bytes[12..];
        // This matches ::ffff:a.b.c.d (mapped) and ::a.b.c.d (compatible). It also takes :: and
        // ::1, because their first twelve bytes are zero.
        if (!bytes[..10].ContainsAnyExcept((byte)0) &&
            ((bytes[10] == 0xFF && bytes[11] == 0xFF) || (bytes[10] == 0 && bytes[11] == 0)))
        {
            // In the compatible form, a tail starting with zero is refused outright. That is what
            // refuses :: and ::1.
            return (bytes[10] == 0xFF || tail[0] != 0) && PublicAddress(tail);
        }
        // 64:ff9b::/96 ends in an IPv4 address that it translates to
        // (RFC 6052).
        if (bytes[..12].SequenceEqual(
            new byte[] { 0, 100, 0xff, 0x9b, 0, 0, 0, 0, 0, 0, 0, 0 }))
        {
            return PublicAddress(tail);
        }
        // 6to4 carries an IPv4 address in the four bytes after its
        // prefix (RFC 3056).
        if (bytes[0] == 0x20 && bytes[1] == 0x02)
        {
            return PublicAddress(bytes.Slice(2, 4));
        }
        byte b0 = bytes[0], b1 = bytes[1];
        // Each test refuses one range, and any other IPv6 address counts as public. The fe80 test
        // covers fe80 through feff, so fec0::1 is refused too.
        return (b0 & 0xFE) != 0xFC                                 // fc00::/7
            && (b0 != 0xFE || (b1 & 0x80) != 0x80)                 // fe80::/9
            && b0 != 0xFF                                          // ff00::/8
            && (b0 != 0x20 || b1 != 0x01                           // 2001:db8::/32
                || bytes[2] != 0x0D || bytes[3] != 0xB8) &&
            (b0 != 0x01 || b1 != 0                                 // discard-only,
                || bytes[2..8].ContainsAnyExcept((byte)0));        //   100::/64
    }

    /// <summary>An address from an Internet Protocol (IP) socket,
    /// judged by the same rules as one from <see cref="Dns"/>.</summary>
    public static bool PublicAddress(IPAddress address) =>
        PublicAddress(address.GetAddressBytes());

    /// <summary>The URL is public HTTPS and its hostname does not
    /// resolve to anything else. Not airtight against a rebind in
    /// between (§10.3): the connection that fetches is made apart from
    /// this check, and does not expose the resolution it made.</summary>
    public static async Task<bool> AllowedAsync(Uri? url,
        PublicHosts? hosts = null) =>
        PublicHttps(url) &&
        await (hosts ?? PublicHosts.Shared).ResolvesPublicAsync(url!.IdnHost);

    /// <summary>Turns a hostname's answers (section 10.3.5) into the
    /// verdicts <see cref="AllowedAsync"/> reaches: an answer of only
    /// addresses on the public internet, as the resolver found them, is
    /// trusted a while, a wrong one re-asked. A lookup runs on every
    /// keystroke of a URL, so a name being checked is not checked again
    /// until an answer lands, and a name that does not answer in time
    /// neither waits any longer: a resolver that queries over the
    /// tailnet, say, can hang where the system one has given up.</summary>
    public sealed class PublicHosts(
        Func<string, CancellationToken, Task<byte[][]>>? resolve = null,
        TimeSpan? timeout = null)
    {
        /// <summary>One memo for the app, so a URL field's keystrokes
        /// and the render loop share the answers they look up.</summary>
        public static readonly PublicHosts Shared = new();

        /// <summary>
        /// A resolver must answer with raw 4- or 16-byte addresses. A throw is read as no answer.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<byte[][]>> _resolve = resolve ?? Lookup;
        /// <summary>
        /// When the timeout passes, the caller gets false, but the check keeps running and still
        /// stores its verdict.
        /// </summary>
        private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(5);
        private readonly Lock _lock = new();
        private readonly Dictionary<string, (bool Public, DateTime Until)> _verdicts = [];
        private readonly Dictionary<string, Task<bool>> _waiting = [];

        public async Task<bool> ResolvesPublicAsync(string host)
        {
            // "Example.COM" and "example.com" share one verdict and one running check.
            var key = host.ToLowerInvariant();
            Task<bool> check;
            using (_lock.EnterScope())
            {
                // An expired verdict is not returned. It stays in place until the new check
                // overwrites it.
                if (_verdicts.TryGetValue(key, out var cached) &&
                    cached.Until > DateTime.UtcNow)
                {
                    return cached.Public;
                }
                // Task.Run keeps Check off this thread. Check then blocks on the lock until this
                // block ends, so the task is registered in _waiting before Check can remove it.
                // Later callers join the same task.
                check = _waiting.TryGetValue(key, out var running) ? running :
                    _waiting[key] = Task.Run(() => Check(key));
            }
            var wait = Task.Delay(_timeout);
            // The result is false unless the check finishes within the timeout.
            return await Task.WhenAny(check, wait) == check && await check;
        }

        private async Task<bool> Check(string key)
        {
            byte[][] addresses;
            // The lookup is not cancelled. Until it ends, every caller for this name shares it and
            // waits up to the timeout.
            try { addresses = await _resolve(key, default); }
            catch (Exception) { addresses = []; }
            bool @public = addresses.Length != 0 && addresses.All(a => PublicAddress(a));
            using (_lock.EnterScope())
            {
                // Empty or failed answers are retried after 10 seconds. Any other verdict, true or
                // false, lasts 60 seconds.
                _verdicts[key] = (@public, DateTime.UtcNow +
                    TimeSpan.FromSeconds(addresses.Length == 0 ? 10 : 60));
                // Only expired entries are pruned, so the map can stay above 256 while all of its
                // entries are fresh.
                if (_verdicts.Count > 256)
                {
                    foreach (var stale in _verdicts
                        .Where(v => v.Value.Until <= DateTime.UtcNow)
                        .Select(v => v.Key).ToList())
                    {
                        _verdicts.Remove(stale);
                    }
                }
                // The verdict is stored and the waiting entry removed under one lock, so a caller
                // always finds one of the two.
                _waiting.Remove(key);
            }
            return @public;
        }

        /// <summary>The system's resolver: every IPv4 and IPv6 address
        /// the host name answers with. An address of any other family is
        /// not an address to judge and is left out. A name that does not
        /// resolve answers with none, and so not public.</summary>
        public static async Task<byte[][]> Lookup(string host,
            CancellationToken ct)
        {
            try
            {
                // Only SocketException becomes an empty answer here. Other throws reach Check,
                // which also reads them as empty.
                return (await Dns.GetHostAddressesAsync(host, ct))
                    .Where(a => a.AddressFamily is System.Net.Sockets
                        .AddressFamily.InterNetwork
                        or System.Net.Sockets.AddressFamily.InterNetworkV6)
                    .Select(a => a.GetAddressBytes()).ToArray();
            }
            catch (System.Net.Sockets.SocketException)
            {
                return [];
            }
        }
    }
}
