using System.Text.Json.Nodes;
using static Taltedex.Core.Jobs.JobJson;

namespace Taltedex.Core.Jobs;

/// <summary>
/// A run row decoded from JSON. Every member except the id is optional and
/// parses leniently; <see cref="Parse"/> rejects only a row whose id is
/// missing, not a string, or empty.
/// </summary>
public sealed record CronRun
{
    public CronRun(string id)
    {
        Id = id;
    }

    public string Id { get; set; }
    public string? Source { get; set; }
    public string? Title { get; set; }
    public string? Preview { get; set; }
    public int? MessageCount { get; set; }
    public double? StartedAt { get; set; }
    public double? LastActive { get; set; }
    public double? EndedAt { get; set; }
    public bool IsActive { get; set; }
    public string? Profile { get; set; }

    public static CronRun? Parse(JsonNode? json)
    {
        var id = PgString(json?.Get("id"));
        // Only the id can reject a row; other fields fall back to null, or false for IsActive.
        if (string.IsNullOrEmpty(id)) return null;
        return new CronRun(id)
        {
            Source = StrictString(json.Get("source")),
            Title = StrictString(json.Get("title")),
            Preview = StrictString(json.Get("preview")),
            MessageCount = (int?)Number(json.Get("message_count")),
            StartedAt = Seconds(json.Get("started_at")),
            LastActive = Seconds(json.Get("last_active")),
            EndedAt = Seconds(json.Get("ended_at")),
            IsActive = StrictBool(json.Get("is_active")) ?? false,
            Profile = StrictString(json.Get("profile")),
        };
    }

    /// <summary>
    /// Accepts a bare array or an object with a <c>runs</c> array; anything
    /// else yields an empty list. Rows that fail <see cref="Parse"/> are dropped.
    /// </summary>
    public static List<CronRun> List(JsonNode? json)
    {
        var runs = J.Arr(json, "runs") ?? json as JsonArray;
        return (runs ?? new JsonArray()).Select(Parse).OfType<CronRun>().ToList();
    }

    /// <summary>
    /// Where a run opens: a chat for any source other than cron output; for
    /// cron output, the document path taken from the id, or nothing for exec
    /// entries, the latest alias or an empty path.
    /// </summary>
    public RunOpens Opens
    {
        get
        {
            // A null source also opens as chat.
            if (Source != "cron_output") return new RunOpens.Chat();
            var segs = Id.Split(':');
            // The id needs the prefix plus at least two more segments, so "cron_output:job" opens
            // nothing.
            if (segs.Length < 3 || segs[0] != "cron_output") return new RunOpens.Nothing();
            // Exec counts only with a segment after it; "cron_output:job:exec" opens a document
            // named exec.
            if (segs.Length >= 4 && segs[2] == "exec") return new RunOpens.Nothing();
            // Rejoining keeps colons inside the path: "cron_output:job:a:b.md" gives "a:b.md".
            var rel = string.Join(":", segs.Skip(2));
            return rel is "latest" or "" ? new RunOpens.Nothing() : new RunOpens.Document(rel);
        }
    }
}
