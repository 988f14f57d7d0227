using System.Text.Json.Nodes;
using Taltedex.Core.Settings;

namespace IxdaZo.Features.Notifications;

/// <summary>
/// The two quiet happenings the gateway can tell this app about, kept in the gateway's settings so
/// every device follows the same choice: a bot that went quiet, and a reply that finished while
/// several bots were working. Both are off unless the setting says true.
/// </summary>
public static class CompactNotificationPreferences
{
    public const string OfflineKey = "notifications.quiet_offline";
    public const string CompletionKey = "notifications.quiet_completion";

    public static (bool Offline, bool Completion) Read(JsonNode doc) =>
        (Flag(ConfigPath.Get(doc, OfflineKey)), Flag(ConfigPath.Get(doc, CompletionKey)));

    private static bool Flag(JsonNode? node) => node is JsonValue v && v.TryGetValue(out bool on) && on;
}
