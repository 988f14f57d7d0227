using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>The live-job paths: <c>GET /api/cron/jobs</c> narrowed by <c>?profile=</c>, the holder plugin's
/// working-sessions map, and the job mutations.</summary>
public class JobsApi
{
    public JobsApi(GatewaySession session) => Session = session;

    public GatewaySession Session { get; }

    public const string ListPath = "/api/cron/jobs";
    /// <summary>
    /// The id is escaped so that a slash or a ? in it stays within one path segment.
    /// </summary>
    public static string JobPath(string id) => $"{ListPath}/{Uri.EscapeDataString(id)}";

    /// <summary>The holder plugin's working-sessions path. A gateway without the plugin answers 404.</summary>
    public const string BotWorkingPath = "/api/plugins/ixdazo-push/cron/working";

    /// <summary>
    /// Only null leaves the parameter out. An empty string still sends profile=.
    /// </summary>
    private static List<KeyValuePair<string, string>> Profile(string? profile) =>
        profile is null ? [] : [new("profile", profile)];

    public virtual async Task<JsonNode?> SendAsync(
        HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var answer = await Session.SendAsync(method, path, query, body, timeout, refreshOn401: true, ct).ConfigureAwait(false);
        if (!answer.Ok) throw GatewaySession.HttpError(answer);
        // A blank or whitespace-only body gives null instead of a parse.
        return answer.Body.Trim().Length == 0 ? null : answer.Json;
    }

    /// <summary>Live jobs, narrowed by the profile scope.</summary>
    public async Task<List<CronJob>> ListAsync(string? scope, CancellationToken ct = default) =>
        CronJob.List(await SendAsync(HttpMethod.Get, ListPath, Profile(scope),
            timeout: TimeSpan.FromSeconds(60), ct: ct).ConfigureAwait(false));

    /// <summary>One job's JSON for the detail sheet.</summary>
    public async Task<JsonNode?> JobAsync(string id, string? profile, TimeSpan? timeout = null, CancellationToken ct = default) =>
        await SendAsync(HttpMethod.Get, JobPath(id), Profile(profile), timeout: timeout, ct: ct).ConfigureAwait(false);

    /// <summary>Run history (the latest 20 runs) of one job under its owner profile.</summary>
    public async Task<List<CronRun>> RunsAsync(string id, string owner, CancellationToken ct = default) =>
        CronRun.List(await SendAsync(HttpMethod.Get, JobPath(id) + "/runs",
            [new("limit", "20"), new("profile", owner)], ct: ct).ConfigureAwait(false));

    /// <summary>Working-session ground truth: "profile|id" → status. NULL on 404 (plugin missing) so the caller
    /// keeps its last-known map; other failures propagate.</summary>
    public async Task<Dictionary<string, string>?> BotWorkingAsync(CancellationToken ct = default)
    {
        try
        {
            return BotWorkingMap(await SendAsync(HttpMethod.Get, BotWorkingPath,
                timeout: TimeSpan.FromSeconds(60), ct: ct).ConfigureAwait(false));
        }
        catch (GatewayException exception) when (JobErrors.Status(exception) == 404) { return null; }
    }

    /// <summary>The plugin's rows → map keyed "profile|id". Rows without a profile go under "default", rows
    /// without an id are skipped, and a missing status reads as "claimed".</summary>
    public static Dictionary<string, string> BotWorkingMap(JsonNode? json)
    {
        var map = new Dictionary<string, string>();
        foreach (var row in J.Arr(json, "jobs") ?? [])
        {
            var id = JobJson.StrictString(J.Get(row, "id"));
            // Rows with a missing, non-string or empty id are skipped.
            if (id is null or "") continue;
            var profile = JobJson.StrictString(J.Get(row, "profile")) ?? "";
            // For example, {"id":"a1"} becomes the key "default|a1" with the value "claimed".
            var bucket = profile.Length == 0 ? "default" : profile;
            // When two rows share the same key, the later row wins.
            map[$"{bucket}|{id}"] = JobJson.StrictString(J.Get(row, "status")) ?? "claimed";
        }
        return map;
    }

    /// <summary>Pause (POST …/pause) or resume (…/resume) a job under its owner profile.</summary>
    public Task<JsonNode?> PauseAsync(string id, string? owner, bool pause, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, JobPath(id) + (pause ? "/pause" : "/resume"), Profile(owner), ct: ct);

    /// <summary>DELETE one job.</summary>
    public Task<JsonNode?> DeleteAsync(string id, string? owner, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, JobPath(id), Profile(owner), ct: ct);

    /// <summary>Run a job once via POST …/trigger under its owner profile. A paused job is polled while the trigger
    /// runs and re-paused as soon as it reads active, then paused again once the trigger is done. A vanished job
    /// (404 or "not found") needs no restore; any other restore failure throws <see cref="RestorePauseException"/>.
    /// A trigger failure is rethrown after the restore.</summary>
    public async Task<CronJob> RunOnceAsync(string jobId, string? profile, TimeSpan timeout,
        TimeSpan? pollInterval = null, CancellationToken ct = default)
    {
        var path = JobPath(jobId);
        var query = Profile(profile);
        var beforeParse = await SendAsync(HttpMethod.Get, path, query, ct: ct).ConfigureAwait(false);
        var job = CronJob.Parse(beforeParse);
        // The owner profile comes from the job's own row: first profile_name, then profile, and
        // only then the caller's profile. Empty strings fall through to the next choice.
        var owner = JobJson.StrictString(J.Get(beforeParse, "profile_name"))
            is { Length: > 0 } name ? name
            : JobJson.StrictString(J.Get(beforeParse, "profile")) is { Length: > 0 } fromRow ? fromRow
            : profile;
        // Trigger, probe and pause all go to the owner profile, which may differ from the profile
        // used for the first GET.
        query = Profile(owner);
        // An unparseable job gives null, which counts as not paused, so no polling or restore
        // happens.
        var wasPaused = job?.Enabled == false || job?.State == "paused";
        // This call is started but not awaited, so the paused-job polling below runs while the
        // trigger is still in flight.
        var trigger = SendAsync(HttpMethod.Post, $"{path}/trigger", query, timeout: timeout, ct: ct);
        if (wasPaused)
        {
            var poll = pollInterval ?? TimeSpan.FromMilliseconds(250);
            while (!trigger.IsCompleted)
            {
                // Wakes on whichever comes first, so a trigger that finishes early ends the wait
                // without a full poll interval.
                await Task.WhenAny(trigger, Task.Delay(poll, ct)).ConfigureAwait(false);
                if (trigger.IsCompleted) break;
                try
                {
                    // The short 2-second timeout stops one slow probe from holding up the loop. A
                    // failed probe just leads to another poll.
                    var probed = await SendAsync(HttpMethod.Get, path, query,
                        timeout: TimeSpan.FromSeconds(2), ct: ct).ConfigureAwait(false);
                    // The job is re-paused only when it reads enabled and its state is not
                    // "paused". A missing or non-boolean enabled value does not trigger the pause.
                    if (JobJson.StrictBool(J.Get(probed, "enabled")) == true
                        && JobJson.StrictString(J.Get(probed, "state")) != "paused")
                    {
                        // A failure here is ignored because the pause after the trigger is always
                        // attempted again.
                        try { await SendAsync(HttpMethod.Post, $"{path}/pause", query, ct: ct).ConfigureAwait(false); }
                        catch (GatewayException) { /* the restore below tries again */ }
                        // Polling stops after one re-pause attempt, but the trigger is still
                        // awaited below.
                        break;
                    }
                }
                catch (GatewayException) { /* keep polling */ }
            }
        }
        JsonNode? fetched;
        GatewayException? postTriggerFailure = null;
        // A trigger failure is held back so the pause can still be restored before it is rethrown.
        try { fetched = await trigger.ConfigureAwait(false); }
        catch (GatewayException exception) { postTriggerFailure = exception; fetched = null; }
        if (wasPaused)
        {
            try { await SendAsync(HttpMethod.Post, $"{path}/pause", query, ct: ct).ConfigureAwait(false); }
            catch (GatewayException exception)
            {
                // A 404, or a body or message containing "not found", means the job is gone, so
                // there is nothing to restore.
                if (JobErrors.Status(exception) != 404
                    && !(exception.Body ?? exception.Message).Contains("not found", StringComparison.OrdinalIgnoreCase))
                    throw new RestorePauseException(JobErrors.Reason(exception));
            }
        }
        // This runs only when the restore did not throw. A RestorePauseException replaces the
        // trigger failure.
        if (postTriggerFailure is not null) throw postTriggerFailure;
        return CronJob.Parse(fetched);
    }

    /// <summary>Create: POST /api/cron/jobs.</summary>
    public Task<JsonNode?> CreateAsync(JsonNode body, string? profile, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, ListPath, Profile(profile), body, timeout: JobsStore.WriteTimeout, ct: ct);

    /// <summary>Edit: PUT /api/cron/jobs/{id} with {"updates": {…}}.</summary>
    public Task<JsonNode?> UpdateAsync(string id, string? owner, JsonNode updates, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, JobPath(id), Profile(owner),
            new JsonObject { ["updates"] = updates }, timeout: JobsStore.WriteTimeout, ct: ct);

    /// <summary>Instantiate a blueprint: POST /api/cron/blueprints/instantiate with {blueprint, values}.</summary>
    public Task<JsonNode?> InstantiateAsync(string key, IReadOnlyDictionary<string, string> values,
        string? profile, CancellationToken ct = default)
    {
        var map = new JsonObject();
        // Each value is written as a JSON string under its own name.
        foreach (var (name, value) in values) map[name] = value;
        return SendAsync(HttpMethod.Post, "/api/cron/blueprints/instantiate", Profile(profile),
            new JsonObject { ["blueprint"] = key, ["values"] = map }, timeout: JobsStore.WriteTimeout, ct: ct);
    }

    /// <summary>GET /api/cron/delivery-targets.</summary>
    public async Task<List<DeliveryTarget>> DeliveryTargetsAsync(string? profile, CancellationToken ct = default) =>
        DeliveryTarget.List(await SendAsync(HttpMethod.Get, "/api/cron/delivery-targets", Profile(profile), ct: ct).ConfigureAwait(false));

    /// <summary>GET /api/model/options with explicit_only=1.</summary>
    public async Task<List<JobModelProvider>> ModelProvidersAsync(string? profile, CancellationToken ct = default) =>
        JobModelProvider.List(await SendAsync(HttpMethod.Get, "/api/model/options",
            [new("explicit_only", "1"), new("profile", profile!)], ct: ct).ConfigureAwait(false));
    public async Task<List<Blueprint>> BlueprintsAsync(string? profile, CancellationToken ct = default) =>
        Blueprint.List(await SendAsync(HttpMethod.Get, "/api/cron/blueprints", Profile(profile), ct: ct).ConfigureAwait(false));

    /// <summary>GET /api/fs/download: a file's text.</summary>
    public async Task<string> DownloadTextAsync(string path, string? profile, CancellationToken ct = default)
    {
        // This goes to Session directly and returns the raw body text without JSON parsing.
        var answer = await Session.SendAsync(HttpMethod.Get, "/api/fs/download",
            [new("path", path), new("profile", profile!)], ct: ct).ConfigureAwait(false);
        if (!answer.Ok) throw GatewaySession.HttpError(answer);
        return answer.Body;
    }
}

/// <summary>Trigger ran but the trailing pause POST failed: the gateway accepted the trigger, so the run is real.</summary>
public sealed class RestorePauseException(string underlying) : Exception($"Couldn’t restore the job’s paused state after running. Check its schedule.")
{
    /// <summary>
    /// Keeps the gateway's reason, while Message stays the fixed user-facing text.
    /// </summary>
    public string Underlying { get; } = underlying;
}

/// <summary>One provider/model pair from /api/model/options.</summary>
public sealed record JobModelChoice(string Provider, string Model);
