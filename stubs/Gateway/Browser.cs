// Stand-in for the gateway's browser plugin (/api/plugins/ixdazo-browser): its health, the bots' browser choice,
// the hosted-browser key, and two sockets: /activity (every frame the whole list of open browsers) and
// /sessions/{id}/watch (state and JPEG frames of the page, taking control and input). There is no real browser:
// each page is drawn here from its address, the text typed into it and the last click, and sent as a JPEG.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using BitMiracle.LibJpeg;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string BrowserBase = "/api/plugins/ixdazo-browser";
    readonly Dictionary<string, BotBrowser> _browsers = [];
    readonly Dictionary<string, JsonObject> _choices = [];
    readonly ConcurrentDictionary<Conn, byte> _activity = new();
    string? _cloudKey;
    bool _cloudAll, _browserHosted;

    /// <summary>The Chrome profiles the plugin reports on this computer.</summary>
    public List<(string Dir, string Name)> ChromeProfiles { get; } = [("Default", "Person 1")];

    sealed class BotBrowser(string id, string profile, string url)
    {
        public readonly string Id = id, Profile = profile;
        public readonly List<(string Id, string Url)> Tabs = [("tab-1", url)];
        public string Tab = "tab-1", Typed = "";
        public string? Controller;  // the viewer in control; null while the bot drives
        public int Epoch, Version, Width = 320, Height = 200;
        public (double X, double Y)? Click;
        public double AgentAt = Now;
        public readonly List<Watch> Watchers = [];
        public string Url => Tabs.First(t => t.Id == Tab).Url;
    }

    /// <summary>One watch socket: its viewer and how far its frames have been acknowledged.</summary>
    sealed class Watch(Conn conn)
    {
        public readonly Conn Conn = conn;
        public string? Viewer;
        public int Sent, Acked, SentVersion = -1;
    }

    /// <summary>Opens a browser for a bot at <paramref name="url"/>, as its agent would; returns its id.</summary>
    public string OpenBrowser(string profile, string url)
    {
        lock (_gate)
        {
            var b = new BotBrowser(NewId(12), profile, url);
            _browsers[b.Id] = b;
            PostActivity();
            return b.Id;
        }
    }

    /// <summary>What has been typed into a bot's open browser.</summary>
    public string? BrowserText(string profile) { lock (_gate) return _browsers.Values.FirstOrDefault(b => b.Profile == profile)?.Typed; }

    JsonObject BrowserList() => new()
    {
        ["schema"] = "dispatch-browser.list.v3",
        ["browsers"] = new JsonArray([.. _browsers.Values.Select(b => new JsonObject
        {
            ["id"] = b.Id, ["profile"] = b.Profile, ["url"] = b.Url, ["agent_at"] = b.AgentAt,
            ["control"] = b.Controller is null ? "bot" : "person",
            ["session_ids"] = new JsonArray([.. _sessions.Values.Where(s => s.Profile == b.Profile).Select(s => (JsonNode)s.Id)]),
        })]),
    };

    void PostActivity()
    {
        var list = BrowserList();
        foreach (var c in _activity.Keys) c.Post(list);
    }

    JsonObject Choice(string profile)
    {
        var c = _choices.TryGetValue(profile, out var kept) ? (JsonObject)kept.DeepClone() : new JsonObject { ["mode"] = "own", ["window"] = "hidden" };
        c["schema"] = "ixdazo-browser.choice.v1";
        c["profile"] = profile;
        c["changeable"] = true;
        if (Str(c, "mode") == "cloud" && _cloudKey is null) c["blocked"] = "cloud";
        return c;
    }

    JsonObject Cloud() => new()
    {
        ["schema"] = "ixdazo-browser.cloud.v1", ["key_set"] = _cloudKey != null, ["key_hint"] = _cloudKey?[^4..],
        ["all"] = _cloudAll, ["skipped"] = new JsonArray(),
    };

    void MapBrowser(WebApplication app)
    {
        app.MapGet(BrowserBase + "/health", () => Json(new JsonObject
        {
            ["installed"] = true, ["protocol"] = 3, ["version"] = "3.10.0", ["hosted"] = _browserHosted,
            ["features"] = new JsonObject { ["control"] = true, ["choice"] = true, ["cloud"] = true, ["cloud_all"] = true, ["dialogs"] = true, ["hosted"] = true },
        }));
        app.MapGet(BrowserBase + "/bots", () =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["schema"] = "dispatch-browser.bots.v1",
                    ["bots"] = new JsonArray([.. _profiles.Select(p => new JsonObject
                        { ["profile"] = p.Name, ["status"] = _browsers.Values.Any(b => b.Profile == p.Name) ? "ready" : "idle" })]),
                });
        });
        app.MapGet(BrowserBase + "/choice", (HttpRequest r) =>
        {
            lock (_gate) return FindProfile(r.Query["profile"]) is { } p ? Json(Choice(p.Name)) : Detail(404, "No such bot.");
        });
        app.MapPost(BrowserBase + "/choice", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (FindProfile(Str(body, "profile")) is not { } p) return Detail(404, "No such bot.");
                var c = _choices.TryGetValue(p.Name, out var kept) ? kept : _choices[p.Name] = new JsonObject { ["mode"] = "own", ["window"] = "hidden" };
                if (Str(body, "mode") is "copy")
                {
                    if (ChromeProfiles.FirstOrDefault(cp => cp.Dir == Str(body, "source")) is not { Dir: not null } source)
                        return Detail(400, "There is no Chrome profile by that name.");
                    c["source"] = new JsonObject { ["dir"] = source.Dir, ["name"] = source.Name };
                    c["copied_at"] = Now;
                }
                if (Str(body, "mode") is { } mode) c["mode"] = mode;
                if (Bool(body, "refresh") == true && Str(c, "mode") == "copy") c["copied_at"] = Now;
                if (Str(body, "window") is { } window) c["window"] = window;
                return Json(Choice(p.Name));
            }
        });
        app.MapGet(BrowserBase + "/cloud", () => { lock (_gate) return Json(Cloud()); });
        app.MapPost(BrowserBase + "/cloud", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Str(body, "key") is { } key)
                {
                    if (key.Trim().Length < 8) return Detail(400, "That key looks too short.");
                    _cloudKey = key.Trim();
                }
                if (Bool(body, "all") is { } all) _cloudAll = all;
                if (Bool(body, "hosted") is { } hosted) _browserHosted = hosted;
                return Json(Cloud());
            }
        });
        app.MapGet(BrowserBase + "/chrome-profiles", () => Json(new JsonObject
        {
            ["supported"] = true, ["browser"] = "Google Chrome",
            ["profiles"] = new JsonArray([.. ChromeProfiles.Select(p => new JsonObject { ["dir"] = p.Dir, ["name"] = p.Name })]),
        }));
        app.Map(BrowserBase + "/activity", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn(ws);
            lock (_gate) { _activity[conn] = 0; conn.Post(BrowserList()); }
            await KeepOpenAsync(conn, null, () => { lock (_gate) conn.Post(BrowserList()); });
            _activity.TryRemove(conn, out _);
        });
        app.Map(BrowserBase + "/sessions/{id}/watch", async (HttpContext ctx, string id) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            BotBrowser? b;
            lock (_gate) b = _browsers.GetValueOrDefault(id);
            if (b is null) { await ws.CloseAsync((WebSocketCloseStatus)4404, "no such browser", default); return; }
            var watch = new Watch(new Conn(ws));
            lock (_gate) b.Watchers.Add(watch);
            await KeepOpenAsync(watch.Conn, text => OnWatchMessage(b, watch, text), () => watch.Conn.Post(new JsonObject { ["type"] = "ping" }));
            lock (_gate) b.Watchers.Remove(watch);
        });
    }

    /// <summary>Pumps a plugin socket's frames out, hands each text message in to <paramref name="received"/>,
    /// and every 15 s runs <paramref name="keepAlive"/> so the viewer never sees the link fall silent.</summary>
    async Task KeepOpenAsync(Conn conn, Action<JsonObject>? received, Action keepAlive)
    {
        var pump = conn.PumpAsync();
        var stopping = _app.Lifetime.ApplicationStopping;
        var reading = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (conn.Ws.State == WebSocketState.Open)
            {
                var res = await conn.Ws.ReceiveAsync(buffer, stopping);
                if (res.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, res.Count);
                if (!res.EndOfMessage) continue;
                try { if (JsonNode.Parse(message.ToArray()) is JsonObject o) received?.Invoke(o); }
                catch (System.Text.Json.JsonException) { }
                message.SetLength(0);
            }
        });
        try
        {
            while (await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(15), stopping)) != reading && !stopping.IsCancellationRequested) keepAlive();
            await reading;
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        conn.Close();
        try { await pump; } catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        if (conn.Ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await conn.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default); } catch (WebSocketException) { }
    }

    void OnWatchMessage(BotBrowser b, Watch w, JsonObject m)
    {
        lock (_gate)
        {
            switch (Str(m, "type"))
            {
                case "hello":
                    w.Viewer = Str(m, "viewer");
                    w.Conn.Post(BrowserState(b, w));
                    break;
                case "view":
                    (b.Width, b.Height) = ((int)Math.Clamp(Long(m, "width") ?? 320, 64, 1280), (int)Math.Clamp(Long(m, "height") ?? 200, 64, 800));
                    b.Version++;
                    break;
                case "ack":
                    w.Acked = Math.Max(w.Acked, (int)(Long(m, "seq") ?? 0));
                    break;
                case "take" when b.Controller is null && w.Viewer != null:
                case "give" when b.Controller == w.Viewer && w.Viewer != null:
                    b.Controller = b.Controller is null ? w.Viewer : null;
                    b.Epoch++;
                    b.Version++;
                    foreach (var other in b.Watchers) other.Conn.Post(BrowserState(b, other));
                    PostActivity();
                    break;
                case "tab" when b.Tabs.Any(t => t.Id == Str(m, "id")):
                    b.Tab = Str(m, "id")!;
                    b.Version++;
                    foreach (var other in b.Watchers) other.Conn.Post(BrowserState(b, other));
                    break;
                case "copy":
                    w.Conn.Post(new JsonObject { ["type"] = "copied", ["text"] = b.Typed });
                    break;
                case "text" or "key" or "tap" or "down" or "go":
                    if (b.Controller != w.Viewer || Long(m, "epoch") != b.Epoch)
                    {
                        w.Conn.Post(new JsonObject { ["type"] = "error", ["message"] = "Take control of the browser first." });
                        break;
                    }
                    if (Str(m, "text") is { } text) b.Typed += text;
                    if (Str(m, "key") == "Backspace" && b.Typed.Length > 0) b.Typed = b.Typed[..^1];
                    if (Str(m, "type") is "tap" or "down") b.Click = ((double?)m["x"] ?? 0, (double?)m["y"] ?? 0);
                    if (Str(m, "url") is { } url) b.Tabs[b.Tabs.FindIndex(t => t.Id == b.Tab)] = (b.Tab, url);
                    b.Version++;
                    break;
            }
            foreach (var other in b.Watchers) SendFrameIfDue(b, other);
        }
    }

    JsonObject BrowserState(BotBrowser b, Watch w) => new()
    {
        ["type"] = "state", ["tab"] = b.Tab, ["follow"] = true,
        ["tabs"] = new JsonArray([.. b.Tabs.Select(t => new JsonObject { ["id"] = t.Id, ["url"] = t.Url, ["title"] = PageTitle(t.Url) })]),
        ["control"] = new JsonObject { ["state"] = b.Controller is null ? "bot" : "person", ["mine"] = b.Controller != null && b.Controller == w.Viewer, ["epoch"] = b.Epoch },
    };

    static string PageTitle(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;

    /// <summary>A new frame goes out once the last one is acknowledged and the page has changed since.</summary>
    void SendFrameIfDue(BotBrowser b, Watch w)
    {
        if (w.Viewer is null || w.Acked < w.Sent || w.SentVersion == b.Version) return;
        w.SentVersion = b.Version;
        w.Conn.Post(new JsonObject
        {
            ["type"] = "frame", ["seq"] = ++w.Sent, ["width"] = b.Width, ["height"] = b.Height, ["tab"] = b.Tab, ["epoch"] = b.Epoch,
            ["image"] = "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg(DrawPage(b), b.Width, b.Height)),
        });
    }

    /// <summary>The page: a colour picked by its address, the address bar, a cell per typed character and the last click.</summary>
    static byte[] DrawPage(BotBrowser b)
    {
        int w = b.Width, h = b.Height, hue = b.Url.Sum(c => c);
        var rgb = new byte[w * h * 3];
        void Fill(int x, int y, int fw, int fh, int r, int g, int bl)
        {
            for (var yy = Math.Max(0, y); yy < Math.Min(h, y + fh); yy++)
                for (var xx = Math.Max(0, x); xx < Math.Min(w, x + fw); xx++)
                    (rgb[(yy * w + xx) * 3], rgb[(yy * w + xx) * 3 + 1], rgb[(yy * w + xx) * 3 + 2]) = ((byte)r, (byte)g, (byte)bl);
        }
        Fill(0, 0, w, h, 160 + hue % 96, 160 + hue * 7 % 96, 160 + hue * 13 % 96);
        Fill(0, 0, w, 16, 60, 60, 60);
        for (var i = 0; i < b.Typed.Length; i++) Fill(8 + i * 9 % (w - 16), 24 + i * 9 / (w - 16) * 12, 7, 10, b.Typed[i] * 5, 40, 90);
        if (b.Click is var (cx, cy)) Fill((int)(cx * w) - 3, (int)(cy * h) - 3, 7, 7, 220, 30, 30);
        return rgb;
    }

    static byte[] Jpeg(byte[] rgb, int w, int h)
    {
        var rows = new SampleRow[h];
        for (var y = 0; y < h; y++) rows[y] = new SampleRow(rgb.AsSpan(y * w * 3, w * 3).ToArray(), w, 8, 3);
        using var image = new JpegImage(rows, Colorspace.RGB);
        using var output = new MemoryStream();
        image.WriteJpeg(output, new CompressionParameters { Quality = 80 });
        return output.ToArray();
    }
}
