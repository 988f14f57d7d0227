using System.Text.Json.Nodes;

namespace Taltedex.Core.Artifacts;

/// <summary>Where the Artifacts log reads from: a bot's recent sessions, one session's messages,
/// and the bytes of a file an artifact names.</summary>
public interface IArtifactSource
{
    /// <summary>The newest sessions of <paramref name="profile"/> (<see cref="ArtifactsStore.All"/>
    /// for every bot), as the session list serves them.</summary>
    Task<JsonNode?> ListSessionsAsync(string profile, int limit, CancellationToken ct = default);

    /// <summary>The session's stored messages, newest page, as the history route serves them.</summary>
    Task<JsonNode?> MessagesAsync(ArtifactSessionRow session, int limit, CancellationToken ct = default);

    /// <summary>The bytes of a file on the gateway's machine, read in the artifact's session.</summary>
    Task<byte[]> FileAsync(ArtifactRecord record, CancellationToken ct = default);

    /// <summary>Saves the artifact's file to <paramref name="file"/> on this computer.</summary>
    Task DownloadAsync(ArtifactRecord record, string file, CancellationToken ct = default);
}
