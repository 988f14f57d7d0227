#pragma warning disable CS8632
namespace Taltedex.Core.Jobs;

/// <summary>
/// Everything the job editor holds.
/// </summary>
public sealed record JobForm
{
    public string Profile { get; set; } = "default";
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
    public JobFrequency Frequency { get; set; } = JobFrequency.Daily;
    /// <summary>
    /// When the preset has no expression, the schedule starts empty.
    /// </summary>
    public string Schedule { get; set; } = JobFrequencies.PresetExpr(JobFrequency.Daily) ?? "";
    public string Deliver { get; set; } = "local";
    public JobModelChoice Model { get; set; } = null!;
    public string BlueprintKey { get; set; } = "";
    public Dictionary<string, string> Slots { get; set; } = [];
    public bool RunNow { get; set; }

    /// <summary>
    /// A copy whose slot dictionary is its own: the one part of the record a caller can mutate behind a
    /// `with` expression.
    /// </summary>
    public JobForm Copy() => this with { Slots = new Dictionary<string, string>(Slots) };

    /// <summary>
    /// Value equality over the editor's fields. The slot dictionary is compared entry for entry, which the
    /// record's own equality does not do for a dictionary.
    /// </summary>
    public bool Equals(JobForm? o) =>
        o is not null
        && Profile == o.Profile && Name == o.Name && Prompt == o.Prompt && Frequency == o.Frequency
        && Schedule == o.Schedule && Deliver == o.Deliver && Model == o.Model
        && BlueprintKey == o.BlueprintKey && RunNow == o.RunNow
        && Slots.Count == o.Slots.Count && Slots.All(kv => o.Slots.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>
    /// Equal forms always share these four fields, so the hash agrees with Equals. Slots are left
    /// out because dictionary order is not part of equality.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Profile, Name, Prompt, Schedule);
}
