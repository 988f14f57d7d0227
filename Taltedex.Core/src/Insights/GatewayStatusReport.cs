using System.Text.Json.Nodes;

// Shared explanation of the gateway's own status check: what it reports and how each chat
// platform behind it is doing -- so every view that shows it agrees.

namespace Taltedex.Core.Insights;

/// <summary>
/// The gateway's status: its version, whether it's running, its active sessions, and each
/// chat platform behind it.
/// </summary>
public sealed record GatewayStatusReport
{
    /// <summary>
    /// Parse stores an empty version as null, so VersionWords shows an em dash rather than a bare
    /// "Taltedex ".
    /// </summary>
    public string? Version { get; init; }

    public string? ReleaseDate { get; init; }

    /// <summary>
    /// Null means the gateway didn't report it; StatusSummary treats only an explicit false as
    /// stopped.
    /// </summary>
    public bool? GatewayRunning { get; init; }

    public string? GatewayState { get; init; }

    public long? ActiveSessions { get; init; }

    /// <summary>
    /// Never null: stays empty when the payload has no platform map.
    /// </summary>
    public IReadOnlyList<Platform> Platforms { get; init; } = Array.Empty<Platform>();

    /// <summary>
    /// A payload without the flag reads as true, matching Parse.
    /// </summary>
    public bool CanUpdate { get; init; } = true;

    /// <summary>
    /// Turns the parsed status JSON into a report. Tolerant of the payload's variations: a
    /// platform entry that's an object <c>{ "state": "connected", "error_message": … }</c>,
    /// or one truncated to a bare state string.
    /// </summary>
    public static GatewayStatusReport Parse(JsonNode? json)
    {
        var platforms = new List<Platform>();
        if (J.Obj(json, "gateway_platforms") is { } map)
        {
            var seen = new HashSet<string>();
            foreach (var (key, value) in map)
            {
                // Empty keys are dropped, and for a repeated key only the first entry is kept.
                if (key.Length == 0 || !seen.Add(key)) continue;
                // An object entry's error is its "error_message"; an empty one means there's
                // nothing to show.
                var error = J.Str(value, "error_message");
                // Dropping an empty message matters because IsDown treats any non-null Error as a
                // failure, even when the state says connected.
                error = error is { Length: > 0 } ? error : null;
                // The fallback chain guarantees a non-null State. A platform with nothing usable
                // gets "unknown", which StateWords shows as an em dash.
                platforms.Add(new Platform(key, J.Str(value, "state") ?? J.AsString(value) ?? "unknown", error));
            }
        }
        // Sorted by display name, not id, so the list and the "can't connect" names in
        // StatusSummary appear in the order users read them.
        platforms.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        // An older gateway's payload simply lacks the update flag -- a missing one reads as true.
        return new GatewayStatusReport
        {
            Version = J.Str(json, "version") is { Length: > 0 } version ? version : null,
            ReleaseDate = J.Str(json, "release_date"),
            GatewayRunning = (J.Get(json, "gateway_running") as JsonValue)?.TryGetValue<bool>(out var running) == true ? running : null,
            GatewayState = (J.Get(json, "gateway_state") as JsonValue)?.TryGetValue<string>(out var state) == true ? state : null,
            ActiveSessions = J.Int(json, "active_sessions"),
            CanUpdate = (J.Get(json, "can_update_taltedex") as JsonValue)?.TryGetValue<bool>(out var canUpdate) == true ? canUpdate : true,
            Platforms = platforms,
        };
    }

    /// <summary>"Taltedex 1.4.2", or an em dash where the gateway didn't say.</summary>
    public string VersionWords => Version is { } v ? "Taltedex " + v : "—";

    /// <summary>"Running", "Stopped", or an em dash where the gateway didn't say.</summary>
    public string GatewayWords => GatewayRunning switch
    {
        true => "Running",
        false => "Stopped",
        null => "—",
    };

    /// <summary>The active session count, or an em dash where the gateway didn't say.</summary>
    public string SessionsWords => ActiveSessions?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Keys must be lowercase because PlatformName lowercases the id before looking it up. Ids not
    /// listed here are tidied instead, e.g. "google_chat" becomes "Google Chat".
    /// </summary>
    static readonly Dictionary<string, string> Known = new()
    {
        ["whatsapp"] = "WhatsApp", ["imessage"] = "iMessage", ["sms"] = "SMS", ["api_server"] = "API Server",
        ["homeassistant"] = "Home Assistant", ["dingtalk"] = "DingTalk", ["wecom"] = "WeCom",
        ["bluebubbles"] = "BlueBubbles", ["qqbot"] = "QQ Bot",
    };

    /// <summary>
    /// A gateway platform's display name (WhatsApp for "whatsapp"); any other id is tidied --
    /// its underscores and hyphens spelled as spaces, each word capitalised.
    /// </summary>
    public static string PlatformName(string id) =>
        Known.TryGetValue(id.ToLowerInvariant(), out var known) ? known
        : string.Join(" ", id.Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w[..1].ToUpperInvariant() + w[1..]));

    /// <summary>"connected" ⇒ "Connected"; retries read as "Connecting…".</summary>
    public static string StateWords(string state) => state.ToLowerInvariant() switch
    {
        "connected" or "running" or "ready" or "ok" => "Connected",
        "connecting" or "starting" or "retrying" or "reconnecting" => "Connecting…",
        "stopped" or "disabled" or "disconnected" => "Disconnected",
        "crashed" or "error" or "fatal" or "failed" => "Error",
        "unknown" or "" => "—",
        _ => state[..1].ToUpperInvariant() + state[1..].Replace('_', ' '),
    };

    /// <summary>One messaging platform as the gateway sees it.</summary>
    public sealed record Platform(string Id, string State, string? Error)
    {
        /// <summary>The display name -- WhatsApp for "whatsapp", a tidied one otherwise.</summary>
        public string Name => PlatformName(Id);

        /// <summary>"Connected", "Error", …</summary>
        public string Words => StateWords(State);

        /// <summary>Whether this platform is connected and running.</summary>
        public bool IsUp => State.ToLowerInvariant() is "connected" or "running" or "ready" or "ok";

        /// <summary>Whether this platform has errored out or reported a failure.</summary>
        public bool IsDown =>
            State.ToLowerInvariant() is "error" or "fatal" or "failed" or "crashed" || Error is not null;
    }
}
