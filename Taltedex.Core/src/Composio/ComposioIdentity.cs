namespace Taltedex.Core.Composio;

/// <summary>
/// Who this install is signed in as, for naming the Composio account.
/// </summary>
/// <param name="Email">The signed-in address.</param>
/// <param name="Name">A display name, if known.</param>
public sealed record ComposioIdentity(string Email, string Name = "");
