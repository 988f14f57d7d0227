using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>The page's settings and ideas, in one place. <c>On</c> reads <c>enabled</c> as a fallback.</summary>
public sealed record TaskIdeasPage(
    bool On,
    string Bot,
    string? At,
    int Max,
    bool Running,
    string? LastRunAt,
    IReadOnlyList<TaskIdea> Ideas)
{
    public static readonly TaskIdeasPage Empty = new(false, "default", null, 3, false, null, []);

    /// <summary>Where the service looks for ideas, what it could look in, and the note it reads
    /// first, as the service reports them; null when it says nothing.</summary>
    public TodoIdeasSources? Sources { get; init; }
    public TaskIdeasAvailableSources? AvailableSources { get; init; }
    public string? Note { get; init; }

    public static TaskIdeasPage From(JsonNode? n)
    {
        // Anything but a JSON object, including null or an array, gives the Empty defaults instead
        // of throwing.
        if (n is not JsonObject) return Empty;
        var on = J.Bool(n, "on") ?? J.Bool(n, "enabled") ?? false;
        var bot = J.Text(n, "bot") ?? "default";
        var at = J.Text(n, "at");
        // A missing max falls back to 3, matching Empty.
        var max = (int)(J.Int(n, "max") ?? 3);
        var running = J.Bool(n, "running") ?? false;
        var at0 = J.Text(n, "last_run_at");
        var ideas = new List<TaskIdea>();
        // OfType drops null results, so entries FromJson rejects are skipped rather than failing
        // the whole page.
        ideas.AddRange((J.Arr(n, "ideas") ?? []).Select(TaskIdea.FromJson).OfType<TaskIdea>());
        return new(on, bot, at, max, running, at0, ideas)
        {
            Sources = J.Get(n, "sources") is JsonObject sources ? TodoIdeasSources.From(sources) : null,
            AvailableSources = J.Get(n, "available_sources") is JsonObject available ? TaskIdeasAvailableSources.From(available) : null,
            Note = J.Str(n, "note"),
        };
    }
}
