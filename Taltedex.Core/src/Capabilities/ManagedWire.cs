namespace Taltedex.Core.Capabilities;

using System.Text.Json.Nodes;

/// <summary>
/// OWNED-WIRE ADAPTERS  pure JSON to typed values, NO SDK
/// calls. The SAME response shape is USED today AND after the
/// deterministic swap removes the SDK owned path only the in-model meta
/// calls are removed so the swap is provably frontend-invisible. The
/// three shapes are unchanged everywhere: the Managed Tools dialog, the
/// chat magic tool, the CLI standup answerer, and the backend
/// automatic-connection grant.
/// </summary>
public static class ManagedWire
{
    private static List<string> Strings(JsonNode? v)
    {
        // Owned-wire list semantics: non-array the empty list (NEVER a
        // scalars char rendering).
        var a = v as JsonArray ?? [];
        // Entries are trimmed before the empty check, so whitespace-only strings are dropped.
        // Order and duplicates are kept, so [" a ", "  ", "b"] gives ["a", "b"].
        return [.. a
            .Select(s => J.AsString(s)?.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!)];
    }

    /// <summary>
    /// The member CONNECTORS status-SHAPED projection (the list-meta
    /// result shape stays the jazz_list_meta op). Rows without a slug
    /// are dropped the shape as today; "available" when the field is
    /// missing defaults to non-empty rows (owned-wire absent-field
    /// default).
    /// </summary>
    public static ConnectorListResult List(JsonNode? v)
    {
        var rows = (J.Arr(v, "connectors") ?? [])
            .Select(r =>
            {
                var slug = J.Text(r, "connector");
                // A missing "enabled" counts as enabled and a missing "connected" as not
                // connected.
                return slug is null ? null : new ConnectorListRow(
                    slug, J.Bool(r, "enabled") ?? true,
                    J.Bool(r, "connected") ?? false,
                    J.Text(r, "connection_status"), J.Text(r, "status_reason"),
                    Strings(J.Get(r, "gateway_disabled_tools")));
            })
            .OfType<ConnectorListRow>()
            .ToList();
        // An explicit "available": false wins even when rows were parsed.
        return new ConnectorListResult(J.Bool(v, "available") ?? rows.Count > 0, rows);
    }

    /// <summary>The member CATALOG projection.</summary>
    public static List<ConnectorCatalogRow> Catalog(JsonNode? v)
    {
        var seen = new HashSet<string>();
        return (J.Arr(v, "connectors") ?? [])
            .Select(r =>
            {
                var slug = J.Text(r, "slug");
                // Only the first row for a slug is kept and later duplicates are dropped, unlike
                // Tools. A null slug short-circuits before it can be added to the set.
                return slug is null || !seen.Add(slug) ? null : new ConnectorCatalogRow(
                    slug, J.Text(r, "name") ?? Title(slug), J.Text(r, "description") ?? "",
                    J.Text(r, "category") ?? "", J.Text(r, "logo_url"));
            })
            .OfType<ConnectorCatalogRow>()
            .ToList();
    }

    /// <summary>The member ACCOUNTS projection (label displayed["label"]).</summary>
    public static List<ConnectorAccountRow> Accounts(JsonNode? v) =>
        (J.Arr(v, "accounts") ?? [])
        .Select(r =>
        {
            var id = J.Text(r, "connection_id");
            // Both connection_id and connector are required, and connector is only read once an id
            // exists.
            var connector = id is null ? null : J.Text(r, "connector");
            return id is null || connector is null ? null : new ConnectorAccountRow(
                id, connector, J.Text(r, "status") ?? "active", J.Text(r, "status_reason"),
                J.Text(r, "label") ?? "", J.Text(r, "alias"),
                J.Bool(r, "active") ?? false, J.Text(r, "created_at") ?? "",
                J.Text(r, "updated_at") ?? "", J.Bool(r, "disabled") ?? false);
        })
        .OfType<ConnectorAccountRow>()
        .ToList();

    /// <summary>
    /// The member TOOLS projection (Managed Tools charge sheet +
    /// hard-DENY filter): rows without a slug are dropped; duplicate
    /// slugs are kept as they arrive.
    /// </summary>
    public static ConnectorToolsResult Tools(JsonNode? v)
    {
        var tools = (J.Arr(v, "tools") ?? [])
            .Select(r =>
            {
                var slug = J.Text(r, "slug");
                return slug is null ? null : new ConnectorTool(
                    slug, J.Text(r, "name") ?? slug, J.Text(r, "description") ?? "",
                    J.Text(r, "facet") ?? "unclassified", Strings(J.Get(r, "hints")),
                    Strings(J.Get(r, "categories")), J.Bool(r, "deprecated") ?? false);
            })
            .OfType<ConnectorTool>()
            .ToList();
        return new ConnectorToolsResult(J.Text(v, "connector") ?? "",
            J.Bool(v, "stale") ?? false, [.. tools]);
    }

    /// <summary>
    /// POLICY PROJECTIONS SYNCSAFE CONTRACT: the member
    /// effective-policy projection the budget-agent safety floor: the
    /// enforcing member rules applied CLIENT-side are EXACTLY this value
    /// no per-call RPC and no secret.
    /// </summary>
    public static ConnectorPolicyView Policy(JsonNode? v)
    {
        var layers = (J.Arr(v, "layers") ?? []).OfType<JsonNode>().ToList();
        // Only the first "member" layer is used. The filter below also excludes any further
        // "member" layers, so those are dropped from both places.
        var member = layers.FirstOrDefault(
            l => J.Str(l, "kind") == "member");
        return new(member is null ? null : Rules(member),
            [.. layers.Where(l => J.Str(l, "kind") != "member").Select(Rules)]);
    }

    /// <summary>One RAW rules document → the typed projection.</summary>
    public static ConnectorPolicyRules Rules(JsonNode layer)
    {
        var body = J.Get(layer, "body");
        var tools = new Dictionary<string, IReadOnlyList<string>>();
        // A non-array value under a tool key becomes an empty list rather than being skipped.
        foreach (var (k, x) in J.Obj(body, "tools") ?? new JsonObject())
            tools[k] = Strings(x);
        // Revision and tags are read for every layer but kept only by "allow" and "deny".
        var rev = J.Text(layer, "revision") ?? "";
        var en = Strings(J.Get(J.Obj(body, "tags"), "enable"));
        var dis = Strings(J.Get(J.Obj(body, "tags"), "disable"));
        // Every mode except "allow" leaves the allow set null, which differs from the empty set
        // "deny-all" builds. An unknown or missing mode also discards the tags and tool lists read
        // above.
        return J.Str(body, "mode") switch
        {
            // deny-all fails every connector closed (empty allow set).
            "deny-all" => new(new HashSet<string>(), new HashSet<string>(), rev, [], [],
                new Dictionary<string, IReadOnlyList<string>>()),
            "allow" => new(Strings(J.Get(body, "connectors")).ToHashSet(),
                new HashSet<string>(), rev, en, dis, tools),
            "deny" => new(null, Strings(J.Get(body, "disabled_connectors")).ToHashSet(),
                rev, en, dis, tools),
            _ => new(null, new HashSet<string>(), rev, [], [],
                new Dictionary<string, IReadOnlyList<string>>()),
        };
    }

    /// <summary>
    /// GATE RESULT: the ONE consolidated-consent group the gate
    /// result connector slugs are NEVER re-derived from the per-server consent
    /// URLs: the bundled shape drops a malformed group whose connectors
    /// projection yields nothing parsed it into {url, ts,
    /// connectors}; a connection-minting group (the BAM rail) also carries
    /// connection_id + unit.
    /// </summary>
    public static ConnectionOperation? Operation(JsonNode? v, IReadOnlyList<string>? connectors = null)
    {
        var opId = J.Text(v, "op_id");
        // Without an op_id the whole operation is rejected and targets are never parsed.
        if (opId is null) return null;
        var targets = (J.Arr(v, "targets") ?? [])
            .Select(r =>
            {
                var name = J.Text(r, "name");
                // A target without a name is dropped. A missing connection_id becomes "" while
                // connect_url stays null.
                return name is null ? null : new ConnectionTarget(
                    name, State(J.Text(r, "state")),
                    J.Text(r, "detail") ?? "", J.Text(r, "connect_url"),
                    J.Text(r, "connection_id") ?? "");
            })
            .OfType<ConnectionTarget>()
            .ToList();
        // An explicit "settled" flag wins even when "settled_at" is set. Without the flag, a
        // "settled_at" present as JSON null counts as unsettled, so {"settled_at": null} gives
        // false and {"settled_at": 17} gives true.
        var settled = J.Bool(v, "settled") ?? (J.Get(v, "settled_at") is { } at
            && at.GetValueKind() != System.Text.Json.JsonValueKind.Null);
        // An empty connectors list falls back to the target names, the same as passing null.
        return new(opId,
            connectors is { Count: > 0 }
                ? connectors
                // Target NAMES as the connector set when no explicit connectors are passed.
                : [.. targets.Select(t => t.Name)],
            J.Int(v, "seq") ?? 0, J.Num(v, "deadline_at") ?? 0,
            settled, J.Text(v, "settled_by"), targets);
    }

    /// <summary>
    /// Any unrecognised or missing state, including unexpected casing, maps to Pending.
    /// </summary>
    private static ConnectionTargetState State(string? s) => s switch
    {
        "initiated" => ConnectionTargetState.Initiated,
        "connected" => ConnectionTargetState.Connected,
        "skipped" => ConnectionTargetState.Skipped,
        "failed" => ConnectionTargetState.Failed,
        "expired" => ConnectionTargetState.Expired,
        "not_connected" => ConnectionTargetState.NotConnected,
        _ => ConnectionTargetState.Pending,
    };

    /// <summary>
    /// The fallback display name for a connector missing its catalog name
    /// word-capitalized slug (Swift then the first uppercased
    /// char of each word).
    /// </summary>
    public static string Title(string slug) =>
        string.Join(" ", slug.Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}
