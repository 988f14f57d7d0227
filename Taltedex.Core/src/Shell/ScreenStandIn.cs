using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Screen;

namespace Taltedex.Core.Shell;

/// <summary>
/// Proof scenario: the librarian screen wired to a speaker that answers the
/// display calls the gateway makes: status, observe, and the lease that says
/// who is at the seat. Pixels only stream over a socket dialled with a ticket
/// that an observe handed out.
/// </summary>
public sealed class ScreenStandIn : IScreenGateway, IScreenRpc, IScreenRest, IScreenshotRest, IScreenshotGateway {
    /// <summary>The first <c>display.status</c> answer waits on a gate the test
    /// releases with <see cref="Answer"/>.</summary>
    /// <param name="holdFirstStatus">Only the proof's walk wants the hold: a
    /// held first answer would make every other caller of this speaker wait
    /// on a gate nobody opened.</param>
    public ScreenStandIn(bool holdFirstStatus = true) {
        // The gate opens before any call can arrive, so status answers without waiting.
        if (!holdFirstStatus) _statusGate.SetResult();
    }

    /// <summary>Opens the status gate. Idempotent, so a step the body repeats
    /// releases nothing already open.</summary>
    public void Answer() => _statusGate.TrySetResult();
    /// <summary>Somebody who is not this viewer takes the seat: the lease goes
    /// to a human with another viewer's hash and is published as
    /// <c>display.lease</c> for <see cref="HomeKey"/>.</summary>
    public void Hold() {
        JsonObject frame;
        lock (_gate) {
            _holder = "human";
            _hash = ScreenWire.ViewerHash("someone-else");
            _epoch++;
            frame = new JsonObject {
                ["profile_key"] = HomeKey,
                ["lease"] = Lease()
            };
        }
        Publish("display.lease", frame);
    }
    /// <summary>Marks the display as unsupported and publishes the new status.</summary>
    public void Unsupported() {
        JsonObject status;
        // The flag and the status snapshot are taken under the same lock, so the published status
        // already shows the change.
        lock (_gate) { _supported = false; status = Status(); }
        Publish("display.status", status);
    }
    /// <summary>The profile key every status and lease frame names.</summary>
    public const string HomeKey = "/fixture/home/otto";

    /// <summary>The sample desktop: a gradient background with a light panel
    /// under a title bar in the middle.</summary>
    public static (byte R, byte G, byte B) Pixel(int x, int y) =>
        x >= 80 && x < 240 && y >= 50 && y < 150
            ? y < 64 ? ((byte)200, (byte)120, (byte)40) : ((byte)236, (byte)236, (byte)236)
            : ((byte)(120 + x * 100 / 320), (byte)(70 + y * 60 / 200), (byte)40);

    /// <summary>
    /// The server side of an RFB 3.8 handshake, then one framebuffer update holding a single raw
    /// rectangle that covers the whole screen.
    /// </summary>
    public static byte[] Picture() {
        const int W = 320, H = 200;
        var name = Encoding.UTF8.GetBytes("Bot Desktop");
        var rfb = new List<byte>();
        rfb.AddRange(Encoding.ASCII.GetBytes("RFB 003.008\n"));
        rfb.AddRange([1, 1]);
        rfb.AddRange(Be32(0));
        rfb.AddRange(Be16(W));
        rfb.AddRange(Be16(H));
        rfb.AddRange([32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0]);
        rfb.AddRange(Be32(name.Length));
        rfb.AddRange(name);
        // Message type 0 plus one padding byte.
        rfb.AddRange(new byte[2]);
        rfb.AddRange(Be16(1));
        rfb.AddRange(Be16(0));
        rfb.AddRange(Be16(0));
        rfb.AddRange(Be16(W));
        rfb.AddRange(Be16(H));
        // Encoding 0 is raw pixels.
        rfb.AddRange(Be32(0));
        for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++) {
            var (r, g, b) = Pixel(x, y);
            // Four bytes per pixel, matching the 32 bits per pixel declared in the server init;
            // 320 x 200 pixels come to 256000 bytes.
            rfb.AddRange([b, g, r, 0]);
        }
        return rfb.ToArray();
    }

    /// <summary>
    /// RFB numbers are big-endian; for example Be16(320) is [1, 64].
    /// </summary>
    private static byte[] Be16(int v) => [(byte)(v >> 8 & 255), (byte)(v & 255)];
    private static byte[] Be32(long v) => [(byte)(v >> 24 & 255), (byte)(v >> 16 & 255), (byte)(v >> 8 & 255), (byte)(v & 255)];

    /// <summary>
    /// The seat's account, fixed for the whole walk.
    /// </summary>
    public string AccountId => "account-screen-walk";

    public int Sockets { get; private set; }

    private readonly object _gate = new();
    private readonly List<(IReadOnlySet<string> Types, Action<string, JsonNode> Handle)> _sinks = [];
    private readonly Dictionary<string, string> _tickets = new();
    private readonly HashSet<string> _minted = new();
    /// <summary>
    /// Continuations run asynchronously, so Answer never runs a waiting caller's code on its own
    /// thread.
    /// </summary>
    private TaskCompletionSource _statusGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _supported = true;
    private string? _hash;
    private string _holder = "agent";
    private int _epoch = 1, _counter;

    private JsonObject Lease() => new() {
        ["holder"] = _holder, ["viewer_id"] = null, ["viewer_hash"] = _hash,
        ["since"] = 1791700000, ["epoch"] = _epoch, ["reason"] = ""
    };

    private JsonObject Status() => new() {
        ["profile"] = "otto", ["profile_key"] = HomeKey,
        ["supported"] = _supported, ["installed"] = true, ["missing"] = new JsonArray(),
        ["running"] = true, ["display"] = "Bot Desktop", ["geometry"] = $"{320}x{200}",
        ["install_command"] = null, ["blocker"] = null, ["placement"] = "gateway",
        ["lease"] = Lease()
    };

    private void Publish(string type, JsonObject payload) {
        List<Action<string, JsonNode>> hit;
        // The matching handlers are copied under the lock and called outside it, so a handler may
        // dispose its subscription mid-publish.
        lock (_gate) hit = _sinks.Where(s => s.Types.Contains(type)).Select(s => s.Handle).ToList();
        // Each handler gets its own parsed copy, so one handler changing its node leaves the
        // others' untouched.
        foreach (var handle in hit) handle(type, JsonNode.Parse(payload.ToJsonString())!);
    }

    public System.IDisposable Events(IReadOnlySet<string> types, Action<string, JsonNode> handler) {
        var sink = (types, handler);
        lock (_gate) _sinks.Add(sink);
        return new Stop(() => { lock (_gate) _sinks.Remove(sink); });
    }

    public System.IDisposable ConnectionStates(Action<ConnectionState> handler) {
        handler(ConnectionState.Open);
        return new Stop(() => { });
    }

    public System.IDisposable RpcEvents(IReadOnlySet<string> types, Action<RpcEvent> handler)
        => new Stop(() => { });

    public async Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default) {
        // Every status call waits until the gate opens, not only the first; the token can end that
        // wait.
        if (method == "display.status") await _statusGate.Task.WaitAsync(ct).ConfigureAwait(false);
        else await Task.Yield();
        lock (_gate) {
            // A missing or non-string viewer_id reads as null.
            var viewer = parameters["viewer_id"] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
            switch (method) {
                case "display.status":
                case "display.start":
                    return JsonNode.Parse(Status().ToJsonString());

                case "display.observe": {
                    var id = viewer is not null && _minted.Contains(viewer) ? viewer : $"viewer-walk-{++_counter}";
                    _minted.Add(id);
                    var ticket = $"ticket-walk-{++_counter}";
                    _tickets[ticket] = id;
                    var reply = Status();
                    reply["ticket"] = ticket; reply["path"] = "/api/display/ws"; reply["viewer_id"] = id;
                    return JsonNode.Parse(reply.ToJsonString());
                }

                case "display.lease.acquire":
                    // A lease goes only to a viewer id an earlier observe minted here; 5300 is the
                    // code the caller sees otherwise.
                    if (viewer is null || !_minted.Contains(viewer))
                        throw new GatewayException("rpc", "viewer_id was not minted for this connection", 0, null, null, 5300L);
                    // Every lease change bumps the epoch, even a release while the agent already
                    // holds the seat.
                    _holder = "human"; _hash = ScreenWire.ViewerHash(viewer); _epoch++;
                    return JsonNode.Parse(new JsonObject { ["lease"] = Lease() }.ToJsonString());

                case "display.lease.release":
                    _holder = "agent"; _hash = null; _epoch++;
                    return JsonNode.Parse(new JsonObject { ["lease"] = Lease() }.ToJsonString());

                // -32601 is the JSON-RPC code for an unknown method.
                default: throw new GatewayException("rpc", "Method not found", 0, null, null, -32601L);
            }
        }
    }

    public Task<IScreenSocket> Dial(string path, string ticket, CancellationToken ct) {
        lock (_gate) {
            // Remove both checks and spends the ticket, so each ticket opens one socket only; a
            // second dial with it fails like a wrong path.
            if (path != "/api/display/ws" || !_tickets.Remove(ticket))
                throw new IOException("Could not connect to the server.");
            // Only dials that pass the ticket check are counted.
            Sockets++;
        }
        return Task.FromResult<IScreenSocket>(new Socket(Picture()));
    }

    public Task<string> RestAsync(string method, string path, CancellationToken ct = default)
        => Task.FromException<string>(new GatewayException("http", "The gateway answered 404.", 404, null, null, 0L));

    /// <summary>
    /// The threads rest: no messages and no sessions.
    /// </summary>
    public Task<string> RestAsync(string method, string path,
        IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct = default)
        => Task.FromResult(path.EndsWith("/messages", StringComparison.Ordinal) ? "{\"messages\":[]}" : "{\"sessions\":[]}");

    private sealed class Stop(Action stop) : System.IDisposable {
        private int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) stop(); }
    }

    /// <summary>One RFB picture, then a channel that ends when it is closed —
    /// with the hand-back code, so the shell can tell a close it asked for
    /// from one it was told about.</summary>
    private sealed class Socket(byte[] picture) : IScreenSocket {
        private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _sent;
        public int? CloseCode { get; private set; }
        public string? CloseReason => null;

        /// <summary>The picture on the first receive; after that, waits for the
        /// close and reports it as a closed socket.</summary>
        public async Task<ScreenSocketFrame> ReceiveAsync(CancellationToken ct) {
            // The exchange hands the picture to exactly one receive, even when two race; every
            // later receive waits for the close.
            if (Interlocked.Exchange(ref _sent, 1) == 0) {
                await Task.Yield();
                return new ScreenSocketFrame.Binary(picture);
            }
            // After the close this throws IOException; a cancelled token ends the wait with
            // OperationCanceledException instead.
            await _closed.Task.WaitAsync(ct).ConfigureAwait(false);
            throw new IOException("The display socket closed.");
        }
        public Task SendAsync(byte[] data, CancellationToken ct) =>
            _closed.Task.IsCompleted ? Task.FromException(new IOException("closed")) : Task.CompletedTask;
        /// <summary>False after close.</summary>
        public Task<bool> PingAsync(TimeSpan timeout) => Task.FromResult(!_closed.Task.IsCompleted);
        public void Close(bool handBack) {
            // Code 1000 is set only for a hand-back; a plain close leaves CloseCode null, which is
            // how the two cases differ.
            if (handBack) CloseCode = 1000;
            _closed.TrySetResult();
        }
    }
}
