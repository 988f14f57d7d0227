using Taltedex.Core.Auth;

namespace Taltedex.Core.Gateways;

/// <summary>
/// Thrown when a gateway cannot be switched to without signing in
/// again, so there is nothing to do but ask the user to log in.
/// </summary>
public sealed class GatewayNeedsSignInException(StoredAccount account)
    : Exception("Sign in to this gateway again to switch to it.")
{
    /// <summary>
    /// This is the account whose sign-in has to be redone before the switch can happen.
    /// </summary>
    public StoredAccount Account { get; } = account;
}
