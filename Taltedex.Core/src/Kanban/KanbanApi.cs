/*
 * Wraps the gateway's kanban routes for boards, tasks, logs, profiles and attachments, parsing
 * each JSON reply with the J helpers into the kanban models. Every method builds its path under
 * Base and adds the optional board through KanbanRest.Query. Creating, patching, deleting,
 * reassigning and reclaiming a task then call Nudger.Nudge(board), so the gateway is asked to
 * dispatch that board's work. Because the nudge comes after the awaited request, a request that
 * throws sends no nudge. Comments, board renames and board deletes never nudge.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Attachments;
using Taltedex.Core.Net;

namespace Taltedex.Core.Kanban;

/// <summary>
/// Kanban's routes against the gateway, all mounted under the bare <c>/api/plugins/kanban</c> prefix
/// (never the gateway prefix), so they ride <see cref="IPagesRest"/> absolutely rather than under the
/// configured connection's base URL.
/// </summary>
public sealed class KanbanApi(IPagesRest rest, KanbanNudger? nudger = null)
{
    /// <summary>
    /// Shared with KanbanNudger, which posts its dispatch request under the same prefix.
    /// </summary>
    public const string Base = "/api/plugins/kanban";

    public IPagesRest Rest { get; } = rest;
    /// <summary>
    /// Without an injected nudger, one is built over the same rest client, so dispatch posts share
    /// this connection.
    /// </summary>
    public KanbanNudger Nudger { get; } = nudger ?? new KanbanNudger(rest);

    /// <summary>
    /// The id is escaped through KanbanRest.Segment, but tail is appended as given, so callers pass
    /// it with its leading slash, as "/log" and "/comments" do.
    /// </summary>
    private static string TaskPath(string id, string tail = "") => $"{Base}/tasks/{KanbanRest.Segment(id)}{tail}";

    public async Task<KanbanBoards> BoardsAsync(TimeSpan? timeout = null, CancellationToken ct = default)
        => KanbanBoards.From(await Rest.JsonAsync(HttpMethod.Get, $"{Base}/boards", timeout: timeout, ct: ct));

    public async Task<KanbanBoard> BoardAsync(string? board, CancellationToken ct = default)
        => KanbanBoard.From(await Rest.JsonAsync(HttpMethod.Get, $"{Base}/board",
            KanbanRest.Query(board), ct: ct))!;

    /// <summary>Gives a board a new display name; its slug stays.</summary>
    public Task RenameBoardAsync(string slug, string name, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Patch, $"{Base}/boards/{KanbanRest.Segment(slug)}",
            body: new JsonObject { ["name"] = name.Trim() }, ct: ct);

    /// <summary>Deletes a board and its tasks.</summary>
    public Task DeleteBoardAsync(string slug, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Delete, $"{Base}/boards/{KanbanRest.Segment(slug)}", ct: ct);

    /// <summary>
    /// A reply that KanbanTaskDetail.From can't turn into a task becomes a message exception rather
    /// than a null result.
    /// </summary>
    public async Task<KanbanTaskDetail> TaskAsync(string id, string? board, CancellationToken ct = default)
        => KanbanTaskDetail.From(await Rest.JsonAsync(HttpMethod.Get, TaskPath(id), KanbanRest.Query(board), ct: ct))
           ?? throw new PagesMessageException("The gateway sent a task this app can’t read.");

    public async Task<(bool Exists, string Content)> LogAsync(string id, string? board, CancellationToken ct = default)
    {
        // Asks for a tail of 16384 of the log rather than all of it.
        var node = await Rest.JsonAsync(HttpMethod.Get, TaskPath(id, "/log"),
            KanbanRest.Query(board, ("tail", "16384")), ct: ct);
        // A missing "exists" reads as no log, and missing content reads as an empty string.
        return (J.Bool(node, "exists") ?? false, J.Str(node, "content") ?? "");
    }

    public async Task<List<KanbanProfile>> ProfilesAsync(CancellationToken ct = default)
    {
        var arr = J.Arr(await Rest.JsonAsync(HttpMethod.Get, $"{Base}/profiles", ct: ct), "profiles") ?? [];
        // Rows without a name are dropped, and a missing is_default counts as false.
        return arr.Select(r => J.Str(r, "name") is { } n ? new KanbanProfile(n, J.Bool(r, "is_default") ?? false) : null)
                  .OfType<KanbanProfile>().ToList();
    }

    /// <summary>The configured default assignee and what a blank one resolves to.</summary>
    public async Task<(string Configured, string Resolved)> OrchestrationAsync(CancellationToken ct = default)
    {
        var node = await Rest.JsonAsync(HttpMethod.Get, $"{Base}/orchestration", ct: ct);
        // A blank resolved assignee falls back to the literal "default", while the configured
        // value is only trimmed and may stay empty.
        var resolved = (J.Str(node, "resolved_default_assignee") ?? "").Trim();
        return ((J.Str(node, "default_assignee") ?? "").Trim(),
                string.IsNullOrEmpty(resolved) ? "default" : resolved);
    }

    public Task AttachmentAsync(string id, string? board, string file, CancellationToken ct = default)
        => Rest.DownloadAsync($"{Base}/attachments/{KanbanRest.Segment(id)}",
            KanbanRest.Query(board), file, 104_857_600L, ct);

    /// <summary>Creates a task. A dependency the server rejected lands here as a <see cref="KanbanApi.Created.Warning"/>, not an error.</summary>
    public async Task<Created> CreateAsync(JsonObject body, string? board, CancellationToken ct = default)
    {
        var node = await Rest.JsonAsync(HttpMethod.Post, $"{Base}/tasks", KanbanRest.Query(board), body, ct: ct);
        Nudger.Nudge(board);
        return new Created(KanbanTask.From(J.Get(node, "task"))!, J.Str(node, "warning"));
    }

    public async Task<KanbanTask> PatchAsync(string id, JsonObject body, string? board, CancellationToken ct = default)
    {
        var node = await Rest.JsonAsync(HttpMethod.Patch, TaskPath(id), KanbanRest.Query(board), body, ct: ct);
        Nudger.Nudge(board);
        return KanbanTask.From(J.Get(node, "task"))!;
    }

    public async Task DeleteAsync(string id, string? board, CancellationToken ct = default)
    {
        await Rest.JsonAsync(HttpMethod.Delete, TaskPath(id), KanbanRest.Query(board), ct: ct);
        Nudger.Nudge(board);
    }

    /// <summary>
    /// The author is always "desktop", and adding a comment doesn't nudge the board.
    /// </summary>
    public Task CommentAsync(string id, string body, string? board, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Post, TaskPath(id, "/comments"), KanbanRest.Query(board),
            new JsonObject { ["author"] = "desktop", ["body"] = body }, ct: ct);

    public async Task ReassignAsync(string id, string profile, string? board, CancellationToken ct = default)
    {
        // reclaim_first is always sent as true.
        await Rest.JsonAsync(HttpMethod.Post, TaskPath(id, "/reassign"), KanbanRest.Query(board),
            new JsonObject { ["profile"] = profile, ["reclaim_first"] = true }, ct: ct);
        Nudger.Nudge(board);
    }

    public async Task ReclaimAsync(string id, string? board, CancellationToken ct = default)
    {
        await Rest.JsonAsync(HttpMethod.Post, TaskPath(id, "/reclaim"), KanbanRest.Query(board), new JsonObject(), ct: ct);
        Nudger.Nudge(board);
    }

    public async Task<string> EstimateAsync(string id, string? board, CancellationToken ct = default)
    {
        // Passes a 120-second timeout for this request.
        var node = await Rest.JsonAsync(HttpMethod.Post, TaskPath(id, "/estimate"), KanbanRest.Query(board),
            new JsonObject(), TimeSpan.FromSeconds(120), ct);
        // Only an explicit true counts as success, so a missing "ok" also throws, with the
        // server's reason or a fixed message.
        if (J.Bool(node, "ok") != true) throw new PagesMessageException(J.Str(node, "reason") ?? "Couldn’t estimate this task.");
        // A missing est_tokens becomes 0, giving "About 0 tokens".
        return EstimateWords(J.Num(node, "est_tokens") ?? 0, J.Str(node, "complexity") ?? "");
    }

    /// <summary>"About 12.4K tokens · high".</summary>
    public static string EstimateWords(double tokens, string complexity)
    {
        // Rounds to one decimal, and "0.##" drops a trailing zero: 12,400 gives "12.4K" and 2,000
        // gives "2K". M starts at 999,950, where K would round to "1000K", so 999,999 gives "1M".
        // Under 1000 the value is truncated, so 999.9 gives "999".
        var magnitude = tokens >= 999_950
            ? (Math.Round(tokens / 100_000) / 10).ToString("0.##", CultureInfo.InvariantCulture) + "M"
            : tokens >= 1000
                ? (Math.Round(tokens / 100) / 10).ToString("0.##", CultureInfo.InvariantCulture) + "K"
                : ((int)tokens).ToString(CultureInfo.InvariantCulture);
        // An empty complexity drops the suffix: (12400, "high") gives "About 12.4K tokens · high",
        // and (500, "") gives "About 500 tokens".
        return $"About {magnitude} tokens" + (complexity.Length == 0 ? "" : $" · {complexity}");
    }

    public async Task<KanbanAttachment?> AddAttachmentAsync(string id, string file, string filename, string? board,
        string? scratch = null, long limit = 26_214_400L,
        Action<long, long>? progress = null, CancellationToken ct = default)
    {
        // Writes the multipart body to a file under scratch, or the system temp folder, passing
        // limit (26,214,400 by default) and ct to the builder.
        var built = KanbanAttachmentUpload.BuildFileOnly(file, filename, KanbanAttachmentUpload.ContentType(filename),
            MultipartBody.NewBoundary(), scratch ?? Path.GetTempPath(), limit, ct);
        // The finally block deletes the built file whether the upload succeeds or throws. An
        // IOException during that delete is swallowed, so a failed cleanup can't replace the
        // upload's result or exception.
        try
        {
            var body = await Rest.UploadAsync(TaskPath(id, "/attachments"), KanbanRest.Query(board),
                built.ContentType, built.FilePath, TimeSpan.FromSeconds(300), progress, ct);
            // The upload returns raw text, so it is parsed here before reading the "attachment"
            // object.
            var att = J.Get(J.Parse(body), "attachment");
            var attId = KanbanRest.Id(att, "id");
            // A reply without an attachment id returns null rather than throwing. A missing
            // filename falls back to the name that was sent.
            return attId is null ? null : new KanbanAttachment(attId, J.Str(att, "filename") ?? filename, J.Int(att, "size"));
        }
        finally { try { File.Delete(built.FilePath); } catch (IOException) { } }
    }

    /// <summary>A created task plus the non-fatal warning the server sent alongside it.</summary>
    public sealed record Created(KanbanTask Task, string? Warning);
}
