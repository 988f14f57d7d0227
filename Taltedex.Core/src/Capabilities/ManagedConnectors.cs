using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// Pure joins: a row per app this client can read, its tools called in plain words.
/// </summary>
public static class ManagedJoin
{
    /// <summary>
    /// Live accounts only, with an Active one floated first, then by <c>created_at</c>
    /// (ISO timestamps, ordinal string ordering), descending.
    /// </summary>
    public static List<ConnectorAccountRow> Ordered(IEnumerable<ConnectorAccountRow> accounts) =>
        accounts
            .Where(a => !a.Disabled)
            .OrderByDescending(a => a.Active)
            .ThenByDescending(a => a.CreatedAt, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Merges catalog rows, setup rows and accounts:
    /// catalog rows first, then any connector that only the list knows about.
    /// </summary>
    public static List<ManagedApp> Apps(
        IReadOnlyList<ConnectorCatalogRow> catalog,
        IReadOnlyList<ConnectorListRow> list,
        IReadOnlyList<ConnectorAccountRow> accounts,
        ConnectorPolicyView policy,
        bool rulesReadable,
        IReadOnlySet<string>? abandoned = null)
    {
        // Duplicate slugs in catalog or list keep their first row only; accounts are instead
        // grouped, so every account of a connector is kept.
        var bySlug = catalog.GroupBy(c => c.Slug).ToDictionary(g => g.Key, g => g.First());
        var rows = list.GroupBy(r => r.Connector).ToDictionary(g => g.Key, g => g.First());
        var accountsBySlug = accounts.GroupBy(a => a.Connector).ToDictionary(g => g.Key, g => g.ToList());

        // Catalog order comes first. HashSet.Add returns false for a slug already present, so each
        // list-only connector is appended once, in list order. For example, catalog [a, b] and
        // list [b, c, a, d] give [a, b, c, d].
        var slugs = catalog.Select(c => c.Slug).ToList();
        var seen = slugs.ToHashSet();
        foreach (var row in list.Where(r => seen.Add(r.Connector))) slugs.Add(row.Connector);

        return slugs.Select(slug =>
        {
            bySlug.TryGetValue(slug, out var meta);
            rows.TryGetValue(slug, out var setup);
            // A connector with no accounts gets an empty list, not null.
            var own = accountsBySlug.GetValueOrDefault(slug) ?? [];
            var ordered = Ordered(own);
            // The row shows the first live account: an Active one if any, otherwise the newest.
            // Null when every account is disabled or there are none.
            var keep = ordered.FirstOrDefault();

            // When the member's rules can't be read, the gateway's own disabled list from the
            // setup row stands in. With no setup row, that list is empty.
            var disabled = !rulesReadable
                ? setup?.GatewayDisabledTools ?? []
                : policy.MemberDisabledTools(slug);

            // Account data wins over setup data for status and reason. A row with no setup row
            // still counts as enabled unless the policy says otherwise.
            var app = new ManagedApp(
                Slug: slug,
                Name: meta?.Name ?? ManagedWire.Title(slug),
                Description: meta?.Description ?? "",
                Category: meta?.Category ?? "",
                LogoUrl: meta?.LogoUrl,
                InCatalog: meta is not null,
                Connected: keep is not null || (setup?.Connected ?? false),
                ConnectionStatus: keep?.Status ?? setup?.ConnectionStatus,
                StatusReason: keep?.StatusReason ?? setup?.StatusReason,
                AccountLabel: keep?.Label,
                ConnectedAt: keep?.CreatedAt,
                DisabledTools: disabled,
                Enabled: policy.MemberEnables(slug) && (setup?.Enabled ?? true),
                OrgLocked: policy.OrgLocks(slug))
            {
                Accounts = ordered,
                Retired = own.Where(a => a.Disabled).ToList(),
            };

            // A pending connection a local flow gave up on reads as disconnected.
            // Settled rows stay.
            if ((abandoned?.Contains(slug) ?? false) && app.ConnectionStatus == "pending")
            {
                // Only pending accounts are dropped below; settled accounts of the same connector
                // stay.
                // Accounts is given a new filtered list rather than edited in place, so the list
                // built above keeps its pending entries.
                app = app with
                {
                    Connected = false, ConnectionStatus = null, AccountLabel = null, ConnectedAt = null,
                    Accounts = app.Accounts.Where(a => a.Status != "pending").ToList(),
                };
            }
            return app;
        })
        .ToList();
    }

    /// <summary>
    /// Only what this account set up, what needs attention first, then by name.
    /// </summary>
    public static List<ManagedApp> Mine(IEnumerable<ManagedApp> apps) =>
        apps.Where(a => a.IsMine)
            .OrderByDescending(a => a.NeedsAttention)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The chips a grid is sorted by, biggest first.
    /// </summary>
    public static List<string> Categories(IEnumerable<ManagedApp> apps) =>
        apps.Where(a => a.Category.Length > 0)
            .GroupBy(a => a.Category)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .ToList();
}

/// <summary>
/// One tool's safety, in plain words.
/// </summary>
public static class ManagedToolWords
{
    /// <summary>The badge — one word.</summary>
    public static string Facet(string facet) => facet switch
    {
        "read" => "Read",
        "write" => "Write",
        "destructive" => "Destructive",
        _ => "Unknown effect",
    };

    /// <summary>The badge's tooltip — why the badge looks the way it does.</summary>
    public static string FacetLong(string facet) => facet switch
    {
        "read" => "Reads data out of this app. It changes nothing.",
        "write" => "Creates or changes something in this app.",
        "destructive" => "Can remove something in this app for good.",
        _ => "The app never said what this tool does.",
    };

    /// <summary>What a draft adds up to, in a sentence.</summary>
    public static string Draft(int off, int backOn) =>
        $"{off} tool{(off == 1 ? "" : "s")} off, {(backOn == 0 ? "none" : backOn.ToString())} back on";
}

/// <summary>The gateway calls the Managed tab makes — connectors.* over the RPC
/// connection. Any failure other than cancellation is rethrown as a
/// <see cref="ConnectorFailure"/>.
/// </summary>
public sealed class ManagedConnectorsApi(RpcConnection rpc)
{
    private readonly RpcConnection _rpc = rpc;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(45);

    public async Task<ConnectorListResult> ListAsync(string? profile) =>
        ManagedWire.List(await Call("connectors.list", new() { ["owner"] = Owner }, profile));

    public async Task<List<ConnectorCatalogRow>> CatalogAsync(string? profile) =>
        ManagedWire.Catalog(await Call("connectors.catalog", new(), profile));

    public async Task<List<ConnectorAccountRow>> AccountsAsync(string? profile) =>
        ManagedWire.Accounts(await Call("connectors.accounts", new(), profile));

    public async Task<ConnectorPolicyView> PolicyAsync(string? profile) =>
        ManagedWire.Policy(await Call("connectors.policy.get", new(), profile));

    /// <param name="refresh">`true` pulls the catalogue fresh, `false` reads the snapshot.</param>
    public async Task<ConnectorToolsResult> ToolsAsync(string slug, bool refresh, string? profile) =>
        ManagedWire.Tools(await Call("connectors.tools",
            new() { ["slug"] = slug, ["refresh"] = refresh }, profile));

    public async Task<ConnectionOperation> ConnectAsync(
        string slug, bool reconnect, string? profile, string? alias = null, string? connectionId = null)
    {
        // Owner builds a new object on every read. A JsonNode can have only one parent, so a
        // shared instance could not be attached to several calls.
        var p = new JsonObject { ["owner"] = Owner, ["connectors"] = new JsonArray(slug), ["reconnect"] = reconnect };
        // An alias takes precedence. connection_id is sent only on a reconnect with no alias.
        if (alias is not null) p["alias"] = alias;
        else if (reconnect && connectionId is not null) p["connection_id"] = connectionId;
        // A null operation from the gateway becomes an InvalidConnectorResponse failure instead of
        // a null return.
        var op = ManagedWire.Operation(await Call("connectors.connect", p, profile), ValueList.Create(slug))
                 ?? throw new ConnectorFailure(ConnectorErrorReason.InvalidConnectorResponse, null, "no operation");
        return op;
    }

    public async Task<ConnectionOperation> StatusAsync(
        string opId, IReadOnlyList<string> connectors, string? profile) =>
        ManagedWire.Operation(await Call("connectors.operation.status",
            new() { ["op_id"] = opId, ["owner"] = Owner }, profile), connectors)
        ?? throw new ConnectorFailure(ConnectorErrorReason.InvalidConnectorResponse, null, "no operation");

    /// <summary>Asks the gateway to wake an operation.</summary>
    public Task WakeAsync(string opId, string? profile) =>
        Call("connectors.operation.wake", new() { ["op_id"] = opId, ["owner"] = Owner }, profile);

    /// <summary>Answers an operation with <c>settled_by: continue</c>.</summary>
    public Task GiveUpAsync(string opId, string? profile) =>
        Call("connection.respond", new()
        {
            ["op_id"] = opId,
            ["owner"] = Owner,
            ["result"] = new JsonObject { ["settled_by"] = "continue" },
        }, profile);

    public Task RemoveAsync(string connectionId, string? profile) =>
        Call("connectors.accounts.remove", new() { ["connection_id"] = connectionId }, profile);

    /// <summary>Returns the revision the gateway answers with.</summary>
    public async Task<string> SetEnabledAsync(string slug, bool enabled, string? revision, string? profile)
    {
        var change = new JsonObject { ["type"] = "connector", ["connector"] = slug, ["enabled"] = enabled };
        // expected_revision is written even when it is null, so the gateway receives an explicit
        // JSON null.
        return J.Text(await Call("connectors.policy.set",
            new() { ["change"] = change, ["expected_revision"] = revision }, profile), "revision");
    }

    /// <summary>Returns the revision the gateway answers with.</summary>
    public async Task<string> SetDisabledToolsAsync(
        string slug, IEnumerable<string> disabled, string? revision, string? profile)
    {
        var change = new JsonObject
        {
            ["type"] = "tools",
            ["connector"] = slug,
            ["disabled_tools"] = new JsonArray(disabled.Select(d => (JsonNode)d!).ToArray()),
        };
        return J.Text(await Call("connectors.policy.set",
            new() { ["change"] = change, ["expected_revision"] = revision }, profile), "revision");
    }

    private async Task<JsonNode?> Call(string method, JsonObject p, string? profile)
    {
        // This overwrites any profile already in p. A null profile goes out as JSON null.
        p["profile"] = profile;
        // Timeout is read on every call, so a change applies to requests made after it.
        try { return await _rpc.RequestAsync(method, p, Timeout); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { throw ConnectorFailure.From(e); }
    }

    /// <summary>
    /// The owner selector sent with account-scoped calls.
    /// </summary>
    public static JsonObject Owner => new() { ["type"] = "account" };
}
