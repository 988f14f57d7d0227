/*
 * Sorts a link into one of several outcomes: refused, a page on this computer, an ordinary page, a
 * system handler, or a local file. Target(string) parses an absolute Uri and passes it to
 * Target(Uri), which switches on the scheme. For http and https, the host goes through IsLoopback,
 * which reads numeric IPv4 forms with InetAton and judges the result with Loopback4. For file
 * links, FilePath extracts the local path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

public static class LinkTargets {
    public const string RefusedNotice = "This link can’t be opened here.";

    /// The notice for a page on this computer reached from another device.
    public static string LoopbackNotice(string device)
        => $"This page runs on {"the computer running Taltedex"}, so it can’t open on your {device}.";

    public static bool IsLoopback(string host) {
        var h = host.ToLowerInvariant();
        // Bracketed IPv6 literals such as [::1] lose their brackets so IPAddress.TryParse can read
        // them.
        if (h.StartsWith('[') && h.EndsWith(']')) h = h[1..^1];
        if (h.EndsWith('.')) h = h[..^1];
        // A zone suffix after '%', as in fe80::1%eth0, is cut off before parsing.
        var pct = h.IndexOf('%');
        if (pct >= 0) h = h[..pct];
        if (h == "localhost" || h.EndsWith(".localhost", StringComparison.Ordinal)) return true;
        if (!h.Contains(':')) {
            // A host with no colon is read as an IPv4 number in any form InetAton accepts, so
            // 2130706433 and 0x7f.1 both come out as 127.0.0.1.
            if (InetAton(h) is { } v) {
                Span<byte> b = stackalloc byte[4];
                b[0] = (byte)(v >> 24); b[1] = (byte)(v >> 16); b[2] = (byte)(v >> 8); b[3] = (byte)v;
                return Loopback4(b);
            }
            return false;
        }
        if (!IPAddress.TryParse(h, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
        var a = ip.GetAddressBytes();
        // If the first 15 bytes are zero, the address is :: or ::1, and both count as loopback;
        // other values in the last byte do not.
        if (!a.AsSpan(0, 15).ContainsAnyExcept((byte)0)) return a[15] <= 1;
        // The mapped form ::ffff:a.b.c.d and the compatible form ::a.b.c.d are judged by their
        // last four bytes.
        var mapped   = !a.AsSpan(0, 10).ContainsAnyExcept((byte)0) && a[10] == 255 && a[11] == 255;
        var compatV4 = !a.AsSpan(0, 12).ContainsAnyExcept((byte)0);
        return (mapped || compatV4) && Loopback4(a.AsSpan(12));
    }

    /// <summary>
    /// Reads one to four dot-separated parts. Each part may be decimal, octal with a leading 0, or
    /// hex with 0x. Returns null on an empty part, a bad digit or overflow.
    /// </summary>
    internal static uint? InetAton(string text) {
        var parts = text.Split('.');
        if (parts.Length is < 1 or > 4) return null;
        var v = new ulong[parts.Length];
        for (var i = 0; i < parts.Length; i++) {
            var t = parts[i];
            if (t.Length == 0) return null;
            ulong n;
            if (t.Length > 1 && t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                // A bare 0x counts as zero.
                if (t.Length == 2) n = 0;
                else if (!ulong.TryParse(t[2..], System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out n)) return null;
            } else if (t.Length > 1 && t[0] == '0') {
                n = 0;
                // Overflow is checked after every octal digit, so a long digit run is rejected
                // instead of wrapping.
                foreach (var c in t[1..]) { if (c is < '0' or > '7') return null; n = n * 8 + (ulong)(c - '0'); if (n > 0xFFFFFFFF) return null; }
            } else if (!t.All(char.IsAsciiDigit) || !ulong.TryParse(t, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n)) return null;
            v[i] = n;
        }
        ulong addr = 0;
        // Every part except the last must fit in one byte, and each goes into its own octet
        // starting from the top.
        for (var i = 0; i < v.Length - 1; i++) {
            if (v[i] > 255) return null;
            addr |= v[i] << (24 - 8 * i);
        }
        // The last part fills the bits left over: 32 with one part, 24 with two, 16 with three, 8
        // with four. For 127.1, 127 takes the top byte and 1 fills the low 24 bits.
        var width = 8 * (4 - (v.Length - 1));
        var last = v[^1];
        if (width < 64 && last >= 1UL << width) return null;
        return (uint)(addr | last);
    }

    internal static bool Loopback4(ReadOnlySpan<byte> b) => b[0] == 127 || !b.ContainsAnyExcept((byte)0);

    public static LinkTarget Target(Uri url) {
        if (!url.IsAbsoluteUri) return LinkTarget.Refused;
        switch (url.Scheme.ToLowerInvariant()) {
            case "http" or "https":
                var host = url.Host;
                if (host.Length == 0) return LinkTarget.Refused;
                // A page on this machine gets the Loopback result instead of a Page target.
                return IsLoopback(host) ? LinkTarget.Loopback : new(LinkTargetKind.Page, url);
            case "mailto" or "tel" or "sms" or "facetime" or "facetime-audio":
                return new(LinkTargetKind.System, url);
            case "file":
                var path = FilePath(url);
                return path is null ? LinkTarget.Refused : new(LinkTargetKind.File, null, path);
            default:
                return LinkTarget.Refused;
        }
    }

    public static LinkTarget Target(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? Target(u) : LinkTarget.Refused;

    private static readonly Regex WindowsDrive = new("^[A-Za-z]:[\\\\/]", RegexOptions.CultureInvariant);

    public static string? FilePath(Uri url) {
        if (!url.IsAbsoluteUri || !url.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase)) return null;
        var host = url.Host.ToLowerInvariant();
        // Only an empty host or localhost is accepted, so a file URL naming another machine is
        // refused.
        if (host.Length > 0 && host != "localhost") return null;
        var path = Uri.UnescapeDataString(url.AbsolutePath);
        // When the path comes back as /C:/..., the slash before the drive letter is dropped,
        // leaving C:/....
        if (path.Length >= 3 && path.StartsWith('/') && WindowsDrive.IsMatch(path[1..])) path = path[1..];
        // An empty or root-only path gives null, which Target turns into Refused.
        return path.Length == 0 || path == "/" ? null : path;
    }
}
