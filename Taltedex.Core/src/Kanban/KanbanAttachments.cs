/*
 * The REST surface for task attachments (JSON calls, file uploads and file downloads), plus enums
 * for how an attachment attempt ends and where its file comes from. Uploads read from a file path,
 * and downloads write to one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

public interface IPagesRest
{
    /// <summary>
    /// Only method and path are required; query, body, timeout and token all default, so a call may
    /// pass just the first two.
    /// </summary>
    System.Threading.Tasks.Task<JsonNode> JsonAsync(
        HttpMethod method,
        string path,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> query = null,
        JsonNode body = null,
        TimeSpan? timeout = null,
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Sends a file from disk rather than a stream and returns a string. The optional callback
    /// takes two long values.
    /// </summary>
    System.Threading.Tasks.Task<string> UploadAsync(
        string path,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> query,
        string contentType,
        string bodyFile,
        TimeSpan timeout,
        Action<long, long> progress = null,
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Returns no data; the response goes to the named file, with a long ceiling passed alongside.
    /// </summary>
    System.Threading.Tasks.Task DownloadAsync(
        string path,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> query,
        string file,
        long ceiling,
        System.Threading.CancellationToken ct = default);
}

/// <summary>
/// Uploaded is zero, so an unset outcome reads as a success rather than Failed.
/// </summary>
public enum KanbanAttachmentOutcome
{
    Uploaded,
    Failed,
    Cancelled,
    Busy,
    NoTask,
    ReadOnly,
    Offline,
    ContextChanged
}

public enum KanbanAttachmentSource
{
    PhotoLibrary,
    File
}
