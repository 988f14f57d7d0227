/*
 * Wraps the Proactivity plugin's status, settings and check-in routes on a GatewaySession. Each
 * call sends an optional profile query pair and passes the response through GatewaySession.Require
 * before parsing. The static helpers support the caller's error path. They detect a 404 route,
 * decide whether the plugin is missing or only needs a restart, and turn exceptions into
 * user-facing text.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>Talks to the <b>Proactivity</b> plugin’s HTTP surface.</summary>
public sealed class ProactivityBetaApi(GatewaySession session)
{
    /// <summary><c>profile</c> query pair, or empty for <c>default</c>.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ProfileQuery(string? profile)
    {
        // Trims the name and sends a pair only for a real profile: " team " becomes profile=team,
        // while null, blank or "default" send nothing.
        string name = profile?.Trim() ?? "";
        return name.Length == 0 || name == "default"
            ? Array.Empty<KeyValuePair<string, string>>()
            : new[] { new KeyValuePair<string, string>("profile", name) };
    }

    public async Task<ProactivityStatus> StatusAsync(string profile = "default", CancellationToken ct = default)
    {
        var response = await session.SendAsync(
            HttpMethod.Get,
            "/api/plugins/ixdazo-proactive/status",
            ProfileQuery(profile),
            ct: ct);
        return ProactivityStatus.Parse(GatewaySession.Require(response));
    }

    /// <summary>Sends <c>PATCH /settings</c> then returns fresh status.</summary>
    public async Task<ProactivityStatus> UpdateSettingsAsync(
        JsonObject fields,
        string profile = "default",
        CancellationToken ct = default)
    {
        // Sends a deep copy, so the caller's fields object itself is never handed to the session.
        var response = await session.SendAsync(
            HttpMethod.Patch,
            "/api/plugins/ixdazo-proactive/settings",
            ProfileQuery(profile),
            fields.DeepClone(),
            ct: ct);
        // A reply carrying a "status" object is parsed directly; otherwise a second GET to the
        // status route fetches the saved state.
        var saved = J.Obj(GatewaySession.Require(response), "status");
        return saved is not null
            ? ProactivityStatus.Parse(saved)
            : await StatusAsync(profile, ct);
    }

    public async Task<CheckInResult> CheckInAsync(string profile = "default", CancellationToken ct = default)
    {
        var body = new JsonObject { ["slot"] = "manual" };
        var response = await session.SendAsync(
            HttpMethod.Post,
            "/api/plugins/ixdazo-proactive/checkin",
            ProfileQuery(profile),
            body,
            ct: ct);
        return CheckInResult.Parse(GatewaySession.Require(response));
    }

    /// <summary>
    /// Only an "http" GatewayException with status 404 counts; a 500 or any non-gateway exception
    /// returns false.
    /// </summary>
    public static bool IsRouteMissing(Exception error)
        => error is GatewayException { Code: "http", Status: 404 };

    /// <summary>
    /// The route is absent but the plugin is listed, so its routes are not loaded yet. A null or
    /// non-matching list means NotInstalled.
    /// </summary>
    public static ProactivityMissingState ClassifyMissingRoute(
        IReadOnlyList<PluginInfo>? installedPlugins)
    {
        if (installedPlugins?.Any(IsProactivityPlugin) == true)
            return ProactivityMissingState.NeedsRestart;
        return ProactivityMissingState.NotInstalled;
    }

    public static bool IsProactivityPlugin(PluginInfo plugin)
        => plugin.Name == "ixdazo-proactive" ||
           plugin.CatalogName == "ixdazo-proactive";

    /// <summary>
    /// Wording is chosen in this order for "http" gateway errors: the body's detail, error or
    /// message field, then a busy message for 409, then the bare status code. Any other exception
    /// uses its Message, or the fallback when that is blank.
    /// </summary>
    public static string ErrorWords(Exception error, string fallback = "Couldn’t reach Taltedex.")
    {
        if (error is GatewayException gwe && gwe.Code == "http")
        {
            // A body that is not a JSON object skips straight to the status-based wording.
            if (!string.IsNullOrEmpty(gwe.Body) &&
                J.Parse(gwe.Body) is JsonObject edge)
            {
                var detail = J.Text(edge, "detail") ?? J.Text(edge, "error") ?? J.Text(edge, "message");
                if (!string.IsNullOrEmpty(detail)) return detail;
            }
            if (gwe.Status == 409)
                return "The chat is busy right now. Try again in a moment.";
            return $"Taltedex answered HTTP {gwe.Status}.";
        }
        return string.IsNullOrWhiteSpace(error.Message) ? fallback : error.Message;
    }

    public static string RestartPrompt(string botName)
        => $"Please restart Taltedex so the {"Proactivity (Beta)"} ({"ixdazo-proactive"}) " +
           $"plugin web routes finish loading for {botName}.";
}
