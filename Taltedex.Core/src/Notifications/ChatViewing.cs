/*
 * Declares the choices behind desktop notification badges: whether a toast fires given the chat on
 * screen, how far a clear reaches, and what the web layer does with a badge once focus and
 * visibility are known.
 */
namespace Taltedex.Core.Notifications;

/// <summary>How the desktop's own tray/shortcut notification interacts with the chat being viewed.</summary>
public enum DesktopPresenceMode
{
    /// <summary>Notifications that arrive while you're actively looking at the chat they're
    /// about don't fire a desktop notification. The old behavior.</summary>
    CurrentChat,
    /// <summary>Every notification fires a desktop notification, regardless of which chat is open.</summary>
    AllChats,
    /// <summary>No desktop notifications at all.</summary>
    Off
}

/// <summary>How far a notification clear reaches.</summary>
public enum NotificationClearScope
{
    /// <summary>
    /// Limits the clear to notifications of a single session.
    /// </summary>
    Session,
    /// <summary>
    /// Widens the clear to every notification on the account, not only those of one session.
    /// </summary>
    Account
}

/// <summary>What the web layer should do with a badge once focus + visibility are known.</summary>
public enum ViewingStepKind
{
    /// <summary>Nothing happened, nothing to report.</summary>
    Nothing,
    /// <summary>A badge newly appeared and a toast should fire (unless already acked).</summary>
    Report,
    /// <summary>The badge ledger went empty -- hide the count pill and clear the acked-id replay guard.</summary>
    Clear
}
