using System.Text.Json.Nodes;
using Taltedex.Core.Settings;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The Telegram add-on's reminder, opted into through the gateway's settings: off unless the
/// setting says true.
/// </summary>
internal static class TelegramVersionUpReminderPolicy
{
    public const string ConfigKey = "telegram.version_up_reminder";
    public const string ReminderTitle = "Telegram Add-On Reminder";
    public const string SettingAutomationId = "setting.notifications.telegram-version-up";

    public static bool IsOptedIn(JsonNode doc) =>
        ConfigPath.Get(doc, ConfigKey) is JsonValue v && v.TryGetValue(out bool on) && on;
}
