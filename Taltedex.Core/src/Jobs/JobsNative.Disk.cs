/*
 * An asynchronous source that returns raw bytes for a path and profile.
 */
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Jobs;

public interface IJobRunDocumentSource
{
    Task<byte[]> ReadAsync(string path, string profile, CancellationToken ct);
}
