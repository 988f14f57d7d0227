using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// Everything the managed-apps tabs need, loaded together.
/// 
/// It is the four IxdaZo loads (<c>AppsTabs.svelte</c> over
/// <c>loadPlatformConnectorApps</c>): the providers, the connectors on them, the accounts
/// behind those, and the policy. The list answers "is this account even using HQ", which is
/// the line between offering to connect a service and offering a Taltedex that cannot.
/// 
public sealed class ManagedAppsState
{
    /// <summary>
    /// Starts Loading with empty collections and an empty policy, so Apps and Waiting can be read
    /// before the first reload.
    /// </summary>
    public ManagedAppsState(ManagedConnectorsApi api, string profile)
    {
        Profile = profile;
        Api = api;
        Phase = new ManagedPhase.Loading();
        Catalog = Array.Empty<ConnectorCatalogRow>();
        List = Array.Empty<ConnectorListRow>();
        Accounts = Array.Empty<ConnectorAccountRow>();
        Policy = ConnectorPolicyView.Empty;
        Operations = new Dictionary<string, ConnectionOperation>();
        Abandoned = new HashSet<string>();
    }

    public string Profile { get; }

    public ManagedConnectorsApi Api { get; }

    public ManagedPhase Phase { get; private set; }

    /// Provider metadata. Only has what the run mode has.
    public IReadOnlyList<ConnectorCatalogRow> Catalog { get; private set; }

    public IReadOnlyList<ConnectorListRow> List { get; private set; }

    public IReadOnlyList<ConnectorAccountRow> Accounts { get; private set; }

    public ConnectorPolicyView Policy { get; private set; }

    /// The policy did not come back, but the list did. HQ shows connect/manage then,
    /// and assumes you are allowed — it never disables on failure. So does this.
    public ConnectorFailure PolicyFailure { get; private set; }

    public ConnectorFailure CatalogFailure { get; private set; }

    /// Recent and in-flight operations, by op id.
    public Dictionary<string, ConnectionOperation> Operations { get; }

    /// Slugs we have left. One run can carry several providers; leaving one of them has
    /// to settle what is shown for that provider only, so a later run in which it comes
    /// back is not decided by something from before.
    public HashSet<string> Abandoned { get; }

    public DateTimeOffset? LoadedAt { get; private set; }

    /// The owned catalogue: what the install currently serves, joined with the provider
    /// metadata, the accounts behind each service, policy and any operation underway.
    public IReadOnlyList<ManagedApp> Apps =>
        ManagedJoin.Apps(Catalog, List, Accounts, Policy,
            PolicyFailure is null && Policy.Member is not null, Abandoned);

    public ManagedApp? App(string slug) => Apps.FirstOrDefault(a => a.Slug == slug);

    /// The operation currently speaking to one connector. It can carry more than it —
    /// several can share a run — which is why what a connector says lives on its target.
    public ConnectionOperation? OperationFor(string slug)
    {
        // Picks the earliest unsettled operation by Seq, else the latest settled one. With Seq 3
        // settled, 5 live and 7 settled, this gives 5; with 5 also settled, 7.
        var ops = Operations.Values.Where(o => o.Connectors.Contains(slug)).OrderBy(o => o.Seq).ToList();
        return ops.FirstOrDefault(o => !o.Settled) ?? ops.LastOrDefault();
    }

    /// Whether a connector is mid-connect: the run is live and the target has not
    /// reported yet, or is connecting or waiting on the account itself.
    public bool Waiting(string slug)
    {
        // An abandoned slug never counts as waiting, even while its run is still live.
        var op = OperationFor(slug);
        return op is not null
               && !op.Settled
               && !Abandoned.Contains(slug)
               && (op.Target(slug) is not { } target
                   || target.State is ConnectionTargetState.Connecting or ConnectionTargetState.AwaitingAccount);
    }

    /// <summary>
    /// Turns any exception into a ConnectorFailure, so one failing read cannot stop the others and
    /// Task.WhenAll below never throws.
    /// </summary>
    static async Task<(T? Value, ConnectorFailure Failure)> Attempt<T>(Func<Task<T>> work)
    {
        try { return (await work(), null); }
        catch (Exception e) { return (default, ConnectorFailure.From(e)); }
    }

    /// Loads the list, catalogue, accounts and policy together. The list decides the
    /// phase; the others only fill in what they can.
    public async Task ReloadAsync()
    {
        // All four reads start before any await, so they run at once.
        var listRead = Attempt(() => Api.ListAsync(Profile));
        var catalogRead = Attempt(() => Api.CatalogAsync(Profile));
        var accountsRead = Attempt(() => Api.AccountsAsync(Profile));
        var policyRead = Attempt(() => Api.PolicyAsync(Profile));

        await Task.WhenAll(listRead, catalogRead, accountsRead, policyRead);

        var (list, listFailure) = await listRead;
        if (listFailure is not null)
        {
            // These three outcomes clear everything loaded, so data from before is not shown
            // against a server that cannot answer.
            if (listFailure.Reason == ConnectorErrorReason.NeedsQuavavanAuth) { Phase = new ManagedPhase.SignedOut(); Clear(); return; }
            if (listFailure.Reason == ConnectorErrorReason.ConnectorsUnavailable) { Phase = new ManagedPhase.Unavailable(); Clear(); return; }
            if (listFailure.TooOld) { Phase = new ManagedPhase.TooOld(); Clear(); return; }
            // Keep what we had: a transient failure shouldn't blank the catalogue.
            if (Phase is not ManagedPhase.Ready) Phase = new ManagedPhase.Failed(listFailure.Words("Couldn’t reach the managed apps."));
            return;
        }

        // Only an explicit false makes the feature unavailable. A missing value is treated as
        // available.
        if (list!.Available == false) { Phase = new ManagedPhase.Unavailable(); Clear(); return; }
        List = list.Connectors;

        var (catalog, catalogFailure) = await catalogRead;
        // A failed catalogue read keeps the previous catalogue and records why.
        if (catalog is not null) { Catalog = catalog; CatalogFailure = null; }
        else CatalogFailure = catalogFailure;

        // A failed accounts read is dropped without a trace, and the previous accounts stay.
        var (accounts, _) = await accountsRead;
        if (accounts is not null) Accounts = accounts;

        var (policy, policyFailure) = await policyRead;
        if (policy is not null) { Policy = policy; PolicyFailure = null; }
        else PolicyFailure = policyFailure;

        Phase = new ManagedPhase.Ready();
        // Only set on the path that reaches Ready.
        LoadedAt = DateTimeOffset.UtcNow;
    }

    /// Re-reads the accounts and what is owned without the heavier what's-available
    /// catalogue — for the load that settles an operation, where discovering connectors
    /// again is not the question being asked.
    public async Task ReloadAccountsAndListAsync()
    {
        // Failures here are ignored. Phase, LoadedAt and the failure fields are never touched.
        var (accounts, _) = await Attempt(() => Api.AccountsAsync(Profile));
        if (accounts is not null) Accounts = accounts;

        var (list, _) = await Attempt(() => Api.ListAsync(Profile));
        if (list is not null) List = list.Connectors;
    }

    public async Task ReloadPolicyAsync()
    {
        var (policy, failure) = await Attempt(() => Api.PolicyAsync(Profile));
        if (policy is not null) { Policy = policy; PolicyFailure = null; }
        else PolicyFailure = failure;
    }

    /// <summary>
    /// Operations and Abandoned are kept, so runs in flight still settle after a sign-out or an
    /// unavailable answer.
    /// </summary>
    void Clear()
    {
        Catalog = Array.Empty<ConnectorCatalogRow>();
        List = Array.Empty<ConnectorListRow>();
        Accounts = Array.Empty<ConnectorAccountRow>();
        Policy = ConnectorPolicyView.Empty;
        PolicyFailure = null;
        CatalogFailure = null;
    }

    /// Adopts what HQ just decided, if it is about something we asked for.
    public bool Apply(JsonNode payload)
    {
        var op = ManagedWire.Operation(payload);
        // Payloads for ids this state never stored are ignored.
        if (op is null || !Operations.TryGetValue(op.OpId, out var existing))
            return false;

        var merged = existing.Applying(op, true);
        // A null from Applying means the update is not adopted, and the stored operation stays as
        // it was.
        if (merged is null) return false;
        Operations[merged.OpId] = merged;
        return true;
    }

    public void Remember(ConnectionOperation op, string slug)
    {
        // Connecting a slug again undoes leaving it.
        Abandoned.Remove(slug);

        // Replace rather than accumulate, so a desktop that connects and disconnects
        // all day doesn't grow this without end.
        foreach (var key in Operations.Where(p => p.Value.Settled && p.Value.Connectors.Contains(slug))
                                      .Select(p => p.Key).ToList())
            Operations.Remove(key);

        Operations[op.OpId] = op;
    }

    /// Adopts the accepted id, which is where we will be told what happened.
    public void Store(ConnectionOperation op)
    {
        if (Operations.TryGetValue(op.OpId, out var existing))
        {
            // Don't replace a live operation's state with another snapshot of it;
            // merge the snapshot into what we already have.
            var updated = existing.Applying(op, false);
            if (updated is not null)
            {
                Operations[op.OpId] = updated;
                return;
            }
        }

        // An id that is already known is never overwritten by a raw snapshot. If the merge
        // declined, the stored operation stays.
        if (!Operations.ContainsKey(op.OpId))
            Operations[op.OpId] = op;
    }
}
