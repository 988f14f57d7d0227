namespace Taltedex.Core.Coding;

using Taltedex.Core.Sessions;

/// <summary>The pipeline's lookups over the Coding store's cache.</summary>
public static class CodingPipelineEngine
{
    /// <summary>The PR status a session shows: the store's cached one under its
    /// "profile:sessionId" key (the form <see cref="CodingStore"/> files them under), else the one
    /// the session row carried.</summary>
    public static SessionPRStatus? ResolvePR(SessionSummary session, IReadOnlyDictionary<string, SessionPRStatus>? prBySessionKey)
        => prBySessionKey is not null && prBySessionKey.TryGetValue($"{session.Profile}:{session.Id}", out var cached)
            ? cached
            : session.PullRequest;
}
