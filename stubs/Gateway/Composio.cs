// Stand-in for the hosted app-connection service the Connect Apps page talks to (a third-party service, not
// available here): its own small server on 127.0.0.1, pointed at through ComposioClient's baseUri. It keeps, in
// memory, the tool-router sessions, a small toolkit catalog and the connected accounts; a connect link leads to a
// stand-in sign-in page on the same address whose visit makes the account active. Requests need the API key it
// was started with.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Taltedex.Stubs.Gateway;

/// <summary>The app-connection service stand-in: sessions, toolkits, connected accounts and the sign-in page.</summary>
public sealed class ComposioStandIn : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly object _gate = new();
    readonly Dictionary<string, JsonObject> _sessions = [];
    readonly Dictionary<string, JsonObject> _accounts = [];
    long _seq;

    /// <summary>The toolkits: slug, name, whether the service signs in for it (else the customer's own app must).</summary>
    static readonly (string Slug, string Name, bool Managed, string[] Tools)[] Toolkits =
    [
        ("github", "GitHub", true, ["GITHUB_CREATE_ISSUE", "GITHUB_LIST_REPOS"]), ("gmail", "Gmail", true, ["GMAIL_SEND_EMAIL"]),
        ("hubspot", "HubSpot", false, ["HUBSPOT_CREATE_CONTACT"]),
    ];

    public string ApiKey { get; }
    public Uri BaseAddress { get; private set; } = null!;

    ComposioStandIn(string apiKey)
    {
        ApiKey = apiKey;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Headers["x-api-key"] != ApiKey)
            {
                await Error(401, "Invalid API key").ExecuteAsync(ctx);
                return;
            }
            await next(ctx);
        });
        Map();
    }

    public static async Task<ComposioStandIn> StartAsync(string apiKey)
    {
        var s = new ComposioStandIn(apiKey);
        await s._app.StartAsync();
        s.BaseAddress = new Uri(s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        return s;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    static IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json", null, status);

    static IResult Error(int status, string message) => Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, status);

    static string? Str(JsonNode? n, string key) => n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    string NewId(string prefix) => $"{prefix}_{Interlocked.Increment(ref _seq):D4}";

    JsonObject SessionView(JsonObject s) => new()
    {
        ["session_id"] = Str(s, "id"), ["mcp"] = new JsonObject { ["url"] = new Uri(BaseAddress, $"tool_router/v3/{Str(s, "id")}/mcp").ToString() },
        ["config"] = new JsonObject { ["user_id"] = Str(s, "user_id"), ["multi_account"] = s["multi_account"]?.DeepClone() },
    };

    /// <summary>The newest account a user has on a toolkit.</summary>
    JsonObject? AccountOf(string user, string slug) =>
        _accounts.Values.Where(a => Str(a, "user_id") == user && Str(a, "toolkit") == slug).LastOrDefault();

    void Map()
    {
        _app.MapPost("/api/v3.1/tool_router/session", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "user_id") is not { Length: > 0 } user) return Error(400, "user_id is required");
            var s = new JsonObject { ["id"] = NewId("trs"), ["user_id"] = user, ["multi_account"] = body["multi_account"]?.DeepClone() };
            lock (_gate) { _sessions[Str(s, "id")!] = s; return Json(SessionView(s)); }
        });
        _app.MapGet("/api/v3.1/tool_router/session/{id}", (string id) =>
        {
            lock (_gate) return _sessions.TryGetValue(id, out var s) ? Json(SessionView(s)) : Error(404, "Session not found");
        });
        _app.MapGet("/api/v3.1/tool_router/session/{id}/toolkits", (string id, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(id, out var s)) return Error(404, "Session not found");
                var search = r.Query["search"].ToString();
                var only = r.Query["toolkits"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var rows = Toolkits.Where(t => (search.Length == 0 || t.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    && (only.Length == 0 || only.Contains(t.Slug))).Select(t => new JsonObject
                    {
                        ["slug"] = t.Slug, ["name"] = t.Name, ["is_no_auth"] = false,
                        ["meta"] = new JsonObject { ["logo"] = "", ["description"] = $"Use {t.Name} from chats." },
                        ["composio_managed_auth_schemes"] = t.Managed ? new JsonArray("OAUTH2") : new JsonArray(),
                        ["connected_account"] = AccountOf(Str(s, "user_id")!, t.Slug)?.DeepClone(),
                    }).Where(t => r.Query["is_connected"] != "true" || Str(t["connected_account"], "status") == "ACTIVE");
                return Json(new JsonObject { ["items"] = new JsonArray([.. rows]), ["next_cursor"] = null });
            }
        });
        async Task<IResult> Link(string id, HttpRequest r)
        {
            var body = await Body(r);
            var kit = Toolkits.FirstOrDefault(t => t.Slug == Str(body, "toolkit"));
            lock (_gate)
            {
                if (!_sessions.TryGetValue(id, out var s)) return Error(404, "Session not found");
                if (kit.Slug is null) return Error(404, "Toolkit not found");
                if (!kit.Managed) return Error(400, $"Composio does not manage auth for {kit.Slug}; add an auth config of your own.");
                var account = new JsonObject
                {
                    ["id"] = NewId("ca"), ["status"] = "INITIATED", ["toolkit"] = kit.Slug, ["user_id"] = Str(s, "user_id"),
                    ["alias"] = Str(body, "alias"), ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                };
                _accounts[Str(account, "id")!] = account;
                return Json(new JsonObject
                {
                    ["redirect_url"] = new Uri(BaseAddress, "__mock/connect/" + Str(account, "id")).ToString(), ["connected_account_id"] = Str(account, "id"),
                });
            }
        }
        _app.MapPost("/api/v3/tool_router/session/{id}/link", Link);
        _app.MapPost("/api/v3.1/tool_router/session/{id}/link", Link);
        _app.MapGet("/api/v3/connected_accounts/{id}", (string id) =>
        {
            lock (_gate) return _accounts.TryGetValue(id, out var a) ? Json(a.DeepClone()) : Error(404, "Connected account not found");
        });
        _app.MapDelete("/api/v3/connected_accounts/{id}", (string id) =>
        {
            lock (_gate) return _accounts.Remove(id) ? Json(new JsonObject { ["success"] = true }) : Error(404, "Connected account not found");
        });
        _app.MapPatch("/api/v3.1/connected_accounts/{id}", async (string id, HttpRequest r) =>
        {
            var alias = Str(await Body(r), "alias");
            lock (_gate)
            {
                if (!_accounts.TryGetValue(id, out var a)) return Error(404, "Connected account not found");
                a["alias"] = alias;
                return Json(a.DeepClone());
            }
        });
        _app.MapGet("/api/v3.1/connected_accounts", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject { ["items"] = new JsonArray([.. _accounts.Values
                    .Where(a => Str(a, "user_id") == r.Query["user_ids"] && Str(a, "toolkit") == r.Query["toolkit_slugs"])
                    .Take(int.TryParse(r.Query["limit"], out var n) ? n : 50).Select(a => a.DeepClone())]), ["next_cursor"] = null });
        });
        _app.MapGet("/api/v3/toolkits", () => Json(new JsonObject
        {
            ["items"] = new JsonArray([.. Toolkits.Select(t => new JsonObject
            {
                ["slug"] = t.Slug, ["name"] = t.Name, ["auth_schemes"] = new JsonArray("OAUTH2"),
                ["composio_managed_auth_schemes"] = t.Managed ? new JsonArray("OAUTH2") : new JsonArray(),
            })]),
            ["next_cursor"] = null,
        }));
        // This stub always answers with an empty list and ignores any query, whereas the hosted
        // service lists the auth configs set up for the project.
        _app.MapGet("/api/v3/auth_configs", () => Json(new JsonObject { ["items"] = new JsonArray() }));
        _app.MapGet("/api/v3/tools", (HttpRequest r) => Json(new JsonObject
        {
            ["items"] = new JsonArray([.. Toolkits.Where(t => t.Slug == r.Query["toolkit_slug"]).SelectMany(t => t.Tools)
                .Select(t => new JsonObject { ["slug"] = t, ["name"] = t.Replace('_', ' '), ["description"] = "" })]),
        }));
        // The sign-in the link opens in a browser: visiting it stands for the person approving the app.
        _app.MapGet("/__mock/connect/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (!_accounts.TryGetValue(id, out var a)) return Results.NotFound();
                a["status"] = "ACTIVE";
                return Results.Content("<html><body>Connected. You can close this window.</body></html>", "text/html");
            }
        });
        _app.MapGet("/__mock/logo/{slug}", (string slug) => Results.Content(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"32\" height=\"32\"><text y=\"24\">{slug[..1].ToUpperInvariant()}</text></svg>", "image/svg+xml"));
    }
}
