/*
 * Adapts a GatewaySession to IPagesRest. JSON calls go through SendAsync, and any answer that is
 * not ok becomes a GatewayException carrying its status and body. Uploads and downloads pass
 * straight to the session's file methods. The file also declares an exception whose message
 * reaches the student unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Kanban;

/// <summary>Production IPagesRest backed by a GatewaySession.</summary>
public sealed class GatewaySessionRest : IPagesRest
{
    private readonly GatewaySession session;
    public GatewaySessionRest(GatewaySession session) => this.session = session;

    public async Task<JsonNode?> JsonAsync(
        HttpMethod method,
        string     path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode?  body  = null,
        TimeSpan?  timeout = null,
        CancellationToken ct = default)
    {
        var r = await session.SendAsync(method, path, query, body, timeout, true, ct);
        // The "http" code lets KanbanRest.Reason and IsUnknownRoute read the status and detail.
        // The body is cut to its first 65536 characters, so a 100000-character body keeps 65536.
        if (!r.Ok) throw new GatewayException("http", $"The gateway answered {r.Status}.",
            r.Status, r.Body.Length > 65536 ? r.Body[..65536] : r.Body);
        return r.Json;
    }

    public Task<string> UploadAsync(
        string                             path,
        IEnumerable<KeyValuePair<string, string>>? query,
        string                             contentType,
        string                             bodyFile,
        TimeSpan                           timeout,
        Action<long, long>?                progress = null,
        CancellationToken                  ct       = default)
        => session.UploadFileAsync(path, query, contentType, bodyFile, timeout, progress, ct);

    /// <summary>
    /// No progress callback is passed, so downloads report no progress.
    /// </summary>
    public Task DownloadAsync(
        string                             path,
        IEnumerable<KeyValuePair<string, string>>? query,
        string                             file,
        long                               ceiling,
        CancellationToken                  ct = default)
        => session.DownloadToFileAsync(path, query, file, ceiling, null, ct);
}

/// <summary>A failure whose message is already the student's own words.</summary>
public sealed class PagesMessageException : Exception
{
    /// <summary>
    /// KanbanRest.Reason returns this message as written instead of swapping it for gateway
    /// wording.
    /// </summary>
    public PagesMessageException(string message) : base(message) { }
}
