// Stand-in for the cloud account behind the gateway (/api/cloud/...): a plain list of the account's machines,
// each a gateway (this one, on this machine) that can be started, connected to and handed a management
// token. No machine is really started; a start marks it running.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly List<JsonObject> _machines = [];

    /// <summary>The cloud account signed in on the gateway; null when none is.</summary>
    public string? CloudAccount { get; set; }

    /// <summary>Adds a machine to the cloud account, stopped, in <paramref name="org"/>.</summary>
    public void AddCloudMachine(string id, string name, string org = "org_1")
    {
        lock (_gate)
        {
            CloudAccount ??= "acct_1";
            _machines.Add(new JsonObject { ["agent_id"] = id, ["name"] = name, ["status"] = "stopped", ["url"] = Url, ["account_id"] = CloudAccount, ["org_id"] = org });
        }
    }

    JsonObject Machines() => new()
    {
        ["account_id"] = CloudAccount, ["logged_in"] = CloudAccount != null, ["stale"] = false,
        ["machines"] = new JsonArray([.. _machines.Where(m => CloudAccount != null).Select(m => m.DeepClone())]),
    };

    /// <summary>A cloud call on one machine of the signed-in account; 404 for any other.</summary>
    IResult OnMachine(string id, HttpRequest r, Func<JsonObject, JsonObject> act)
    {
        lock (_gate)
        {
            if (CloudAccount is null) return Detail(401, "No cloud account is signed in.");
            if (r.Query["account"].ToString() is { Length: > 0 } account && account != CloudAccount) return Detail(404, "No such account.");
            return _machines.FirstOrDefault(m => Str(m, "agent_id") == id) is { } machine ? Json(act(machine)) : Detail(404, "No such machine.");
        }
    }

    void MapCloud(WebApplication app)
    {
        app.MapGet("/api/cloud/machines", () => { lock (_gate) return Json(Machines()); });
        app.MapPost("/api/cloud/machines/refresh", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
                return Str(body, "accountId") is { } account && account != CloudAccount ? Detail(404, "No such account.") : Json(Machines());
        });
        app.MapGet("/api/cloud/agents", (HttpRequest r) =>
        {
            lock (_gate)
                return CloudAccount is null ? Detail(401, "No cloud account is signed in.") : Json(new JsonObject
                {
                    ["agents"] = new JsonArray([.. _machines
                        .Where(m => r.Query["org"].ToString() is not { Length: > 0 } org || Str(m, "org_id") == org)
                        .Where(m => r.Query["account"].ToString() is not { Length: > 0 } a || Str(m, "account_id") == a)
                        .Select(m => m.DeepClone())]),
                });
        });
        app.MapPost("/api/cloud/agents/{id}/start", (string id, HttpRequest r) => OnMachine(id, r, m =>
        {
            m["status"] = "running";
            return new JsonObject { ["status"] = "running", ["url"] = Str(m, "url") };
        }));
        app.MapPost("/api/cloud/agents/{id}/connect", (string id, HttpRequest r) => OnMachine(id, r, m =>
            new JsonObject { ["status"] = Str(m, "status") == "running" ? "connected" : Str(m, "status"), ["url"] = Str(m, "url") }));
        // The token is a live bearer token of this gateway; a token the caller reports as refused is never handed back.
        app.MapPost("/api/cloud/agents/{id}/token", (string id, HttpRequest r) => OnMachine(id, r, m =>
        {
            if (Str(m, "status") != "running") return new JsonObject { ["status"] = Str(m, "status") };
            var minted = Tokens("cloud:" + id);
            return new JsonObject { ["token"] = minted["access_token"]!.DeepClone(), ["expires_at"] = minted["expires_at"]!.DeepClone(), ["url"] = Str(m, "url") };
        }));
    }
}
