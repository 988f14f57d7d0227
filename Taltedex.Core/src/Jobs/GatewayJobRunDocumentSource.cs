using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>Reads run documents from the gateway's file download, in the run's profile.</summary>
public sealed class GatewayJobRunDocumentSource(GatewaySession session)
{
    private readonly JobsApi _api = new(session);

    public Task<string> TextAsync(JobRunDocument document, CancellationToken ct) =>
        _api.DownloadTextAsync(document.Path, document.Profile, ct);
}
