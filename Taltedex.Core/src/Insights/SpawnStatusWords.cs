namespace Taltedex.Core.Insights;

/// <summary>Turns the loose status words a gateway sends back into the few a person sees — never a raw word on
/// screen, and never an invented one: anything unfinished reads as Running, which is what it actually is.</summary>
public static class SpawnStatusWords
{
    /// <summary>The word a tile says. An unknown word reads as Running — never as Done.</summary>
    public static SpawnStatus Parse(string? raw) => (raw ?? "").ToLowerInvariant() switch
    {
        "queued" or "pending" or "waiting" or "starting" => SpawnStatus.Queued,
        "success" or "complete" or "finished" or "done" or "completed" or "succeeded" => SpawnStatus.Done,
        "failed" or "killed" or "errored" or "timeout" or "canceled" or "timed_out" or "cancelled" or "error" or "interrupted"
            => SpawnStatus.Failed,
        _ => SpawnStatus.Running,
    };

    /// <summary>The words the tile shows.</summary>
    public static string Word(this SpawnStatus s) => s switch
    {
        SpawnStatus.Running => "Running",
        SpawnStatus.Queued => "Queued",
        SpawnStatus.Done => "Done",
        _ => "Failed",
    };
}
