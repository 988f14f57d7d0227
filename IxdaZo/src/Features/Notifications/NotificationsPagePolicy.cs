namespace IxdaZo.Features.Notifications;

/// <summary>What the Notifications settings page says about itself.</summary>
public static class NotificationsPagePolicy
{
    public const string PageDescription =
        "What makes a sound or a banner when a bot needs you. Quiet happenings only mark the taskbar; reminders ring only when you turn them on.";
}
