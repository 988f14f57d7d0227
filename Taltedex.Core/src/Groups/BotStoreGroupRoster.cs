/*
 * Adapts a BotStore to the IGroupRoster view: each read of Profiles builds a new list with one
 * profile per stored row, and Loaded mirrors the store's HasRoster flag.
 */
using Taltedex.Core.Bots;

namespace Taltedex.Core.Groups;

/// <summary>
/// The group roster, sourced from <see cref="BotStore"/>: one
/// <see cref="GroupRosterProfile"/> per stored row.
/// </summary>
public sealed class BotStoreGroupRoster : IGroupRoster
{
    private readonly BotStore store;

    public BotStoreGroupRoster(BotStore store)
    {
        this.store = store;
    }

    public bool Loaded => this.store.HasRoster;

    public IReadOnlyList<GroupRosterProfile> Profiles
    {
        get
        {
            // A fresh list per get, so each caller holds its own snapshot of Rows at read time.
            var profiles = new List<GroupRosterProfile>();
            // Meta is looked up through the store's CurrentMeta by the row's Id, not taken from
            // the row.
            profiles.AddRange(this.store.Rows.Select(row => new GroupRosterProfile(row.Id)
            {
                Meta = this.store.CurrentMeta(row.Id),
                DisplayName = row.Model.DisplayName,
                BotName = row.Name,
                Head = row.Model.HeadRaw,
            }));
            return profiles;
        }
    }
}
