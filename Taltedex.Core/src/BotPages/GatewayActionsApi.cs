using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// The bundled bot's start-and-poll actions. A start answers immediately;
/// the caller polls.
/// </summary>
public sealed record GatewayActionStatus(string Name, bool Running, int? ExitCode, IReadOnlyList<string> Lines)
{
    public static GatewayActionStatus From(JsonNode json, string fallbackName)
    {
        // A numeric exit_code is cast to int, and a missing one means no exit yet.
        var exit = J.Num(json, "exit_code") is { } n ? (int)n : (int?)null;
        return new(
            J.Str(json, "name") ?? fallbackName,
            J.Bool(json, "running") ?? exit is null,
            exit,
            [.. (J.Arr(json, "lines") ?? new JsonArray()).Select(PagesRest.PgString).OfType<string>()]);
    }

    /// <summary>The newest non-blank line (the summary the UI shows).</summary>
    public string? LastLine => Lines.LastOrDefault(l => l.Trim().Length > 0);
}

public sealed class GatewayActionsApi(IPagesGateway gw)
{
    /// <summary>Start a gateway restart; returns the action name to poll.</summary>
    public Task<string> RestartAsync(string? profile = null, CancellationToken ct = default) =>
        StartAsync("/api/gateway/restart", PagesRest.ProfileQuery(profile), "gateway-restart", ct);

    /// <summary>Start an action; returns the action name to poll.</summary>
    public async Task<string> StartAsync(
        string path,
        IEnumerable<KeyValuePair<string, string>> query,
        string fallback,
        CancellationToken ct = default)
    {
        var json = await PagesRest.JsonAsync(
            gw, "POST", path, query, timeout: TimeSpan.FromSeconds(30), ct: ct);
        // Only an explicit false fails; a reply without ok counts as started.
        if (J.Bool(json, "ok") == false)
        {
            throw new PagesMessageException(J.Str(json, "message") ?? J.Str(json, "error") ?? "The gateway couldn’t start that.");
        }
        return J.Str(json, "name") ?? fallback;
    }

    public async Task<GatewayActionStatus> StatusAsync(string name, int lines = 200, CancellationToken ct = default) =>
        GatewayActionStatus.From(
            await PagesRest.JsonAsync(
                gw, "GET", $"/api/actions/{PagesRest.Segment(name)}/status",
                [new("lines", lines.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                timeout: TimeSpan.FromSeconds(10), ct: ct),
            name);
}
