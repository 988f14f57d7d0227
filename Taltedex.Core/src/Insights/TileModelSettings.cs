/*
 * Keeps the tiles' model settings for one account in a key-value store and feeds them to
 * TileModels.Desired. Each setting is a JSON string under its own key, built from the prefix, the
 * setting's name and the account id. Overrides and applied records are each a single JSON object
 * mapping a job key to its value, rewritten whole on every change. Plan reads all four settings
 * again on each call, and Wrote stores a plan's record after the write so the next Plan can
 * recognise its own pin.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Insights;

/// <summary>
/// The tiles' model settings: <see cref="TileModels"/>'s pick of a model for the tiles' own jobs, a
/// pick for an individual tile, and what Taltedex last wrote to each job, kept per signed-in account
/// under the hq.tileModels.* prefix in the shared app store. <see cref="TileModelApplied"/>
/// records what Taltedex wrote, so restoring a pin is never mistaken for something set by hand.
/// </summary>
public sealed class TileModelSettings
{
    public const string Prefix = "hq.tileModels.";

    private readonly IKeyValueStore store;

    public TileModelSettings(string accountId, IKeyValueStore store)
    {
        this.store = store;
        this.AccountId = accountId;
    }

    public string AccountId { get; }

    /// <summary>
    /// Example: Key("default", "a1") gives "hq.tileModels.default|a1".
    /// </summary>
    public static string Key(string name, string accountId) => Prefix + name + "|" + accountId;

    private string KeyOf(string name) => Key(name, this.AccountId);

    private JsonNode? Read(string name)
    {
        string? raw = this.store.Get(this.KeyOf(name));
        // A missing or empty stored value reads as null without parsing.
        return raw is { Length: > 0 } ? J.Parse(raw) : null;
    }

    /// <summary>
    /// Writing a null node passes null to the store's Set.
    /// </summary>
    private void Write(string name, JsonNode? node) => this.store.Set(this.KeyOf(name), node?.ToJsonString());

    public TileModelPick? DefaultModel
    {
        get => TileModelPick.FromJson(this.Read("default"));
        set => this.Write("default", value?.ToJson());
    }

    /// <summary>
    /// The fallback that goes with a picked model.
    /// </summary>
    public TileModelPick? FallbackModel
    {
        get => TileModelPick.FromJson(this.Read("fallback"));
        set => this.Write("fallback", value?.ToJson());
    }

    /// <summary>The pick for one job, if any.</summary>
    public TileModelPick? Override(string jobKey)
    {
        // A stored value that is not a JSON object is treated as having no overrides.
        JsonObject? all = this.Read("overrides") as JsonObject;
        return all is null ? null : TileModelPick.FromJson(all[jobKey]);
    }

    public void SetOverride(TileModelPick? pick, string jobKey)
    {
        // Read-modify-write of the whole map: other jobs' entries are kept as they were read.
        JsonObject all = this.Read("overrides") as JsonObject ?? [];
        if (pick is null)
        {
            all.Remove(jobKey);
        }
        else
        {
            all[jobKey] = pick.ToJson();
        }

        // An emptied map is written as null rather than as an empty object.
        this.Write("overrides", all.Count == 0 ? null : all);
    }

    /// <summary>What Taltedex last wrote to one job, if it wrote anything.</summary>
    public TileModelApplied? Applied(string jobKey)
    {
        JsonObject? all = this.Read("applied") as JsonObject;
        return all is null ? null : TileModelApplied.FromJson(all[jobKey]);
    }

    public void SetApplied(TileModelApplied? record, string jobKey)
    {
        // Same whole-map pattern as SetOverride; a null record removes the job's entry, which is
        // how a plan that takes the pin off forgets the job.
        JsonObject all = this.Read("applied") as JsonObject ?? [];
        if (record is null)
        {
            all.Remove(jobKey);
        }
        else
        {
            all[jobKey] = record.ToJson();
        }

        this.Write("applied", all.Count == 0 ? null : all);
    }

    /// <summary>What should change on this job: its tile's own pick, given, wins over the tiles' default.</summary>
    /// <param name="carriedFallbacks">What the job carries now; null when unknown, and then the record
    /// stands in for it.</param>
    public TileModels.Plan? Plan(TileCronJob job, IReadOnlyList<TileModelPick>? carriedFallbacks = null) =>
        TileModels.Desired(job, this.Override(job.Key), this.DefaultModel, this.FallbackModel, this.Applied(job.Key), carriedFallbacks);

    /// <summary>Records what was written, so the next pass can tell its pin from one somebody sets by hand.</summary>
    public void Wrote(TileModels.Plan plan, string jobKey) => this.SetApplied(plan.Record, jobKey);
}
