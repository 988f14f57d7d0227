namespace Taltedex.Core.Artifacts;

/// <summary>The reads behind the Artifacts log: a session's artifacts, and an image's bytes.</summary>
public static class ArtifactReads
{
    /// <summary>The artifacts one session's stored messages hold. A long session
    /// (<see cref="ArtifactIndex.LongSession"/> messages or more) is read whole, a shorter one
    /// up to that many messages.</summary>
    public static async Task<List<ArtifactRecord>> SessionAsync(IArtifactSource source, ArtifactSessionRow session, CancellationToken ct = default)
    {
        var limit = (int)Math.Max(ArtifactIndex.LongSession, Math.Min(session.MessageCount ?? 0, int.MaxValue));
        var body = await source.MessagesAsync(session, limit, ct).ConfigureAwait(false);
        var rows = J.Arr(body!, "messages") ?? body as System.Text.Json.Nodes.JsonArray ?? [];
        return ArtifactCollector.Collect(rows, session);
    }

    /// <summary>An image's bytes: a <c>data:</c> URL decodes here, a file is read from the
    /// gateway's machine, and a picture on another site is not fetched by the app.</summary>
    public static async Task<byte[]> ImageAsync(IArtifactSource source, ArtifactRecord record, CancellationToken ct = default)
    {
        if (record.Value.StartsWith("data:", StringComparison.Ordinal)) return ArtifactFiles.DecodeDataUrl(record.Value);
        if (ArtifactFiles.IsHosted(record)) throw new RemoteImageRefusedException("hosted on another site");
        return await source.FileAsync(record, ct).ConfigureAwait(false);
    }
}
