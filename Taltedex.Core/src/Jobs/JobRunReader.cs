namespace Taltedex.Core.Jobs;

/// <summary>
/// Loads run documents for the pushed reader. Leaving the reader cancels every load still out, so
/// a slow document never lands in a view that is gone; a document loads with its result first.
/// </summary>
public sealed class JobRunReader(GatewayJobRunDocumentSource source)
{
    private readonly GatewayJobRunDocumentSource _source = source;
    private CancellationTokenSource _open = new();

    public Opened Open(JobRunDocument document) => new(this, document, _open.Token);

    public void Leave()
    {
        var old = Interlocked.Exchange(ref _open, new CancellationTokenSource());
        old.Cancel();
        old.Dispose();
    }

    /// <summary>One opened document; <see cref="LoadAsync"/> may run again for a reload.</summary>
    public sealed class Opened(JobRunReader reader, JobRunDocument document, CancellationToken left)
    {
        public JobRunDocument Document => document;

        public async Task<string> LoadAsync(CancellationToken ct)
        {
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, left);
            var text = await reader._source.TextAsync(document, both.Token).ConfigureAwait(false);
            return JobWords.RunDocumentFirst(text);
        }
    }
}
