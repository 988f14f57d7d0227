// Stand-in for the agent gateway server (not available here): HTTP + WebSocket on 127.0.0.1, state in
// memory (and a workspace folder for files), every answer computed from what it is sent. Tests start it
// in-process with StartAsync; Program.cs runs it from the command line.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Taltedex.Stubs.Gateway;

/// <summary>The gateway stand-in: one account, its bots (profiles), their sessions and the RPC socket.</summary>
public sealed partial class GatewayStandIn : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly object _gate = new();
    readonly bool _ownWorkspace;
    readonly List<Profile> _profiles = [];
    readonly Dictionary<string, StoredSession> _sessions = [];
    long _rowSeq;

    public string User { get; }
    public string Password { get; set; }
    /// <summary>The folder the gateway's files live in (session cwd, file routes).</summary>
    public string Workspace { get; }
    public Uri BaseAddress { get; private set; } = null!;
    /// <summary>The address as typed into the sign-in form: "http://127.0.0.1:PORT".</summary>
    public string Url => BaseAddress.GetLeftPart(UriPartial.Authority);
    /// <summary>/api/status release_date; null leaves it out.</summary>
    public string? ReleaseDate { get; set; } = "2026.9.21";
    /// <summary>The pause before each streamed chunk of a reply.</summary>
    public TimeSpan ChunkDelay { get; set; } = TimeSpan.FromMilliseconds(20);
    public string InstallId { get; } = NewId(12);

    GatewayStandIn(string user, string password, string? workspace, string url, bool log)
    {
        User = user;
        Password = password;
        _ownWorkspace = workspace is null;
        Workspace = Path.GetFullPath(workspace ?? Directory.CreateTempSubdirectory("gateway-standin-").FullName);
        Directory.CreateDirectory(Workspace);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        if (log) builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Use(RequireSignIn);
        MapAuth(_app);
        MapRpc(_app);
        MapSessions(_app);
        MapChat();
        MapComposer();
        MapFiles(_app);
        MapBotPages(_app);
        MapJobs(_app);
        MapKanban(_app);
        MapTasks(_app);
        MapActivity();
        MapVoice(_app);
        MapScreen(_app);
        MapBrowser(_app);
        MapPhone(_app);
        MapMessaging(_app);
        MapGroups();
        MapTerminal(_app);
        MapCoding(_app);
        MapCapabilities(_app);
        MapSettings(_app);
        MapInsights(_app);
        MapUpdates(_app);
        MapCloud(_app);
        MapNotifications(_app);
        _profiles.Add(new Profile("default") { IsDefault = true });
    }

    /// <summary>Starts the stand-in; <paramref name="url"/> defaults to a free loopback port.</summary>
    public static async Task<GatewayStandIn> StartAsync(string user, string password, string? workspace = null,
        string url = "http://127.0.0.1:0", bool log = false)
    {
        var gateway = new GatewayStandIn(user, password, workspace, url, log);
        await gateway._app.StartAsync();
        var bound = gateway._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        gateway.BaseAddress = new Uri(bound.TrimEnd('/') + "/");
        return gateway;
    }

    /// <summary>Completes when the process is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
            foreach (var rt in _runtimes.Values) { rt.Dead = true; rt.Turn?.Cancel(); }
        DropSockets();
        _cronClock?.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        if (_ownWorkspace) try { Directory.Delete(Workspace, true); } catch (IOException) { }
    }

    // ── seeding and inspection (tests and the command line) ─────────────────────────────────────

    /// <summary>Adds a bot (profile) to the roster.</summary>
    public void AddBot(string name, string? displayName = null, string? description = null, string? model = "stand-in-echo")
    {
        lock (_gate) _profiles.Add(new Profile(name) { DisplayName = displayName, Description = description, Model = model });
    }

    /// <summary>Adds a stored session; <paramref name="messages"/> alternate user and assistant text.
    /// Returns the stored id.</summary>
    public string AddSession(string profile, string? title = null, IEnumerable<string>? messages = null,
        string source = "desktop", bool hidden = false)
    {
        lock (_gate)
        {
            var s = NewSession(profile, title, source, hidden, null);
            var user = true;
            foreach (var text in messages ?? [])
            {
                AddRow(s, user ? "user" : "assistant", text);
                user = !user;
            }
            return s.Id;
        }
    }

    /// <summary>A stored session's history rows, oldest first; null when there is no such session.</summary>
    public IReadOnlyList<JsonObject>? Rows(string storedId)
    {
        lock (_gate) return _sessions.TryGetValue(storedId, out var s) ? s.Rows.Select(r => (JsonObject)r.DeepClone()).ToList() : null;
    }

    /// <summary>A stored session as the session lists show it; null when there is none.</summary>
    public JsonObject? Session(string storedId)
    {
        lock (_gate) return _sessions.TryGetValue(storedId, out var s) ? SessionRow(s) : null;
    }

    // ── state ───────────────────────────────────────────────────────────────────────────────────

    sealed class Profile(string name)
    {
        public string Name = name;
        public string? DisplayName, Description, Soul, Avatar;
        public string? Model = "stand-in-echo";
        public bool IsDefault;
        public JsonObject UiMeta = [], Revisions = [];
    }

    sealed class StoredSession(string id, string profile)
    {
        public readonly string Id = id;
        public string Profile = profile;
        public string? Title, Cwd, ParentId;
        public string Source = "desktop";
        public double StartedAt = Now, LastActive = Now;
        public bool Pinned, Unread, Archived, Hidden;
        public long Revision = 1;
        public readonly List<JsonObject> Rows = [];
    }

    StoredSession NewSession(string profile, string? title, string source, bool hidden, string? cwd)
    {
        var id = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_") + NewId(6);
        var s = new StoredSession(id, profile) { Title = title, Source = source, Hidden = hidden, Cwd = cwd ?? Workspace };
        _sessions[id] = s;
        return s;
    }

    JsonObject AddRow(StoredSession s, string role, string text, Action<JsonObject>? more = null)
    {
        var row = new JsonObject { ["id"] = ++_rowSeq, ["role"] = role, ["content"] = text, ["timestamp"] = Now };
        more?.Invoke(row);
        s.Rows.Add(row);
        s.LastActive = Now;
        return row;
    }

    Profile? FindProfile(string? name) => _profiles.FirstOrDefault(p => p.Name == (name ?? "default"));

    static bool Visible(JsonObject row) =>
        Str(row, "display_kind") != "hidden" && Str(row, "role") is "user" or "assistant" && Str(row, "content") is { Length: > 0 };

    JsonObject SessionRow(StoredSession s)
    {
        var first = s.Rows.FirstOrDefault(r => Visible(r) && Str(r, "role") == "user");
        var preview = first is null ? null : Str(first, "content") is { } t ? (t.Length > 80 ? t[..80] : t) : null;
        return new JsonObject
        {
            ["id"] = s.Id, ["profile"] = s.Profile, ["title"] = s.Title, ["root_title"] = s.Title, ["preview"] = preview,
            ["source"] = s.Source, ["started_at"] = s.StartedAt, ["last_active"] = s.LastActive,
            ["message_count"] = s.Rows.Count(Visible), ["model"] = FindProfile(s.Profile)?.Model, ["cwd"] = s.Cwd,
            ["archived"] = s.Archived, ["pinned"] = s.Pinned, ["unread"] = s.Unread, ["hidden"] = s.Hidden,
            ["parent_session_id"] = s.ParentId,
        };
    }

    // ── sign-in gate and JSON helpers ───────────────────────────────────────────────────────────

    static readonly string[] OpenPaths = ["/api/status", "/api/auth/providers"];

    /// <summary>Every /api/ route but the open ones needs the session cookie or a live bearer token; a socket
    /// shows its ticket (or cookie) to its own route.</summary>
    async Task RequireSignIn(HttpContext ctx, RequestDelegate next)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (path.StartsWith("/api/") && !OpenPaths.Contains(path) && !ctx.WebSockets.IsWebSocketRequest && SignedInAs(ctx) is null)
        {
            await Json(new JsonObject { ["detail"] = "unauthorized" }, 401).ExecuteAsync(ctx);
            return;
        }
        await next(ctx);
    }

    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static IResult Json(JsonNode? node, int status = 200) =>
        Results.Content((node ?? new JsonObject()).ToJsonString(), "application/json", null, status);

    static IResult Detail(int status, string detail) => Json(new JsonObject { ["detail"] = detail }, status);

    static async Task<JsonObject> Body(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    static string? Str(JsonNode? n, string key) =>
        n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static bool? Bool(JsonNode? n, string key) =>
        n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    static long? Long(JsonNode? n, string key) =>
        n is JsonObject o && o[key] is JsonValue v
            ? v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (long)double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture)
            : v.TryGetValue<string>(out var s) && long.TryParse(s, out var p) ? p : null
            : null;

    static int QueryInt(HttpRequest r, string key, int fallback) =>
        int.TryParse(r.Query[key], out var n) ? n : fallback;
}
