namespace Taltedex.Core.Insights;

/// What <see cref="TaltedexUpdate.Cancel" /> gives back.
public sealed record TaltedexUpdateCancelResult(bool Cancelled, bool PendingExit);
