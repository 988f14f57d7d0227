namespace Taltedex.Core.Gateways;

/// <summary>One saved gateway as the sidebar lists it.</summary>
/// <remarks>
/// The URL is the identity; Label is whatever the user called it.
/// HostAndPort is kept apart so the host can be dropped when
/// nothing else on the list shares the name. AccountName is the
/// account this gateway signed in with.
/// </remarks>
public sealed record GatewayRow(
    string Key,
    Uri Url,
    string Title,
    string Subtitle,
    string Label,
    string HostAndPort,
    string AccountName,
    bool IsCurrent,
    bool HasSession,
    int News,
    bool Unreachable)
{
    /// <summary>What a menu or the accessible description reads second: the state, or the host that tells two gateways with the same name apart.</summary>
    public string MenuStatus(IReadOnlyList<GatewayRow> all)
    {
        // The first state that applies wins: in use, then signed out, then unreachable, then news.
        // A null news label adds nothing.
        var state = IsCurrent ? "In Use"
            : !HasSession ? "Signed Out"
            : Unreachable ? "Can’t Reach"
            : GatewayNews.NewsLabel(News);

        // The host is shown only when another row with a different key has exactly the same title.
        // The comparison is ordinal and case-sensitive.
        var needsHost = all.Any(r => r.Key != Key && r.Title == Title);

        // Empty parts are dropped, so no stray " · " appears. With nothing to say the result is
        // "".
        return string.Join(" · ", new[] { needsHost ? HostAndPort : "", state ?? "" }
            .Where(s => s.Length > 0));
    }
}
