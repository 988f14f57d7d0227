namespace Taltedex.Core.Coding;

/// <summary>Why a PR state reads unknown.</summary>
public enum SessionPRUnknownReason
{
    /// <summary>The add-on is still looking.</summary>
    Checking,
    /// <summary>GitHub couldn't be reached.</summary>
    Unavailable,
    /// <summary>The add-on is too old to check.</summary>
    Unsupported,
    /// <summary>The chat's branch isn't linked to a repository.</summary>
    Unmatched,
    /// <summary>The gateway has no PR-status route.</summary>
    FeatureUnavailable,
    /// <summary>The gateway couldn't be reached.</summary>
    Unreachable,
}
