using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Terminal;

/// <summary>
/// What the iPhone Terminal screen says to the computer's plugin, and what it hears
/// back, kept in one place so the wire can be read, changed, and tested.
///
/// This is plain text (UTF-8 over a WebSocket): the terminal is an ordinary shell,
/// so input, output, and the window size are plain text too.
///
/// The endpoint under the host is `/api/plugins/ixdazo-push/terminal`. The WebSocket
/// presents a single-use **ticket** in its query string; that ticket is the upgrade
/// URL's only credential.
///
/// Pure: no network. Everything here is a value in and a value out.
/// </summary>
public static class TerminalWire
{
    public const string Route = "/api/plugins/ixdazo-push";
    public const string Path = Route + "/terminal";

    /// <summary>The largest inbound message: 4 MiB.</summary>
    public const int MaxMessage = 4 * 1024 * 1024;

    /// <summary>Outbound: tell the shell to end.</summary>
    public const string End = "{\"type\":\"end\"}";

    public const string PingText = "{\"type\":\"ping\"}";

    /// <summary>
    /// The WebSocket URL under the host `base_url`: the add-on's fixed path (relative to
    /// `basePath`) with `query` as its query string, always carrying the single-use
    /// `ticket`. Any `ticket` or `token` in `query` is dropped in favour of this ticket.
    /// Null when the base URL is neither http nor https.
    /// </summary>
    public static Uri? SocketUrl(Uri baseUrl, string basePath, IEnumerable<KeyValuePair<string, string>> query, string ticket)
    {
        // The scheme is matched case-insensitively. TLS maps to wss, and anything else, such as
        // ftp, has no socket form.
        var scheme = baseUrl.Scheme.ToLowerInvariant() switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => null,
        };
        if (scheme is null) return null;

        // Only the scheme and authority of baseUrl are used, so its own path and query are
        // ignored. basePath loses trailing slashes so Path's leading slash isn't doubled: "/ha/"
        // gives "/ha/api/plugins/ixdazo-push/terminal".
        var url = new StringBuilder(scheme).Append("://").Append(baseUrl.Authority)
            .Append(basePath.TrimEnd('/')).Append(Path);
        var first = true;
        // Any caller-supplied ticket or token is dropped and the ticket is appended last, so the
        // URL carries exactly one ticket. Even an empty query yields "?ticket=…".
        foreach (var (key, value) in query.Where(q => q.Key is not ("ticket" or "token")).Append(new("ticket", ticket)))
        {
            // Keys and values are escaped separately, so an '&' or '=' inside a value cannot split
            // a pair.
            url.Append(first ? '?' : '&')
               .Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
            first = false;
        }
        return new Uri(url.ToString());
    }

    /// <summary>
    /// The query string for opening or resuming a session: which session, the window's cell
    /// count, and the last output offset the device applied (0 for a fresh one).
    /// </summary>
    public static List<KeyValuePair<string, string>> Query(string session, int cols, int rows, long since) =>
    [
        new("session", session),
        new("cols", cols.ToString()),
        new("rows", rows.ToString()),
        new("since", since.ToString()),
    ];

    /// <summary>
    /// A fresh session id, shaped like a trace id (32 lowercase hex). Not a secret: the
    /// ticket is the credential, and a session selects a shell behind it.
    /// </summary>
    public static string NewSession() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Whether `text` has the shape a session id is minted with.</summary>
    public static bool IsSession(string text) => text.Length == 32 &&
        text.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The inbound frames the app distinguishes. Unrecognised types become Other, so new frames
    /// from a newer plugin are tolerated.
    /// </summary>
    public abstract record Message
    {
        /// <summary>The shell was spawned and is listening. `offset` primes resume.</summary>
        public sealed record Ready(long Offset, string Shell, bool Resumed) : Message;

        /// <summary>The shell exited: its code, or none when no code was given.</summary>
        public sealed record Exit(int? Code) : Message;
        public sealed record Ping : Message;
        public sealed record Pong : Message;

        /// <summary>A frame this version doesn't understand.</summary>
        public sealed record Other : Message;
    }

    /// <summary>Parse one inbound text frame. Anything but a known JSON object reads as Other.</summary>
    public static Message Parse(string text)
    {
        // Input that does not come back as a JSON object reads as Other rather than throwing.
        if (J.Parse(text) is not JsonObject o) return new Message.Other();
        // Missing ready fields default to offset 0, an empty shell and not resumed. An exit
        // without a code keeps Code null.
        return J.Str(o, "type") switch
        {
            "ready" => new Message.Ready(J.Int(o, "offset") ?? 0, J.Str(o, "shell") ?? "", J.Bool(o, "resumed") ?? false),
            "exit" => new Message.Exit(J.Int(o, "code") is { } code ? (int)code : null),
            "ping" => new Message.Ping(),
            "pong" => new Message.Pong(),
            _ => new Message.Other(),
        };
    }

    /// <summary>Outbound: tell the shell the window changed size.</summary>
    public static string Resize(int cols, int rows) => $$"""{"type":"resize","cols":{{cols}},"rows":{{rows}}}""";

    /// <summary>The ending a WebSocket close means: what the UI should say, and whether to try again.</summary>
    public enum EndingKind
    { Retry, Ended, Replaced, Off, Unsupported, Full, Refused, Blocked, Unreachable }

    /// <summary>
    /// EndingFor sets Reason only for Refused.
    /// </summary>
    public sealed record Ending(EndingKind Kind, string? Reason = null);

    /// <summary>
    /// Maps a close code to its ending. With no close code, an HTTP 404 refusal of the
    /// WebSocket opening reads as Blocked; anything unknown reads as Retry.
    /// </summary>
    public static Ending EndingFor(int? code, string? reason, int? refused = null)
    {
        // The HTTP status only counts when no close frame arrived. A close code always wins, even
        // alongside a 404.
        if (code is null && refused == 404) return new Ending(EndingKind.Blocked);
        // Only Refused carries a reason, with a fixed sentence when the peer sent none. Every
        // other code, including 1001 and 1006, reads as Retry.
        return code switch
        {
            1000 => new Ending(EndingKind.Ended),
            4409 => new Ending(EndingKind.Replaced),
            4403 => new Ending(EndingKind.Off),
            4501 => new Ending(EndingKind.Unsupported),
            4429 => new Ending(EndingKind.Full),
            4400 or 4500 => new Ending(EndingKind.Refused, string.IsNullOrEmpty(reason) ? "The computer refused the terminal." : reason),
            _ => new Ending(EndingKind.Retry),
        };
    }

    /// <summary>
    /// The breadcrumb for an ending in the lifecycle trace, which records what happened
    /// rather than deciding what to show.
    /// </summary>
    public static string Describe(int? code, int? refused, Ending ending)
    {
        // A close code takes precedence over the HTTP status. For example, code 4409 gives "close
        // 4409 → replaced", and no code with 404 gives "HTTP 404 → blocked".
        var wire = code is { } c ? $"close {c}" : refused is { } h ? $"HTTP {h}" : "no close frame";
        return wire + " → " + ending.Kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// What a response from the host's terminal route tells the iPhone. On a 200, a body
    /// without a boolean or number `terminal` reads as `NeedsUpdate`; a false `terminal`
    /// as `Unsupported`; otherwise a true `terminalOff` reads as `Off` and anything else
    /// as `Ready`. A 404 reads as `NeedsUpdate`, any other status as `Unknown`.
    /// </summary>
    public static AddOn AddOnFrom(int status, JsonNode? body) => status switch
    {
        200 => J.Get(body, "terminal") is not JsonValue v || v.GetValueKind() is not (JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            ? AddOn.NeedsUpdate
            : J.Bool(body, "terminal") != true
                ? AddOn.Unsupported
                : J.Bool(body, "terminalOff") != true ? AddOn.Ready : AddOn.Off,
        404 => AddOn.NeedsUpdate,
        _ => AddOn.Unknown,
    };

    /// <summary>What the world says about the Terminal right now.</summary>
    public enum AddOn
    { Ready, NeedsUpdate, Unsupported, Off, Unknown }
}
