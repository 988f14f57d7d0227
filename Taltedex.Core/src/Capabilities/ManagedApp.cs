namespace Taltedex.Core.Capabilities;

/// <summary>
/// ONE managed app the user can connect & use — a catalog entry joined with
/// the current tenant's <c>connector_connection</c>(s)
/// (<c>iOS/ConnectorModels.swift</c> <c>ManagedApp</c>, which
/// <c>GET /api/integrations-manage?view=consumer</c> ships pre-joined).
/// </summary>
public sealed record ManagedApp(
    /// <summary>The routing key — tools route to an app by this.</summary>
    string Slug,
    string Name,
    string Description,
    string Category,
    string? LogoUrl,
    /// <summary>Published *and* healthy.</summary>
    bool InCatalog,
    /// <summary>An active <c>connector_connection</c> for this slug exists (may be ours or another member's).</summary>
    bool Connected,
    /// <summary>The connection's status, e.g. "active", "pending", "expired", "failed".</summary>
    string? ConnectionStatus,
    string? StatusReason,
    string? AccountLabel,
    string? ConnectedAt,
    /// <summary>Tool names the connection disables — reversible, never a disconnect.</summary>
    IReadOnlyList<string> DisabledTools,
    /// <summary>My <c>connector_toggle</c> is on.</summary>
    bool Enabled,
    /// <summary>The org silenced the app — wins over everything.</summary>
    bool OrgLocked)
{
    /// <summary>This member's own connections (the "yours" section).</summary>
    public IReadOnlyList<ConnectorAccountRow> Accounts { get; init; } = Array.Empty<ConnectorAccountRow>();

    /// <summary>Retired connections, collapsed, for recording.</summary>
    public IReadOnlyList<ConnectorAccountRow> Retired { get; init; } = Array.Empty<ConnectorAccountRow>();

    /// <summary>
    /// The single state the member sees. Two independent things — org policy
    /// and the member's own on/off — precede the connection axis, and the org
    /// always wins (<c>ManagedApp.state</c>).
    /// </summary>
    public ManagedState State
    {
        get
        {
            // Org lock and the member's own toggle are checked before the connection, so a
            // connected app that is switched off shows Off.
            if (OrgLocked || !Enabled) return ManagedState.Off;
            if (!Connected) return ManagedState.Available;
            // A null status counts as "active", so a connection without a status shows as
            // Connected. Matching is exact and case-sensitive, so "Active" or any other unlisted
            // value gives Unknown.
            return (ConnectionStatus ?? "active") switch
            {
                "active" => ManagedState.Connected,
                "pending" => ManagedState.Connecting,
                "failed" => ManagedState.Broken,
                "expired" or "inactive" or "revoked" => ManagedState.Expired,
                _ => ManagedState.Unknown,
            };
        }
    }

    /// <summary>
    /// The one verb offered, per state (<c>ManagedApp.verb</c>).
    /// <c>null</c> on connected (nothing to do) and off-by-org.
    /// </summary>
    public ManagedVerb? Verb
    {
        get
        {
            // Checked before Enabled so an org-locked app never offers Turn Back On, even when the
            // member's toggle is also off.
            if (OrgLocked) return null;
            // Must come before the State switch: State is Off here, and that switch would return
            // null.
            if (!Enabled) return ManagedVerb.TurnBackOn;
            return State switch
            {
                ManagedState.Available => ManagedVerb.Connect,
                ManagedState.Connecting => ManagedVerb.StopWaiting,
                ManagedState.Broken => ManagedVerb.TryAgain,
                ManagedState.Expired => ManagedVerb.Reconnect,
                _ => null,
            };
        }
    }

    /// <summary>
    /// The default arm also catches any verb not listed here, so a new verb needs its own case or
    /// it will read "Turn Back On".
    /// </summary>
    public static string VerbTitle(ManagedVerb verb) => verb switch
    {
        ManagedVerb.Connect => "Connect",
        ManagedVerb.TryAgain => "Try Again",
        ManagedVerb.Reconnect => "Reconnect",
        ManagedVerb.StopWaiting => "Stop Waiting",
        _ => "Turn Back On",
    };

    /// <summary>
    /// The small word under an app's name (
    /// <c>ManagedApp.stateWord</c>) — the "Needs attention" filter matches the
    /// same word.
    /// </summary>
    public string StateWord
    {
        get
        {
            // Org lock gets its own word even though State is Off, so the Off arm below only
            // covers the member's own toggle.
            if (OrgLocked) return "Off by your organisation";
            // For example, one disabled tool gives "Connected · 1 tool off" and three give
            // "Connected · 3 tools off".
            return State switch
            {
                ManagedState.Available => "Available",
                ManagedState.Connected => DisabledTools.Count == 0
                    ? "Connected"
                    : $"Connected · {DisabledTools.Count} tool{(DisabledTools.Count == 1 ? "" : "s")} off",
                ManagedState.Connecting => "Connecting",
                ManagedState.Broken => "Couldn’t connect",
                ManagedState.Expired => "Access expired",
                ManagedState.Off => "Off for you",
                _ => "State unknown",
            };
        }
    }

    /// <summary>The plain-language line for an unhappy card (<c>ManagedApp.reason</c>).</summary>
    public string? Reason => State switch
    {
        ManagedState.Connecting => "Finish the sign-in in your browser.",
        ManagedState.Broken or ManagedState.Expired => StatusReason ?? "Reconnect to keep this app working.",
        _ => null,
    };

    // --- Filter predicates (ManagedApp) ------------------------------

    public bool NeedsAttention => State == ManagedState.Broken || State == ManagedState.Expired;

    /// <summary>Connected with tools off *is* mine (the partial state).</summary>
    public bool IsMine => Connected || !Enabled;

    /// <summary>
    /// The semantic colour the member sees for this app's state. "Connecting"
    /// is a transient warning the connect flow reports by passing
    /// <paramref name="connecting"/>.
    /// </summary>
    public ConnectorTone Tone(bool connecting = false)
    {
        // The connect flow's flag overrides every state, including Off and Broken.
        if (connecting) return ConnectorTone.Warn;
        return State switch
        {
            ManagedState.Connected => ConnectorTone.Good,
            ManagedState.Broken => ConnectorTone.Bad,
            ManagedState.Connecting or ManagedState.Expired => ConnectorTone.Warn,
            _ => ConnectorTone.Quiet,
        };
    }

    /// <summary>Name, slug, description, category — the search box's haystack (<c>ManagedApp.matches</c>).</summary>
    public bool Matches(string query)
    {
        // The query must not be null. An empty or whitespace-only query matches every app.
        string q = query.Trim();
        return q.Length == 0
            || new[] { Name, Slug, Description, Category }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase));
    }
}
