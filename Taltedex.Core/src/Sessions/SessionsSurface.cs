namespace Taltedex.Core.Sessions;

/// <summary>
/// Each collection starts empty rather than null, so a new state can be read at once, and the
/// setters still accept replacements.
/// </summary>
public sealed class SessionsDeviceState
{
    public SessionsViewPrefs View { get; set; } = new();
    public bool ShowBackgroundRuns { get; set; }
    public SessionUnreadState Unread { get; set; } = new();
    public Dictionary<string, List<string>> CollapsedGroups { get; set; } = new();
    public Dictionary<string, bool> Pins { get; set; } = new();
    public Dictionary<string, SessionLatestMessage> Latest { get; set; } = new();
}

/// The newest message of a session: when it was sent, its text and, if known, its role.
public sealed record SessionLatestMessage(double At, string Text, string? Role = null);
