using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>
/// The agent's own REST surface, read as raw JSON through the owning <see cref="GatewaySession"/>.
/// </summary>
public sealed class CommandCenterApi
{
    public CommandCenterApi(GatewaySession session) => Session = session;

    public GatewaySession Session { get; }

    /// <summary>
    /// Each access builds a new actions wrapper over the same session.
    /// </summary>
    public GatewayActionsApi Actions => new(Session);

    /// <summary>Reads <c>/api/status</c>.</summary>
    public async Task<GatewayStatusReport> StatusAsync(CancellationToken ct = default) =>
        GatewayStatusReport.Parse(await Session.GetJsonAsync("/api/status", timeout: TimeSpan.FromSeconds(20), ct: ct));

    /// <summary>The logs tab's query: the agent log, newest <paramref name="lines"/>, the picked level.</summary>
    public static List<KeyValuePair<string, string>> LogsQuery(LogLevelFilter level, int lines = 200)
    {
        // File and line count are always sent. Lines go out in invariant digits.
        var query = new List<KeyValuePair<string, string>>
        {
            new("file", "agent"),
            new("lines", lines.ToString(CultureInfo.InvariantCulture)),
        };
        // The level is added only when LogLevels.Query yields a value for the filter. Otherwise
        // the parameter is left out.
        if (LogLevels.Query(level) is { } q) query.Add(new("level", q));
        return query;
    }

    /// <summary>
    /// Timeouts differ per endpoint: status 20s, logs and usage 30s, update check 45s.
    /// </summary>
    public async Task<List<string>> LogsAsync(LogLevelFilter level, int lines = 200, CancellationToken ct = default) =>
        LogLines.Parse(await Session.GetJsonAsync(
            "/api/logs",
            LogsQuery(level, lines),
            timeout: TimeSpan.FromSeconds(30),
            ct
        ));

    /// <summary>
    /// Token usage for the trailing <paramref name="days"/> days.
    /// </summary>
    public async Task<UsageReport> UsageAsync(int days, CancellationToken ct = default)
    {
        // Days are formatted with the invariant culture so the query always carries plain ASCII
        // digits.
        var json = await Session.GetJsonAsync(
            "/api/analytics/usage",
            new[] { new KeyValuePair<string, string>("days", days.ToString(CultureInfo.InvariantCulture)) },
            timeout: TimeSpan.FromSeconds(30),
            ct
        );
        // A reply that is not a JSON object is rejected before parsing. That includes an array, a
        // scalar, or null from an empty body. UsageReport.Parse therefore only ever sees an
        // object.
        if (json is not JsonObject) throw InsightsWire.Unreadable(json);
        return UsageReport.Parse(json, days);
    }

    /// <summary>
    /// <c>/api/taltedex/update/check</c>; <paramref name="force"/> adds <c>force=true</c> to the query.
    /// </summary>
    public async Task<TaltedexUpdateCheck> UpdateCheckAsync(bool force = false, CancellationToken ct = default) =>
        TaltedexUpdateCheck.Parse(await Session.GetJsonAsync(
            "/api/taltedex/update/check",
            force ? new[] { new KeyValuePair<string, string>("force", "true") } : null,
            timeout: TimeSpan.FromSeconds(45),
            ct
        ));
}
