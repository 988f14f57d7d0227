namespace Taltedex.Core.Capabilities;

/// Whether the managed apps can be used.
/// 
/// "No" is not always what it looks like: it isn't Taltedex Desktop's, someone else's
/// server answered, or Taltedex is too old to ask. Treating those as "the user has no
/// apps" would have us offering to connect things over an API that is not there.
/// 
public abstract record ManagedPhase
{
    /// Not asked yet.
    public sealed record Loading : ManagedPhase;

    /// Signed out, or the account won't talk. Reconnecting needs of us.
    public sealed record SignedOut : ManagedPhase;

    /// Reached no copy of Taltedex that takes apps at all. There is nothing to offer here.
    public sealed record Unavailable : ManagedPhase;

    /// The copy we reached speaks a connectors API from before what this build parses. Carrying on would guess.
    public sealed record TooOld : ManagedPhase;

    /// <summary>
    /// The list could not be read for any other reason. This is only set while the phase is not yet
    /// Ready, so a failed reload keeps a Ready view.
    /// </summary>
    public sealed record Failed(string Reason) : ManagedPhase;

    /// <summary>
    /// The list came back and did not say unavailable. The catalogue, accounts and policy may still
    /// be stale or missing.
    /// </summary>
    public sealed record Ready : ManagedPhase;
}
