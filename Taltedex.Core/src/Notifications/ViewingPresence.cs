/*
 * Decides what this desktop tells the gateway about the chat it is showing, and builds the
 * per-device route and websocket address for that report. Shown filters the open chat through
 * mode, activity and idle time. Step then yields Report with the shown chat on every tick, not
 * only when the chat changes; Clear when nothing is shown but a report is outstanding; and
 * otherwise the default, Nothing with no chat.
 */
namespace Taltedex.Core.Notifications;

/// <summary>One chat being viewed: its session and the profile owning the gateway behind it.</summary>
public sealed record ViewingChat(string Session, string Profile);

// ViewingStepKind stands in ChatViewing.cs; the identical repeat that stood here is left out (ViewingPresence.2.cs).

/// <summary>What one evaluation tick should do about the shown chat.</summary>
public readonly record struct ViewingStep(ViewingStepKind Kind, ViewingChat Chat = null);

/// <summary>The per-device viewing rules: report lifetimes, the heartbeat cadence, the
/// desktop idle cutoff and the websocket route.</summary>
public static class ViewingRules
{
    /// <summary>A report is good for 45 seconds.</summary>
    public const double TtlSeconds = 45;

    /// <summary>A websocket report lasts a minute, because its heartbeat
    /// (BeatSeconds) is what keeps it alive.</summary>
    public const double WsTtlSeconds = 60;

    /// <summary>The client's heartbeat cadence.</summary>
    public const double BeatSeconds = 20;

    /// <summary>The host counts as away once no local activity has been seen for
    /// this long.</summary>
    public const double DesktopIdleSeconds = 120;

    /// <summary>The "*"/"*" target used when all-chats mode needs one.</summary>
    public static readonly ViewingChat AllChatsTarget = new("*", "*");

    /// <summary>The chat this desktop should report as shown, or null when nothing
    /// should be reported (presence off, inactive, idle, or no complete chat).</summary>
    public static ViewingChat Shown(bool active, ViewingChat chat, DesktopPresenceMode mode, double? idleSeconds)
    {
        // Checks run in order: off or inactive first, then idle, then mode; an unknown idle time
        // never counts as idle, and exactly 120 seconds still reports.
        if (mode == DesktopPresenceMode.Off || !active) return null;
        if (idleSeconds is { } idle && idle > DesktopIdleSeconds) return null;
        if (mode == DesktopPresenceMode.AllChats) return AllChatsTarget;
        // Both session and profile must be non-empty; a null chat, or either part null, fails the
        // pattern and nothing is reported.
        if (chat is { Session.Length: > 0, Profile.Length: > 0 }) return chat;
        return null;
    }

    /// <summary>The one-tick decision given what this client knows is shown now and what
    /// it last reported: a shown chat is reported, no shown chat with an outstanding
    /// report clears it, anything else is in sync.</summary>
    public static ViewingStep Step(ViewingChat shown, ViewingChat reported) =>
        shown is not null ? new ViewingStep(ViewingStepKind.Report, shown)
        : reported is not null ? new ViewingStep(ViewingStepKind.Clear)
        : default;

    /// <summary>The report sent over the socket or posted to <see cref="ViewingRoute"/>: the
    /// shown chat, how long the report holds, and which desktop session sent it. The clear
    /// is the same object with active false.</summary>
    public static System.Text.Json.Nodes.JsonObject ViewingBody(ViewingChat chat, string desktopSession) => new()
    {
        ["active"] = true,
        ["session"] = chat.Session,
        ["profile"] = chat.Profile,
        ["ttl"] = TtlSeconds,
        ["desktop"] = desktopSession,
    };

    /// <summary>The per-device viewing route; <see cref="ViewingSocketUri"/> is its
    /// websocket twin.</summary>
    public static string ViewingRoute(string deviceId)
        => "/api/plugins/ixdazo-push/viewing/" + Uri.EscapeDataString(deviceId);

    /// <summary>The websocket presence channel's URI: <see cref="ViewingRoute"/> appended
    /// under the gateway's base path, with an optional ?ticket= query. Null when no base
    /// or device id is known, or the scheme has no websocket twin.</summary>
    public static Uri ViewingSocketUri(Uri gatewayBase, string deviceId, string basePath = null, string ticket = null)
    {
        if (gatewayBase is null || string.IsNullOrWhiteSpace(deviceId)) return null;
        // Only http and https have websocket counterparts, mapped to ws and wss; any other scheme
        // returns null.
        var scheme = gatewayBase.Scheme.ToLowerInvariant() switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => null,
        };
        if (scheme is null) return null;
        var path = basePath ?? gatewayBase.AbsolutePath;
        // An explicit basePath overrides the gateway's own path; a trailing slash is dropped, and
        // "/" or empty adds no prefix. Example: an https base with path "/gw/" gives a wss URI
        // whose path begins "/gw/api/plugins/".
        var prefix = string.IsNullOrEmpty(path) || path == "/" ? "" : path.TrimEnd('/');
        // Authority keeps any explicit port, and the route escapes the device id so characters
        // such as "/" cannot add path segments.
        var url = $"{scheme}://{gatewayBase.Authority}{prefix}{ViewingRoute(deviceId)}";
        // The ticket is escaped too, so it travels as a single query value.
        if (!string.IsNullOrEmpty(ticket)) url += "?ticket=" + Uri.EscapeDataString(ticket);
        return new Uri(url);
    }
}
