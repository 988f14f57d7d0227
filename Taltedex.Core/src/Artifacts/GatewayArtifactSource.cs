/*
 * Reads artifacts from the gateway through one signed-in GatewaySession. Session lists and message
 * pages come back as JSON through Read, which throws the gateway's error on a failure status and
 * gives null for a blank body. File bytes are capped at ArtifactFiles.FileLimit. A download
 * streams to disk, except for a data: URL, which is decoded here without asking the gateway.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// The artifact source the app uses: the gateway's session list, its stored history and its file
/// download, through the signed-in <see cref="GatewaySession"/>.
/// </summary>
public sealed class GatewayArtifactSource(GatewaySession session) : IArtifactSource
{
    /// <summary>A history page past this size is not loaded (<see cref="ArtifactSafeLoadException"/>).</summary>
    public const int SafeLoadChars = ArtifactFiles.FileLimit;

    public GatewaySession Session { get; } = session;

    public async Task<JsonNode?> ListSessionsAsync(string profile, int limit, CancellationToken ct = default)
    {
        // Offset 0 with order recent asks for the newest page of up to limit sessions.
        var query = new List<KeyValuePair<string, string>>
        {
            new("limit", limit.ToString(CultureInfo.InvariantCulture)), new("offset", "0"),
            new("order", "recent"), new("profile", profile),
        };
        var answer = await Session.SendAsync(HttpMethod.Get, "/api/profiles/sessions", query,
            timeout: TimeSpan.FromSeconds(30), ct: ct).ConfigureAwait(false);
        return Read(answer);
    }

    public async Task<JsonNode?> MessagesAsync(ArtifactSessionRow row, int limit, CancellationToken ct = default)
    {
        var query = new List<KeyValuePair<string, string>>
        {
            new("limit", limit.ToString(CultureInfo.InvariantCulture)), new("order", "latest"),
        };
        // An empty profile leaves the parameter out rather than sending a blank value.
        if (!string.IsNullOrEmpty(row.Profile)) query.Add(new("profile", row.Profile));
        // The session id is escaped so that a slash or space in it stays within one path segment.
        var answer = await Session.SendAsync(HttpMethod.Get, "/api/sessions/" + Uri.EscapeDataString(row.Id) + "/messages",
            query, timeout: TimeSpan.FromSeconds(60), ct: ct).ConfigureAwait(false);
        // Only a successful body is measured: a failure status still reaches Read, which throws
        // the gateway's own error instead.
        if (answer.Ok && answer.Body.Length > SafeLoadChars) throw new ArtifactSafeLoadException();
        return Read(answer);
    }

    public async Task<byte[]> FileAsync(ArtifactRecord record, CancellationToken ct = default)
    {
        var answer = await Session.SendBytesAsync(HttpMethod.Get, "/api/fs/download", ArtifactFiles.Query(record),
            null, null, TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        // The failure's body is decoded as UTF-8 so that the gateway's message travels with the
        // exception.
        if (!answer.Ok)
            throw new GatewayException("http", $"HTTP {answer.Status}", answer.Status,
                System.Text.Encoding.UTF8.GetString(answer.Body));
        // A body over the limit is refused even though it has already arrived.
        if (answer.Body.Length > ArtifactFiles.FileLimit)
            throw new GatewayException("too-large", ArtifactFiles.TooLargeText);
        return answer.Body;
    }

    public async Task DownloadAsync(ArtifactRecord record, string file, CancellationToken ct = default)
    {
        // The parent folder is made first, so both branches below can write to a path whose folder
        // doesn't exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // An inline picture is already here: only its bytes are written.
        if (record.Value.StartsWith("data:", StringComparison.Ordinal))
        {
            await File.WriteAllBytesAsync(file, ArtifactFiles.DecodeDataUrl(record.Value), ct).ConfigureAwait(false);
            return;
        }
        // The same FileLimit cap as FileAsync applies to the streamed download.
        await Session.DownloadToFileAsync("/api/fs/download", ArtifactFiles.Query(record), file, ArtifactFiles.FileLimit,
            null, ct).ConfigureAwait(false);
    }

    /// <summary>The answer's JSON; a failure status is the gateway's error, a blank body is null.</summary>
    static JsonNode? Read(HttpAnswer answer)
    {
        if (!answer.Ok) throw GatewaySession.HttpError(answer);
        // A whitespace-only body counts as no data, not as malformed JSON.
        if (answer.Body.Trim().Length == 0) return null;
        return answer.Json ?? throw new ArtifactReadException("The gateway sent something that isn't JSON.");
    }
}
