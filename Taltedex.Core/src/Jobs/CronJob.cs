using System.Text.Json.Nodes;

namespace Taltedex.Core.Jobs;

/// <summary>
/// A cron job, as far as the app is concerned. Both a local job file and a
/// server report decode into this one shape.
///
/// Reads are LENIENT: a field whose value is the wrong type is left null.
/// </summary>
public sealed record CronJob
{
    /// <summary>
    /// The constructor accepts any id, including an empty one; only Parse rejects those.
    /// </summary>
    public CronJob(string id)
    {
        Id = id;
    }

    public string Id { get; set; }
    public string? Name { get; set; }
    // The bare request executed each run.
    public string? Prompt { get; set; }
    // A local program run instead of a request.
    public string? Script { get; set; }
    // Whether the job runs without an agent.
    public bool NoAgent { get; set; }
    // A structured view of the schedule, or null when it has some other shape.
    public CronSchedule? Schedule { get; set; }
    // The schedule display string.
    public string? ScheduleDisplay { get; set; }
    public bool? Enabled { get; set; }
    public string? State { get; set; }
    public string? NextRunAt { get; set; }
    public string? LastRunAt { get; set; }
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }
    // "origin" / "local" / a platform name / etc.
    public string? Deliver { get; set; }
    // Where the job was created.
    public CronOrigin? Origin { get; set; }
    // Run-with overrides.
    public string? Model { get; set; }
    public string? Provider { get; set; }
    /// <summary>
    /// Owner and Key derive from Profile, ProfileName and Id, so changing any of them changes the
    /// job's identity. For example, Profile null, ProfileName "work" and Id "abc" give Key
    /// "work|abc".
    /// </summary>
    public string? Profile { get; set; }
    public string? ProfileName { get; set; }
    // The home directory the job belongs to, carried verbatim.
    public string? TaltedexHome { get; set; }
    // The latest run's outcome and claim time, from the report's
    // latest_execution.
    public string? LatestRunStatus { get; set; }
    public string? LatestRunClaimedAt { get; set; }
    // Bot working-state detail.
    public string? BotWorking { get; set; }

    /// <summary>
    /// Decode one job from a report or file entry. Returns null when the
    /// id is missing or empty. Malformed interior fields decode as null,
    /// never throw.
    /// </summary>
    public static CronJob? Parse(JsonNode? json)
    {
        // The id goes through a different decoder than the other fields, and a missing or empty id
        // discards the whole entry, so List silently drops it.
        var id = JobJson.PgString(J.Get(json, "id"));
        if (string.IsNullOrEmpty(id))
            return null;
        // Run status and claim time come from this nested object, not from top-level fields of the
        // entry.
        var latest = J.Get(json, "latest_execution");
        return new CronJob(id)
        {
            Name = JobJson.StrictString(J.Get(json, "name")),
            Prompt = JobJson.StrictString(J.Get(json, "prompt")),
            Script = JobJson.StrictString(J.Get(json, "script")),
            NoAgent = JobJson.StrictBool(J.Get(json, "no_agent")) == true,
            Schedule = CronSchedule.Parse(J.Get(json, "schedule")),
            ScheduleDisplay = JobJson.StrictString(J.Get(json, "schedule_display")),
            Enabled = JobJson.StrictBool(J.Get(json, "enabled")),
            State = JobJson.StrictString(J.Get(json, "state")),
            NextRunAt = JobJson.StrictString(J.Get(json, "next_run_at")),
            LastRunAt = JobJson.StrictString(J.Get(json, "last_run_at")),
            LastStatus = JobJson.StrictString(J.Get(json, "last_status")),
            LastError = JobJson.StrictString(J.Get(json, "last_error")),
            Deliver = JobJson.StrictString(J.Get(json, "deliver")),
            Origin = CronOrigin.Parse(J.Get(json, "origin")),
            Model = JobJson.StrictString(J.Get(json, "model")),
            Provider = JobJson.StrictString(J.Get(json, "provider")),
            Profile = JobJson.StrictString(J.Get(json, "profile")),
            ProfileName = JobJson.StrictString(J.Get(json, "profile_name")),
            TaltedexHome = JobJson.StrictString(J.Get(json, "taltedex_home")),
            LatestRunStatus = JobJson.StrictString(J.Get(latest, "status")),
            LatestRunClaimedAt = JobJson.StrictString(J.Get(latest, "claimed_at")),
        };
    }

    /// <summary>
    /// The job's fields as JSON; latest_execution is added only when the
    /// latest run's status or claim time is known.
    /// </summary>
    public JsonObject ToJson()
    {
        // Null properties are written as explicit JSON nulls, so every key is present in the
        // output whether or not it has a value.
        var o = new JsonObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["prompt"] = Prompt,
            ["script"] = Script,
            ["no_agent"] = NoAgent,
            ["schedule"] = Schedule?.ToJson(),
            ["schedule_display"] = ScheduleDisplay,
            ["enabled"] = Enabled,
            ["state"] = State,
            ["next_run_at"] = NextRunAt,
            ["last_run_at"] = LastRunAt,
            ["last_status"] = LastStatus,
            ["last_error"] = LastError,
            ["deliver"] = Deliver,
            ["origin"] = Origin?.ToJson(),
            ["model"] = Model,
            ["provider"] = Provider,
            ["profile"] = Profile,
            ["profile_name"] = ProfileName,
            ["taltedex_home"] = TaltedexHome,
        };
        // Omitting the object when both values are null means re-parsing this output yields the
        // same null fields.
        if (LatestRunStatus != null || LatestRunClaimedAt != null)
        {
            o["latest_execution"] = new JsonObject
            {
                ["status"] = LatestRunStatus,
                ["claimed_at"] = LatestRunClaimedAt,
            };
        }
        return o;
    }

    /// <summary>
    /// The job's owning profile: Profile, else ProfileName, else "default".
    /// </summary>
    public string Owner => string.IsNullOrEmpty(Profile) ? (string.IsNullOrEmpty(ProfileName) ? "default" : ProfileName!) : Profile!;

    /// <summary>
    /// The job's one identity in the app: Owner plus the underlying job id, since
    /// two profiles' cron jobs must never collapse into one selection or payload
    /// identity.
    /// </summary>
    public string Key => Owner + "|" + Id;

    /// <summary>
    /// The job list out of either report shape — the bare root array, or
    /// {"jobs": [...] } — skipping entries without an id.
    /// </summary>
    public static List<CronJob> List(JsonNode? json) =>
        (json as JsonArray ?? J.Arr(json, "jobs") ?? new JsonArray())
            .Select(Parse).OfType<CronJob>().ToList();
}
