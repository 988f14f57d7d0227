using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Attachments;

/// <summary>
/// Puts draft files on the gateway before they are sent: each goes, under its own name, into a
/// fresh folder of the gateway's upload area, streamed from a request body written to
/// <paramref name="scratch"/> so a large file is never held in memory.
/// </summary>
public sealed class AttachmentStager(GatewaySession session, string scratch)
{
    /// <summary>The upload area's folder for staged copies, as for voice memos.</summary>
    public const string StagingFolder = Voice.MemoUploader.StagingFolder;

    /// <summary>How long an upload may go without sending anything before it counts as stalled.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    private readonly Dictionary<string, string> _roots = new();

    /// <summary>
    /// Whether the staged copy can be given back once attached: only when the gateway reports it
    /// kept its own copy somewhere outside the staging folder.
    /// </summary>
    public static bool StagedCopyReleased(bool? uploaded, string? storedPath, string folder) =>
        uploaded == true && storedPath is { Length: > 0 } stored && folder.Length > 0
        && !stored.StartsWith(folder.TrimEnd('/') + "/", StringComparison.Ordinal);

    private static List<KeyValuePair<string, string>> Query(string profile) =>
        profile.Length == 0 ? [] : [new("profile", profile)];

    /// <summary>The gateway's upload area for a profile, asked once.</summary>
    private async Task<string> RootAsync(string profile, CancellationToken ct)
    {
        lock (_roots) if (_roots.TryGetValue(profile, out string? known)) return known;
        string? root = J.Str(await session.GetJsonAsync("/api/files", Query(profile), ct: ct), "path");
        if (string.IsNullOrEmpty(root)) throw AttachmentUploadException.NoFolder();
        lock (_roots) _roots[profile] = root;
        return root;
    }

    /// <summary>Uploads <paramref name="localFile"/> as <paramref name="name"/>; progress reports bytes of the file sent.</summary>
    public async Task<StagedFile> StageAsync(string localFile, string name, string profile,
        Action<long, long>? progress, CancellationToken ct)
    {
        string root;
        try { root = await RootAsync(profile, ct); }
        catch (GatewayException e) { throw Failure(e, name); }
        string folder = $"{root.TrimEnd('/')}/{StagingFolder}/{Guid.NewGuid().ToString().ToUpperInvariant()}";
        string boundary = "taltedex-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(scratch);
        string body = Path.Combine(scratch, Guid.NewGuid().ToString("N") + ".upload");
        try
        {
            long head, length;
            try { (head, length) = await WriteBodyAsync(body, localFile, $"{folder}/{name}", name, boundary, ct); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new AttachmentUploadException(AttachmentUploadException.Kinds.Final,
                    "This attachment is no longer on this PC.");
            }
            if (length > AttachmentLimit.Bytes) throw AttachmentUploadException.TooBig(name);
            string answer;
            try
            {
                answer = await session.UploadFileAsync("/api/files/upload-stream", Query(profile),
                    $"multipart/form-data; boundary={boundary}", body, IdleTimeout,
                    progress is null ? null : (sent, _) => progress(Math.Clamp(sent - head, 0, length), length), ct);
            }
            catch (GatewayException e) { throw Failure(e, name); }
            string? path = J.Str(J.Parse(answer), "path");
            if (string.IsNullOrEmpty(path)) throw AttachmentUploadException.NotStored(name);
            return new StagedFile(path, folder);
        }
        finally
        {
            try { File.Delete(body); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes the multipart body; returns where the file's bytes start and how many there are.</summary>
    private static async Task<(long Head, long Length)> WriteBodyAsync(string body, string localFile, string destination,
        string name, string boundary, CancellationToken ct)
    {
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        await using var target = new FileStream(body, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        string quoted = name.Replace("\"", "%22");
        byte[] lead = Encoding.UTF8.GetBytes(
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"path\"\r\n\r\n{destination}\r\n" +
            // The fresh folder keeps the file's own name free, so nothing is overwritten.
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"overwrite\"\r\n\r\nfalse\r\n" +
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{quoted}\"\r\n" +
            "Content-Type: application/octet-stream\r\n\r\n");
        await target.WriteAsync(lead, ct);
        await source.CopyToAsync(target, ct);
        await target.WriteAsync(Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n"), ct);
        return (lead.Length, source.Length);
    }

    /// <summary>A gateway failure as the upload's own terms.</summary>
    private static AttachmentUploadException Failure(GatewayException e, string name) => e switch
    {
        { NotSentBecause: "signed-out" } or { Status: 401 } => AttachmentUploadException.Ended(),
        { IsNotConnected: true } => AttachmentUploadException.WaitingForConnection(),
        { Status: 413 } => AttachmentUploadException.TooBig(name),
        { Status: 400 } => AttachmentUploadException.Refused(name, e.Body),
        { Code: "http", Status: > 0 } => AttachmentUploadException.Status(name, e.Status),
        _ => AttachmentUploadException.Connection(name),
    };

    /// <summary>Deletes a staging folder on the gateway; best effort.</summary>
    public async Task ReleaseAsync(string folder, string profile)
    {
        if (folder.Length == 0) return;
        try
        {
            await session.SendBytesAsync(HttpMethod.Delete, "/api/files", Query(profile),
                Encoding.UTF8.GetBytes(new JsonObject { ["path"] = folder, ["recursive"] = true }.ToJsonString()),
                "application/json", TimeSpan.FromSeconds(30));
        }
        catch (GatewayException) { }
    }
}
