using System.Text.Json;

namespace Taltedex.Core.Capabilities;

/// <summary>Connection progress, inside the `connectors` event's `connection` key.</summary>
public sealed record ConnectionOperation(
    string OpId,
    IReadOnlyList<string> Connectors,
    long Seq,
    double DeadlineAt,
    bool Settled,
    string SettledBy,
    IReadOnlyList<ConnectionTarget> Targets
)
{
    /// <summary>
    /// Returns null when no target has this name; if names repeat, the first match wins.
    /// </summary>
    public ConnectionTarget Target(string slug) => Targets.FirstOrDefault(t => t.Name == slug);

    /// <summary>First non-null connect URL — also the fetch fallback.</summary>
    public string Link => Targets.FirstOrDefault(t => t.ConnectUrl is not null)?.ConnectUrl;

    /// <summary>
    /// Apply a peer's snapshot, applied only when its seq beats what we've seen —
    /// strictly on the connection_id-keyed broadcast topic, <c>>=</c> on unicast so
    /// bootstrap + event pair. Otherwise <c>null</c>. A target goes <c>initiated</c> once:
    /// <c>connect_url</c> and <c>connection_id</c> keep the first value a slower peer already
    /// resolved, and an empty newer one leaves it alone. A snapshot that newly moves a target
    /// to <c>initiated</c> does not inherit the earlier connect URL.
    /// </summary>
    public ConnectionOperation Applying(ConnectionOperation snapshot, bool broadcast)
    {
        // A snapshot for another operation, or a stale one, yields null. Broadcast needs a
        // strictly higher seq, while unicast also accepts an equal seq.
        if (snapshot.OpId != OpId || (broadcast ? snapshot.Seq <= Seq : snapshot.Seq < Seq))
            return null;
        // The result follows the snapshot's target list, so a target the snapshot omits is
        // dropped.
        var targets = snapshot.Targets.Select(t =>
        {
            var old = Targets.FirstOrDefault(h => h.Name == t.Name);
            if (old is null) return t;
            var closes = t.State == ConnectionTargetState.Initiated && old.State != ConnectionTargetState.Initiated;
            var settled = t with
            {
                ConnectUrl = t.ConnectUrl ?? (!closes && t.State == ConnectionTargetState.Initiated ? old.ConnectUrl : null),
                ConnectionId = t.ConnectionId.Length > 0 ? t.ConnectionId : old.ConnectionId,
            };
            return settled;
        }).ToList();
        return this with { Seq = snapshot.Seq, DeadlineAt = snapshot.DeadlineAt, Settled = snapshot.Settled,
            SettledBy = snapshot.SettledBy, Targets = targets };
    }
}

/// <summary>
/// One connector's slice of a <see cref="ConnectionOperation"/> — what the host surfaces
/// on the connection cell and the success wording names. <c>State</c> is the legacy vocabulary.
/// </summary>
public sealed record ConnectionTarget(
    string Name,
    ConnectionTargetState State,
    string Detail,
    string ConnectUrl,
    string ConnectionId
);
