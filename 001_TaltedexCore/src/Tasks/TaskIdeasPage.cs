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
        return new(on, bot, at, max, running, at0, ideas);
    }
}
