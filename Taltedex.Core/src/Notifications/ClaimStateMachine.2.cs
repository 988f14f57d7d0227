namespace Taltedex.Core.Notifications;

/// <summary>How much of the fleet a clear targets.</summary>
public enum NotificationClearScope { Session, Account }
