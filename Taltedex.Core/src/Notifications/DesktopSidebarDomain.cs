namespace Taltedex.Core.Notifications;

/// <summary>This desktop app's run as seen by the gateway: presence reports carry its id, so
/// the reports of two windows or two runs on one device stay apart.</summary>
public static class DesktopSidebarDomain
{
    /// <summary>A fresh id for each run of the app.</summary>
    public static readonly string HqSessionId = Guid.NewGuid().ToString("N");
}
