namespace Taltedex.Core.Insights;

/// What <see cref="TaltedexUpdate.Start" /> gives back, so the UI can
/// narrate instead of guess what the button did.
public sealed record TaltedexUpdateStartResult(
    string Name,
    string ActionId,
    bool AlreadyRunning,
    bool Forced
);
