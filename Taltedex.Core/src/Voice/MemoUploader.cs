using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Attachments;
using G = Taltedex.Core.Net.GatewayException;

namespace Taltedex.Core.Voice;

/// <summary>Uploads a memo's audio and turns it into the dispatched message's reference.
/// The words come from the phone when it already wrote them, otherwise from the
/// gateway's transcription. Each stage is kept per memo and outbox entry, so a retried
/// dispatch reuses the same upload.</summary>
public sealed class MemoUploader
{
    /// <summary>Where the recording goes on the gateway, under its files root.</summary>
    public const string StagingFolder = ".dispatch-attachments";

    /// <summary>How many stages are kept across all memos and outbox entries.</summary>
    public const int MaxKept = 8;

    private readonly List<Task> _cleanups = [];

    public MemoUploader(IMemoGateway client, MemoUploadState? state = null)
    {
        Client = client;
        // Without an explicit state, every uploader shares the same stages, roots, transcripts and
        // flights.
        State = state ?? MemoUploadState.Shared;
    }

    public IMemoGateway Client { get; }

    public MemoUploadState State { get; }

    /// <summary>Cleanups started so far — the suite's sync point.</summary>
    public IReadOnlyList<Task> Cleanups
    {
        // This returns a copy, so callers can enumerate it while further cleanups are added.
        get { lock (_cleanups) return _cleanups.ToArray(); }
    }

    public const double UploadTimeout = 120;

    public const double CleanupTimeout = 30;

    public static string StagedKey(string memoPath, string storedId)
        => memoPath + "|" + storedId;

    /// <summary>Reads under <c>State.Gate</c>.</summary>
    public StagedMemo? KeptStage(string memoPath, string storedId)
    {
        var key = StagedKey(memoPath, storedId);
        // A missing key yields the default pair, whose Value is null.
        lock (State.Gate)
            return State.Staged.LastOrDefault(p => p.Key == key).Value;
    }

    public void KeepStage(StagedMemo value, string memoPath, string storedId)
    {
        var key = StagedKey(memoPath, storedId);
        lock (State.Gate)
        {
            // Removing the key before appending moves a re-kept stage to the newest end, so it is
            // evicted last.
            State.Staged.RemoveAll(p => p.Key == key);
            State.Staged.Add(new(key, value));
            // Entries are appended newest-last, so trimming from the front drops the oldest. For
            // example, a ninth stage removes the first one and leaves eight.
            if (State.Staged.Count > MaxKept) State.Staged.RemoveRange(0, State.Staged.Count - MaxKept);
        }
    }

    public void ForgetStage(string memoPath, string storedId)
    {
        var key = StagedKey(memoPath, storedId);
        lock (State.Gate)
            State.Staged.RemoveAll(p => p.Key == key);
    }

    private string AccountId => Client.AccountId;

    /// <summary>Only a configured profile travels as a parameter.</summary>
    internal static List<KeyValuePair<string, string>> ProfileQuery(string? profile)
        => string.IsNullOrEmpty(profile) ? [] : [new("profile", profile)];

    /// <summary>Uploads the memo's audio and attaches it. The returned reference is what
    /// the dispatched text starts with. It is kept (keyed by the memo and the outbox
    /// line) so a dispatch that fails partway reuses the same copy instead of
    /// re-uploading; once the gateway reports the attachment stored elsewhere
    /// (<see cref="AttachmentStager"/>) the scratch copy is deleted best-effort.</summary>
    public async Task<StagedMemo> StageAsync(
        MemoFile memo, string? profile, string storedId,
        Func<JsonObject, CancellationToken, Task<JsonNode?>> attach,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A kept stage is reused unless its transcript is missing.
        if (KeptStage(memo.Path, storedId) is { Reference: var keptReference } kept
            && !MemoText.TranscriptMissing(keptReference))
            return kept;
        var file = memo.Path;
        // This is checked before any network call, so a missing recording costs no upload.
        if (!File.Exists(file)) throw new MemoSendException("The voice memo’s recording is no longer on this PC.");
        // Words the phone already wrote need no transcription.
        string? phoneWords = VoiceMemo.TrimWhitespaceAndNewlines(memo.Words ?? "") is { Length: > 0 } w ? w : null;
        // Read once: the answer can change on the gateway while the upload runs.
        var stt = phoneWords is not null ? Task.FromResult(true) : SttEnabledAsync(profile);
        (string path, string folder) staging;
        try
        {
            var root = await FilesRootAsync(profile, ct);
            ct.ThrowIfCancellationRequested();
            staging = await UploadAsync(file, root, profile, ct);
        }
        catch (Exception error)
        {
            // Cancellation leaves the cached root in place. Only real failures make it be fetched
            // again.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            // The cached files root may be stale; ask for it again next time.
            lock (State.Gate) State.Roots.Remove(AccountId + "|" + profile);
            throw new MemoSendException(Words(error, "upload the voice memo"));
        }

        // Cancelled after the upload: nothing will reference the copy.
        if (ct.IsCancellationRequested)
        {
            Cleanup(staging.folder, profile);
            throw new OperationCanceledException(ct);
        }

        var fileName = Path.GetFileName(memo.Path);
        var body = new JsonObject
        {
            ["name"] = fileName,
            ["path"] = staging.path,
        };
        // The profile is added only when it is non-empty, the same rule ProfileQuery applies.
        if (!string.IsNullOrEmpty(profile)) body["profile"] = profile;
        JsonNode? response;
        try { response = await attach(body, ct); }
        catch (Exception error)
        {
            // A refusal leaves the copy in the folder with nothing pointing at it.
            Cleanup(staging.folder, profile);
            // An OperationCanceledException from attach counts as cancellation even when the token
            // is not cancelled.
            if (error is OperationCanceledException || ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);
            throw new MemoSendException(Words(error, "attach the voice memo"));
        }

        var path = J.Str(response, "path");
        // The copy can be released while its path is still used as the reference, because the
        // gateway reports that it stored the attachment elsewhere.
        if (StagedCopyReleased(J.Bool(response, "uploaded"), path, staging.folder))
            Cleanup(staging.folder, profile);
        var gatewayPath = MemoText.GatewayMemoPath(path);
        if (gatewayPath is null)
        {
            // This is a path the gateway does not report as a memo path. The reference falls back
            // to the gateway's ref_text, then to "@file:" plus the path, then to an empty string.
            // No transcription is attempted.
            var fallback = new StagedMemo($"{J.Str(response, "ref_text") ?? (path is null ? "" : "@file:" + path)}",
                null, null);
            KeepStage(fallback, memo.Path, storedId);
            return fallback;
        }
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);

        string? failure = null;
        MemoSaid? said;
        lock (State.Gate)
            said = State.Transcripts.GetValueOrDefault(memo.Path);
        // The phone's words take precedence over any transcript cached for this path.
        if (phoneWords is not null) said = MemoSaid.Words(phoneWords);
        else if (said is null)
        {
            if (!await stt) said = MemoSaid.Off;
            else
            {
                // No transcription once cancelled.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                var (heard, heardFailure) = await TranscribeAsync(file, memo.Mime, profile, ct);
                // Re-checked before any state is written: a cancellation during the
                // transcription comes back as a failure outcome.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                said = heard;
                failure = heardFailure;
                // Failed outcomes are not cached, so a later stage of the same memo asks for the
                // transcription again.
                if (said.Kind != MemoSaidKind.Failed)
                    lock (State.Gate) State.Transcripts[memo.Path] = said;
            }
        }
        var staged = new StagedMemo(MemoText.Reference(gatewayPath, said), gatewayPath, failure);
        KeepStage(staged, memo.Path, storedId);
        return staged;
    }

    /// <summary>Whether the scratch copy of a staged recording can be given back,
    /// decided from the gateway's own report (<see cref="AttachmentStager"/>).
    /// Public for the suite.</summary>
    public static bool StagedCopyReleased(bool? uploaded, string? storedPath, string folder) =>
        AttachmentStager.StagedCopyReleased(uploaded, storedPath, folder);

    /// <summary>Concurrent senders for the same account and profile share one request;
    /// the answer is not remembered once that request has finished.</summary>
    public Task<bool> SttEnabledAsync(string? profile)
    {
        var key = AccountId + "|" + profile;
        // Continuations run asynchronously, so settling the flight inside the finally never runs a
        // waiter's code while the read is still unwinding.
        var initiate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (State.Gate)
        {
            if (State.SttFlights.TryGetValue(key, out var flight)) return flight;
            State.SttFlights[key] = initiate.Task;
        }
        // This is not awaited. ReadSttAsync settles the flight in its finally, so waiters are
        // released even when the read fails.
        ReadSttAsync(profile, key, initiate);
        return initiate.Task;
    }

    private async Task ReadSttAsync(string? profile, string key, TaskCompletionSource<bool> flight)
    {
        // Any other answer — including failing to read one — counts as enabled.
        bool enabled = true;
        try
        {
            // No caller's token is used because several senders may be awaiting this one shared
            // read.
            var data = await Client.ConfigDataAsync(ProfileQuery(profile), TimeSpan.Zero, CancellationToken.None);
            // A missing "stt" object or "enabled" flag reads as null, which is not false, so it
            // counts as enabled.
            enabled = J.Bool(J.Get(JsonNode.Parse(Encoding.UTF8.GetString(data)), "stt"), "enabled") != false;
        }
        catch (Exception error) when (error is not OutOfMemoryException) { enabled = true; }
        finally
        {
            // Removed under the same gate the entry was inserted under, and settled
            // only after the removal.
            lock (State.Gate) State.SttFlights.Remove(key);
            flight.TrySetResult(enabled);
        }
    }

    /// <summary>Cached after the first success.</summary>
    public async Task<string> FilesRootAsync(string? profile, CancellationToken ct = default)
    {
        var key = AccountId + "|" + profile;
        lock (State.Gate) { if (State.Roots.TryGetValue(key, out var cached)) return cached; }
        // This is not a shared flight, so concurrent first calls each make a request and the last
        // answer written wins.
        var path = J.Str(ParseOrNull(await Client.RestAsync("GET", "/api/files", ProfileQuery(profile), null, ct)), "path");
        if (string.IsNullOrEmpty(path)) throw new MemoSendException("Your gateway didn’t say where to put uploads.");
        lock (State.Gate) State.Roots[key] = path;
        return path;
    }

    /// <summary>Posts the file in a random folder so its name can be kept. The multipart
    /// body is built off the calling thread. Public for the suite.</summary>
    public async Task<(string path, string folder)> UploadAsync(
        string file, string root, string? profile, CancellationToken ct = default)
    {
        if (Client is not IMemoTransfers transfers)
            throw new MemoSendException("This gateway can’t take uploads.");
        var name = Path.GetFileName(file);
        // A trailing slash is trimmed first. For example, a root of "/data/" gives
        // "/data/.dispatch-attachments/<GUID>", and the unique folder lets the original file name
        // be kept while "overwrite" is false.
        var folder = $"{(root.EndsWith('/') ? root[..^1] : root)}/{StagingFolder}/{Guid.NewGuid().ToString().ToUpperInvariant()}";
        var destination = $"{folder}/{name}";
        // The random boundary makes a collision with the audio bytes unlikely.
        var boundary = $"taltedex-{Guid.NewGuid().ToString().ToUpperInvariant()}";
        var body = await MultipartBodyAsync(file, destination, name, boundary, ct);
        var data = await transfers.TransferAsync("POST", "/api/files/upload-stream",
            ProfileQuery(profile),
            body, $"multipart/form-data; boundary={boundary}", UploadTimeout, ct);
        var path = J.Str(ParseOrNull(data), "path");
        if (string.IsNullOrEmpty(path))
            throw new MemoSendException("The upload didn’t finish on your gateway.");
        return (path, folder);
    }

    /// <summary>The keys an attach body may carry.</summary>
    public static readonly IReadOnlySet<string> AttachKeys =
        new HashSet<string> { "session_id", "profile", "path", "data_url", "name" };

    /// <summary>MIME types for the extensions not matched directly in <see cref="Mime"/>.</summary>
    private static readonly Dictionary<string, string> UtTypeMime = new()
    {
        ["aac"] = "audio/aac", ["ogg"] = "audio/ogg", ["opus"] = "audio/ogg",
        ["flac"] = "audio/flac", ["aiff"] = "audio/aiff", ["aif"] = "audio/aiff",
        ["amr"] = "audio/amr", ["webm"] = "video/webm", ["mp4"] = "video/mp4",
        ["3gp"] = "video/3gpp",
    };

    /// <summary>180 s at the floor, proportional to the data URL's length, up to a
    /// 600 s ceiling. Public for the suite.</summary>
    public static double TranscribeTimeout(int dataUrlLength) => Math.Min(600, Math.Max(180, dataUrlLength * 1.0e-4));

    /// <summary>Asks the gateway to transcribe the recording. A failed probe is still
    /// truthful — the note carries the file and the transcription can be asked for
    /// again later.</summary>
    public async Task<(MemoSaid said, string? failure)> TranscribeAsync(
        string file, string mime, string? profile, CancellationToken ct = default)
    {
        if (Client is not IMemoTransfers transfers)
            return (MemoSaid.Failed, "This gateway can’t transcribe.");
        try
        {
            var (body, dataUrlLength) = await TranscribeBodyAsync(file, Mime(file, mime), ct);
            // A cancellation here is reported as a silent failure. The caller checks the token
            // before using the result.
            if (ct.IsCancellationRequested) return (MemoSaid.Failed, null);
            var data = await transfers.TransferAsync("POST", "/api/audio/transcribe",
                ProfileQuery(profile),
                body, "application/json",
                TranscribeTimeout(dataUrlLength), ct);
            var root = JsonNode.Parse(Encoding.UTF8.GetString(data));
            if (J.Bool(root, "ok") == false)
                return (MemoSaid.Failed, J.Str(root, "detail") ?? J.Str(root, "error")
                    ?? "The gateway could not transcribe the memo.");
            var transcript = VoiceMemo.TrimWhitespaceAndNewlines(J.Str(root, "transcript") ?? "");
            return (transcript.Length == 0 ? MemoSaid.Empty : MemoSaid.Words(transcript), null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only cancellation of the caller's token is silent. Any other cancellation, such as a
            // transport timeout, is reported in words.
            if (error is OperationCanceledException && ct.IsCancellationRequested)
                return (MemoSaid.Failed, null);
            return (MemoSaid.Failed, Words(error, "transcribe the voice memo"));
        }
    }

    /// <summary>Known extensions first, then the table, then the caller's type, and
    /// <c>audio/mp4</c> when there is none.</summary>
    public static string Mime(string file, string fallback)
        => MemoPlaybackCache.PathExtension(file.Replace('\\', '/')).ToLowerInvariant() switch
        {
            "m4a" => "audio/x-m4a",
            "wav" => "audio/wav",
            "mp3" => "audio/mpeg",
            var ext => UtTypeMime.GetValueOrDefault(ext) ?? (fallback.Length > 0 ? fallback : "audio/mp4"),
        };

    /// <summary>Reads, base64s and serialises off the calling thread. Public for the suite.</summary>
    public static Task<(byte[] body, int dataUrlLength)> TranscribeBodyAsync(
        string file, string mime, CancellationToken ct = default) => Task.Run(async () =>
        {
            var bytes = await File.ReadAllBytesAsync(file, ct);
            // Base64 grows the data by about 4/3. For example, 1,500,000 bytes become 2,000,000
            // characters plus the prefix.
            var dataUrl = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
            var json = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["data_url"] = dataUrl, ["mime_type"] = mime });
            // The data URL is pure ASCII, so its byte count equals its length in characters.
            return (body: json, dataUrlLength: Encoding.UTF8.GetByteCount(dataUrl));
        }, ct);

    /// <summary>Public for the suite; builds off the calling thread.</summary>
    public static Task<byte[]> MultipartBodyAsync(
        string file, string destination, string filename, string boundary, CancellationToken ct = default) => Task.Run(async () =>
        {
            static void Add(string s, MemoryStream body) => body.Write(Encoding.UTF8.GetBytes(s));
            // 32 MiB cap, checked on the bytes actually read.
            var file_ = await File.ReadAllBytesAsync(file, ct);
            // The cap is 33,554,432 bytes. The whole file is read before it is checked, so an
            // oversized file is still loaded into memory.
            if (file_.Length > 32 * 1024 * 1024)
                throw new MemoSendException("The voice memo is too large to upload.");
            await using var body = new MemoryStream();
            Add($"--{boundary}\r\nContent-Disposition: form-data; name=\"path\"\r\n\r\n{destination}\r\n", body);
            // With "false" the upload does not replace an existing file. The unique folder keeps
            // this from clashing.
            Add($"--{boundary}\r\nContent-Disposition: form-data; name=\"overwrite\"\r\n\r\nfalse\r\n", body);
            Add($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{filename}\"\r\n" +
                 "Content-Type: application/octet-stream\r\n\r\n", body);
            body.Write(file_);
            Add($"\r\n--{boundary}--\r\n", body);
            return body.ToArray();
        }, ct);

    /// <summary>Deletes a staging folder in the background; the task is kept in
    /// <see cref="Cleanups"/>.</summary>
    public void Cleanup(string folder, string? profile)
    {
        // Cleanups use no caller token, so they finish even after the send that started them is
        // cancelled. CleanupAsync swallows errors, so these tasks end quietly.
        var task = Task.Run(() => CleanupAsync(folder, profile));
        lock (_cleanups) _cleanups.Add(task);
    }

    public async Task CleanupAsync(string folder, string? profile)
    {
        if (Client is not IMemoTransfers transfers) return;
        var body = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["path"] = folder, ["recursive"] = true });
        try
        {
            await transfers.TransferAsync("DELETE", "/api/files", ProfileQuery(profile), body,
                "application/json", CleanupTimeout, CancellationToken.None);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { /* best effort */ }
    }

    public static string Words(Exception error, string what)
    {
        // Messages written for the user pass through unchanged. For example, the size message from
        // MultipartBodyAsync is shown as is.
        if (error is MemoSendException send) return send.Reason;
        if (error is G { Code: "http" } http)
        {
            // A body that is not JSON gives no detail, and the status text is used instead.
            var detail = http.Body is { } text && ParseOrNull(Encoding.UTF8.GetBytes(text)) is { } d
                ? J.Str(d, "detail") ?? J.Str(d, "error")
                : null;
            // For 403 and 413 the wording names the likely cause instead of the generic status
            // text.
            return http.Status switch
            {
                403 => $"Couldn’t {what}: your gateway’s files folder isn’t writable{(detail is not null ? " (" + detail + ")" : "")}.",
                413 => $"Couldn’t {what}: it’s too large for your gateway.",
                _ => detail is not null ? $"Couldn’t {what}: {detail}" : $"Couldn’t {what}. {PlainWords(http.Status)}",
            };
        }
        if (error is G { Code: "rpc" } rpc) return $"Couldn’t {what}: {rpc.Message}";
        // An empty gateway message falls through to the generic "Try again".
        if (error is G gateway && gateway.Message.Length > 0) return $"Couldn’t {what}: {gateway.Message}";
        return $"Couldn’t {what}. Try again.";
    }

    /// <summary>Public for the suite.</summary>
    public static string PlainWords(int status) => status switch
    {
        400 or 422 => "Your gateway didn’t accept that request.",
        401 or 403 => "Your gateway didn’t allow that.",
        404 => "Your gateway doesn’t have that.",
        408 or 504 or 524 => "Your gateway took too long to answer. Try again in a moment.",
        409 => "Something changed on your gateway at the same time. Try again.",
        413 => "That’s too large for your gateway.",
        429 => "Your gateway is busy right now. Wait a minute, then try again.",
        502 or 503 or >= 520 and <= 523 or 525 or 526 or 530
            => "Taltedex isn’t answering right now. It may be restarting — try again in a moment.",
        _ => $"Your gateway ran into a problem (error {status}). Try again.",
    };

    private static JsonNode? ParseOrNull(byte[] data)
    {
        // Empty or non-JSON replies become null, so J lookups on them yield null instead of
        // throwing.
        try { return JsonNode.Parse(Encoding.UTF8.GetString(data)); }
        catch (JsonException) { return null; }
    }
}

/// <summary>A memo's waveform peaks and its length in seconds.</summary>
public readonly record struct MemoPeaks(IReadOnlyList<double> Peaks, double Seconds);

public sealed class MemoWaveformException(string message) : Exception(message);
