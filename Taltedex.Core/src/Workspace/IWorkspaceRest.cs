/*
 * REST seam for the workspace: a GET that returns status and body as a named tuple, and a download
 * written to a file.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Taltedex.Core.Workspace;

public interface IWorkspaceRest
{
	Task<(int Status, string Body)> GetAsync(string path,
		IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct);

	Task DownloadToFileAsync(string path, IReadOnlyList<KeyValuePair<string, string>> query,
		string file, long ceiling, CancellationToken ct);
}
