namespace Taltedex.Core.Capabilities;

/// <summary>
/// A row in the cross-registry skill hub — the `taltedexHubSkill` entity. Built from python
/// skills_hub.py `search_all()`, so the saved-target row IS where to install from (no
/// resolution). Mirrors the TUI's `hub-result` rows: the Trust + Source badges, an inline
/// description, a `plugin:…` / bare identifier, and a provenance line.
/// Trust: 'builtin' (ships with Taltedex) / 'trusted' (curated, e.g. openai/anthropic) / 'community'
/// (community, openclaw, lobehub'd non-official, ...). 'community' is the default-suspicious one.
/// </summary>
/// <param name="Repo">Source repository (optional).</param>
public sealed record HubSkill(string Name, string Description, string Identifier,
    string Source, string Trust, string? Repo)
{
    /// <summary>True when the row is community content — the operator badges / blocks installing it.</summary>
    public bool IsCommunity => Trust is not ("builtin" or "trusted");
    /// <summary>The human Trust word, shown in capitals (BUILT-IN / TRUSTED / COMMUNITY).</summary>
    public string TrustWord => Trust switch { "builtin" => "Built-in", "trusted" => "Trusted", _ => "Community" };
    /// <summary>The human name of the registry the row came from — the Source badge.</summary>
    public string SourceWord => Source switch
    {
        "official" => "Official (Quavavan)", "taltedex-index" => "Taltedex Index", "skills-sh" => "skills.sh",
        "well-known" => "Well-Known", "url" => "Direct URL", "github" => "GitHub",
        "clawhub" => "ClawHub", "lobehub" => "LobeHub", "browse-sh" => "browse.sh", _ => Source,
    };

    /// <summary>The provenance line under the description — Trust · Source · Repo.</summary>
    public string Provenance => string.Join(" · ", new[] { TrustWord, SourceWord, Repo ?? "" }.Where(s => s.Length > 0));
}

/// <summary>A cross-registry hub search result — the hit rows plus the installed-name set (so
/// every row says whether it's already there). The saved target rides on each non-drop row.</summary>
public sealed record HubSearchResult(IReadOnlyList<HubSkill> Results, IReadOnlySet<string> Installed);

/// <summary>A shellAction's state — running, or an exit code, plus the captured output lines.
/// Backs the action drawer: the pull/sync/update prints land in <see cref="Lines"/> as the
/// action's thread appends, and the card pivots to a resolution outro on the exit code.</summary>
public sealed record ActionStatus(string Name, bool Running, int? ExitCode, IReadOnlyList<string> Lines)
{
    /// <summary>Reads a `taltedexShellAction` payload entity.</summary>
    public static ActionStatus Read(System.Text.Json.Nodes.JsonNode v, string name) => new(
        J.Text(v, "name") ?? name,
        J.Bool(v, "running") ?? false,
        J.Int(v, "exit_code") is { } code ? (int)code : null,
        [.. (J.Arr(v, "lines") ?? []).Select(l => J.AsString(l) ?? "")]);
}
/// <summary>An MCP server registration, sourced `mcp:<plugin>` when a plugin registered it (the
/// HEX-TUI's source badging). `Auth` is `none` | `oauth` | `header`.
/// Carries the connection detail so the inline edit can prefill — the probe `taltedexMcpProbe`
/// needs url / command / auth / headers, and OAuth vs. header is the operator's call.</summary>
public sealed record McpServer(string Name, string Transport, bool Enabled, string Source, string? Plugin)
{
    /// <summary>The last probed connection state — `connected` / `cached` / `auth-required` /
    /// `disabled` / `failed` — `None` until the row's been probed this session, or when it's off:
    /// the TUI answers that with an honest `unknown` rather than spinning up every server's probe.</summary>
    public string? Status { get; init; }
    /// <summary>The tool count the probe came back with (local `cache` backfills the saved ones).</summary>
    public int? Tools { get; init; }
    /// <summary>The operator's `auth` choice — `none` | `oauth` | `header`.</summary>
    public string? Auth { get; init; }
    /// <summary>True when cached OAuth tokens are on disk (the TUI's 'tokens are cached').</summary>
    public bool? OauthTokensPresent { get; init; }
    /// <summary>The operator-authored endpoint URL — the source of truth for the effective URL.</summary>
    public string? Url { get; init; }
    /// <summary>The operator-authored launch command (stdio servers).</summary>
    public string? Command { get; init; }
    /// <summary>True when the row carries static headers or uses header auth.</summary>
    public bool HasHeaders { get; init; }
    /// <summary>Reads one `taltedexMcpServer` row (the `config.mcp_servers` walk's, via the probe).</summary>
    public static McpServer? Read(System.Text.Json.Nodes.JsonNode row)
    {
        // The name is the only required field. A row without one is dropped by returning null, so
        // callers must skip null results.
        var name = J.Text(row, "name");
        if (name is null) { return null; }
        // Headers are read only to decide HasHeaders. A missing or empty object counts as zero, so
        // HasHeaders is then true only when auth is exactly "header". For example, auth "oauth"
        // with no headers gives false, and auth "none" with one header gives true.
        var headers = J.Obj(row, "headers");
        // Auth is read once and used twice: it is stored as-is on the record and compared for
        // header auth below. Any value other than "header" leaves HasHeaders to the headers count.
        var auth = J.Text(row, "auth");
        // A row with no "enabled" key counts as enabled, and one with no "source" counts as
        // "config"; a missing transport becomes an empty string rather than null. Status and Tools
        // are never set here, so a freshly read row always has both null until a probe result
        // fills them in.
        return new McpServer(name, J.Str(row, "transport") ?? "",
            J.Bool(row, "enabled") ?? true, J.Text(row, "source") ?? "config", J.Text(row, "plugin"))
        {
            Auth = auth,
            OauthTokensPresent = J.Bool(row, "oauth_tokens_present"),
            Url = J.Text(row, "url"),
            Command = J.Text(row, "command"),
            HasHeaders = (headers?.Count ?? 0) > 0 || auth == "header",
        };
    }
}
/// <summary>One tool an MCP server exposes — named on the row, described in the detail drawer.</summary>
/// <param name="Name">The tool name, shown as-is on the row.</param>
/// <param name="Description">The tool's description from the server's <c>tools/list</c> —
/// shown in the detail drawer (the Tools TUI screen's detail pane).</param>
public sealed record McpTool(string Name, string Description);
