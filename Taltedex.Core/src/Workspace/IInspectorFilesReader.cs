/*
 * Declares the reader a workspace file inspector uses to list a directory, read a file as text and
 * download an entry, each call cancellable.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Workspace;

public interface IInspectorFilesReader
{
	Task<List<WorkspaceEntry>> ListAsync(string directory, CancellationToken ct);
	Task<WorkspaceFileText> ReadTextAsync(string path, CancellationToken ct);
	Task<string> DownloadAsync(WorkspaceEntry entry, CancellationToken ct);
}
