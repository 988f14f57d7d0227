namespace IxdaZo.Features.Settings;

/// <summary>The words of the release check that comes with the Telegram add-on reminder.</summary>
internal static class PluginUpdateReminderPolicy
{
    public const string ReminderTitle = "Release Check";
    public const string Description = "Before the add-on reminds anyone, the release it points at is checked on the computer running Taltedex.";
    public const string ReminderGlyph = "\uE895";
    public const string ToggleAutomationId = "setting.notifications.release-check";
}
