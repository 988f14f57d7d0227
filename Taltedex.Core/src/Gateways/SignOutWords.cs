namespace Taltedex.Core.Gateways;

/// <summary>
/// What signing out and removing a gateway say, named once beside <see cref="GatewaySwitchWords"/>.
/// </summary>
public static class SignOutWords
{
    /// <summary>The sign-out alert for the gateway in use; <paramref name="other"/> is a saved one
    /// the app moves to afterwards, null when none is left.</summary>
    public static (string title, string message) SignOut(string current, string? other) =>
        ($"Sign Out of {current}?",
         other is null
             ? "Chats and settings saved on this PC for this gateway are removed. Everything on the gateway stays."
             : $"Chats and settings saved on this PC for this gateway are removed. Everything on the gateway stays. IxdaZo moves to {other}.");

    /// <summary>The body of the alert that removes a saved gateway.</summary>
    public static string Remove(string account) =>
        $"{account} is signed out of this gateway on this PC, and what this PC saved for it is removed. Everything on the gateway stays.";
}
