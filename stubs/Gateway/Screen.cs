// Stand-in for the gateway server's remote screen: display.* RPC (status, start, observe, the one-seat lease) and
// the display socket /api/display/ws, which speaks RFB 3.8 with no authentication over binary WebSocket messages.
// Each bot's screen is a small picture the stand-in draws itself: a bar that shows who holds the lease, a cell
// per key typed and a mark at the pointer. Keys and pointer events count only from the viewer holding the lease.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const int ScreenW = 160, ScreenH = 100;
    readonly Dictionary<string, Display> _displays = [];
    readonly Dictionary<string, (string Profile, string Viewer, DateTimeOffset Until)> _displayTickets = [];

    sealed class Display
    {
        public bool Running = true;
        public string? Holder;  // the viewer hash of the human in control; null while the agent drives
        public long Epoch;
        public int X = ScreenW / 2, Y = ScreenH / 2, Version;
        public byte Buttons;
        public readonly StringBuilder Typed = new();
    }

    /// <summary>What has been typed on a bot's screen (key downs, backspace applied).</summary>
    public string ScreenText(string profile) { lock (_gate) return Screen(profile).Typed.ToString(); }

    Display Screen(string profile) =>
        _displays.TryGetValue(profile, out var d) ? d : _displays[profile] = new Display();

    static string ViewerHash(string viewer) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(viewer)))[..12];

    /// <summary>The profile a display call names; 4000 for one this gateway does not have.</summary>
    string DisplayProfile(JsonObject p) =>
        FindProfile(Str(p, "profile")) is { } prof ? prof.Name : throw new RpcError(4000, $"No bot named {Str(p, "profile")}.");

    JsonObject ScreenLease(Display d) => new()
        { ["holder"] = d.Holder is null ? "agent" : "human", ["viewer_hash"] = d.Holder, ["epoch"] = d.Epoch };

    JsonObject DisplayStatus(string profile)
    {
        var d = Screen(profile);
        return new JsonObject
        {
            ["profile"] = profile, ["profile_key"] = Path.Combine(Workspace, "profiles", profile), ["supported"] = true,
            ["installed"] = true, ["running"] = d.Running, ["display"] = ":1", ["geometry"] = $"{ScreenW}x{ScreenH}",
            ["lease"] = ScreenLease(d),
        };
    }

    /// <summary>A new lease epoch, told to every app socket.</summary>
    JsonObject MoveLease(string profile, string? holder)
    {
        var d = Screen(profile);
        d.Holder = holder;
        d.Epoch++;
        d.Version++;
        var lease = ScreenLease(d);
        Broadcast("display.lease", new JsonObject { ["profile"] = profile, ["profile_key"] = Path.Combine(Workspace, "profiles", profile), ["lease"] = lease.DeepClone() });
        return new JsonObject { ["lease"] = lease };
    }

    void MapScreen(WebApplication app)
    {
        On("display.status", p => { lock (_gate) return DisplayStatus(DisplayProfile(p)); });
        On("display.start", p => { lock (_gate) { var name = DisplayProfile(p); Screen(name).Running = true; return DisplayStatus(name); } });
        On("display.observe", p =>
        {
            lock (_gate)
            {
                var name = DisplayProfile(p);
                if (!Screen(name).Running) throw new RpcError(4001, "The screen is not running.");
                var viewer = Str(p, "viewer_id") is { Length: > 0 } v ? v : NewId(16);
                var ticket = NewId(16);
                _displayTickets[ticket] = (name, viewer, DateTimeOffset.UtcNow.AddSeconds(60));
                var status = DisplayStatus(name);
                status["ticket"] = ticket;
                status["path"] = "/api/display/ws";
                status["viewer_id"] = viewer;
                return status;
            }
        });
        On("display.lease.acquire", p =>
        {
            lock (_gate)
            {
                var name = DisplayProfile(p);
                if (Str(p, "viewer_id") is not { Length: > 0 } viewer) throw new RpcError(4000, "viewer_id is required.");
                return MoveLease(name, ViewerHash(viewer));
            }
        });
        On("display.lease.release", p =>
        {
            lock (_gate)
            {
                var name = DisplayProfile(p);
                var d = Screen(name);
                var mine = Str(p, "viewer_id") is { Length: > 0 } v && ViewerHash(v) == d.Holder;
                return d.Holder != null && (mine || Bool(p, "force") == true) ? MoveLease(name, null) : new JsonObject { ["lease"] = ScreenLease(d) };
            }
        });
        app.Map("/api/display/ws", DisplaySocketAsync);
    }

    async Task DisplaySocketAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        (string Profile, string Viewer, DateTimeOffset Until) t;
        bool valid;
        lock (_gate) valid = _displayTickets.Remove(ctx.Request.Query["display_ticket"].ToString(), out t) && t.Until > DateTimeOffset.UtcNow;
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        try
        {
            if (!valid) { await ws.CloseAsync((WebSocketCloseStatus)4401, "ticket", default); return; }
            await new RfbLink(this, ws, t.Profile, ViewerHash(t.Viewer), _app.Lifetime.ApplicationStopping).RunAsync();
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    /// <summary>One viewer's RFB conversation: the handshake, then its requests and input, one message at a time.</summary>
    sealed class RfbLink(GatewayStandIn g, WebSocket ws, string profile, string viewerHash, CancellationToken stopping)
    {
        readonly List<byte> _in = [];
        bool _bigEndian, _pending, _full;
        int _rShift = 16, _gShift = 8, _bShift = 0, _sent = -1;

        async Task<byte[]> Take(int n)
        {
            var buffer = new byte[64 * 1024];
            while (_in.Count < n)
            {
                var res = await ws.ReceiveAsync(buffer, stopping);
                if (res.MessageType == WebSocketMessageType.Close) throw new OperationCanceledException();
                _in.AddRange(buffer.AsSpan(0, res.Count));
            }
            var taken = _in.GetRange(0, n).ToArray();
            _in.RemoveRange(0, n);
            return taken;
        }

        Task Send(byte[] data) => ws.SendAsync(data, WebSocketMessageType.Binary, true, default);

        public async Task RunAsync()
        {
            await Send("RFB 003.008\n"u8.ToArray());
            if (!Encoding.ASCII.GetString(await Take(12)).StartsWith("RFB 003.")) { await Close(WebSocketCloseStatus.ProtocolError); return; }
            await Send([1, 1]);  // one security type: none
            if ((await Take(1))[0] != 1) { await Close(WebSocketCloseStatus.ProtocolError); return; }
            await Send([0, 0, 0, 0]);
            // The ClientInit byte is the RFB shared flag, and it is read and dropped, so every
            // viewer shares the screen with any others. Under RFB 3.8, a zero flag asks the server
            // to give that viewer exclusive access by disconnecting the other viewers.
            await Take(1);  // ClientInit
            var name = Encoding.UTF8.GetBytes(profile + "’s screen");
            var init = new byte[24 + name.Length];
            BinaryPrimitives.WriteUInt16BigEndian(init, ScreenW);
            BinaryPrimitives.WriteUInt16BigEndian(init.AsSpan(2), ScreenH);
            byte[] format = [32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0];
            format.CopyTo(init, 4);
            BinaryPrimitives.WriteInt32BigEndian(init.AsSpan(20), name.Length);
            name.CopyTo(init, 24);
            await Send(init);
            while (ws.State == WebSocketState.Open)
            {
                var type = (await Take(1))[0];
                switch (type)
                {
                    case 0:  // SetPixelFormat: only 32 bits a pixel are drawn
                        var pf = await Take(19);
                        // Past this 32-bit check, only the byte-order flag and the three shifts
                        // are kept. The true-colour flag and the red, green and blue maxima are
                        // ignored, so each channel goes out as 0 to 255 whatever maximum the
                        // viewer sets, whereas RFB scales each channel to the maximum the viewer
                        // names.
                        if (pf[3] != 32) { await Close(WebSocketCloseStatus.InvalidPayloadData); return; }
                        (_bigEndian, _rShift, _gShift, _bShift) = (pf[5] != 0, pf[13], pf[14], pf[15]);
                        break;
                    case 2:  // SetEncodings: Raw is what this server sends whatever is listed
                        var encodings = await Take(3);
                        await Take(4 * BinaryPrimitives.ReadUInt16BigEndian(encodings.AsSpan(1)));
                        break;
                    case 3:
                        var req = await Take(9);
                        _pending = true;
                        _full |= req[0] == 0;
                        break;
                    case 4:
                        var key = await Take(7);
                        if (key[0] == 1) Input(d => TypeKey(d, BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(3))));
                        break;
                    case 5:
                        var ptr = await Take(5);
                        Input(d => (d.Buttons, d.X, d.Y) = (ptr[0], Math.Min(ScreenW - 1, (int)BinaryPrimitives.ReadUInt16BigEndian(ptr.AsSpan(1))),
                            Math.Min(ScreenH - 1, (int)BinaryPrimitives.ReadUInt16BigEndian(ptr.AsSpan(3)))));
                        break;
                    case 6:
                        var cut = await Take(7);
                        await Take((int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(cut.AsSpan(3)), 1 << 20));
                        break;
                    default:
                        await Close(WebSocketCloseStatus.ProtocolError);
                        return;
                }
                await UpdateIfDue();
            }
        }

        Task Close(WebSocketCloseStatus status) => ws.CloseAsync(status, null, default);

        /// <summary>Input from a viewer that does not hold the lease is dropped.</summary>
        void Input(Action<Display> change)
        {
            lock (g._gate)
            {
                var d = g.Screen(profile);
                if (d.Holder != viewerHash) return;
                change(d);
                d.Version++;
            }
        }

        static void TypeKey(Display d, uint keysym)
        {
            if (keysym is >= 0x20 and <= 0x7e) d.Typed.Append((char)keysym);
            else if (keysym == 0xff08 && d.Typed.Length > 0) d.Typed.Length--;  // BackSpace
        }

        /// <summary>A full request is answered at once; an incremental one once the picture changes.</summary>
        async Task UpdateIfDue()
        {
            byte[] rgb;
            lock (g._gate)
            {
                var d = g.Screen(profile);
                if (!_pending || (!_full && d.Version == _sent)) return;
                _sent = d.Version;
                rgb = Draw(d);
            }
            _pending = _full = false;
            var update = new byte[16 + ScreenW * ScreenH * 4];
            update[3] = 1;  // one rectangle
            BinaryPrimitives.WriteUInt16BigEndian(update.AsSpan(8), ScreenW);
            BinaryPrimitives.WriteUInt16BigEndian(update.AsSpan(10), ScreenH);  // encoding 0: Raw
            for (var i = 0; i < ScreenW * ScreenH; i++)
            {
                var pixel = (uint)(rgb[i * 3] << _rShift | rgb[i * 3 + 1] << _gShift | rgb[i * 3 + 2] << _bShift);
                if (_bigEndian) BinaryPrimitives.WriteUInt32BigEndian(update.AsSpan(16 + i * 4), pixel);
                else BinaryPrimitives.WriteUInt32LittleEndian(update.AsSpan(16 + i * 4), pixel);
            }
            await Send(update);
        }

        /// <summary>RGB rows: the lease bar on top, a cell per typed key, the pointer's mark.</summary>
        static byte[] Draw(Display d)
        {
            var rgb = new byte[ScreenW * ScreenH * 3];
            void Fill(int x, int y, int w, int h, byte r, byte gr, byte b)
            {
                for (var yy = Math.Max(0, y); yy < Math.Min(ScreenH, y + h); yy++)
                    for (var xx = Math.Max(0, x); xx < Math.Min(ScreenW, x + w); xx++)
                        (rgb[(yy * ScreenW + xx) * 3], rgb[(yy * ScreenW + xx) * 3 + 1], rgb[(yy * ScreenW + xx) * 3 + 2]) = (r, gr, b);
            }
            Fill(0, 0, ScreenW, ScreenH, 32, 40, 56);
            if (d.Holder is null) Fill(0, 0, ScreenW, 8, 120, 120, 120); else Fill(0, 0, ScreenW, 8, 40, 170, 80);
            for (var i = 0; i < d.Typed.Length; i++)
            {
                var c = d.Typed[i];
                Fill(4 + i % 19 * 8, 14 + i / 19 * 10, 6, 8, (byte)(c * 7), (byte)(c * 13), (byte)(c * 29));
            }
            Fill(d.X - 2, d.Y - 2, 5, 5, 255, d.Buttons == 0 ? (byte)255 : (byte)0, d.Buttons == 0 ? (byte)255 : (byte)0);
            return rgb;
        }
    }
}
