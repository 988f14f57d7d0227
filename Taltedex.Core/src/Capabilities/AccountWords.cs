namespace Taltedex.Core.Capabilities;

/// <summary>
/// The words every shell offered an account will share, so naming an account, renaming one and pulling one out
/// read the same whichever app shows them. Product copy, not provider text.
/// </summary>
public static class AccountWords
{
    /// <summary>What an account can be called reads while the person is being asked.</summary>
    public const string AliasHint = "Lowercase letters, numbers and dashes, up to 32. For example work or home.";

    /// <summary>Shown when a chosen name is not one an account can be given.</summary>
    public const string AliasInvalid = "Use lowercase letters, numbers and dashes, starting with a letter or number.";

    /// <summary>Shown when the chosen name already names another of the connector's accounts.</summary>
    public const string AliasTaken = "That name is already used.";

    /// <summary>Shown when a rename reports the account is gone — something else removed it while the dialog was open.</summary>
    public const string RenameGone = "That account is no longer there. It was removed or replaced by a reconnect.";

    /// <summary>
    /// The consequence in plain words — what Taltedex does afterwards.
    /// </summary>
    public const string RemoveBody = "Taltedex stops acting as this account. Your other accounts stay connected.";

    /// <summary>The question asked before an account is removed, naming the account and the app it belongs to.</summary>
    public static string RemoveTitle(string app, string name) => $"Remove the {name} {app} account?";
}
