using Taltedex.Core.Composio;
namespace IxdaZo.Features.ConnectApps;

/// <summary>
/// A message for the Connect-apps flow: a title, its text, and whether it reports an error.
/// </summary>
public sealed record ComposioNotice(string Title, string Message, bool IsError);

/// <summary>
/// Local On state for the Composio provider.
/// </summary>
public abstract record ComposioBotState
{
    /// <summary>The provider is meant to be on.</summary>
    public sealed record On : ComposioBotState;

    /// <summary>The provider is off.</summary>
    public sealed record Off : ComposioBotState;

    /// <summary>
    /// A provider call failed. It carries the direction the call meant to turn the switch, and why
    /// it failed.
    /// </summary>
    public sealed record Failed(bool IntendedOn, string Reason) : ComposioBotState;
}

/// <summary>
/// What a connect attempt for an app came to.
/// </summary>
public abstract record ComposioConnectOutcome
{
    /// <summary>The app connected.</summary>
    public sealed record Connected : ComposioConnectOutcome;

    /// <summary>The connection failed; the reason says why.</summary>
    public sealed record Failed(string Reason) : ComposioConnectOutcome;

    /// <summary>The connect flow did not finish.</summary>
    public sealed record Unfinished : ComposioConnectOutcome;

    /// <summary>The app cannot be connected without an app of its own.</summary>
    public sealed record NeedsOwnApp : ComposioConnectOutcome;
}
