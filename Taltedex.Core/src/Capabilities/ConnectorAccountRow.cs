using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One authenticated account of a connector, as Cinder reports it — the row the connector detail screen lists.
/// </summary>
/// <remarks>
/// Several accounts of one service live side by side (a work mail account and a personal one), so a row is
/// named by its alias when the person chose one, else by the provider label.
/// <para>
/// <paramref name="Status"/> values <c>expired</c>, <c>failed</c>, <c>inactive</c> and <c>revoked</c> mean the
/// account needs a person to connect it again.
/// </para>
/// </remarks>
public sealed record ConnectorAccountRow(
    string ConnectionId,
    string Connector,
    string Status,
    string StatusReason,
    string Label,
    string? Alias,
    bool Active,
    string CreatedAt,
    string UpdatedAt,
    bool Disabled = false)
{
    /// <summary>The name an account shows in lists and titles — the alias the person chose, else the provider label.</summary>
    public string Name => Alias ?? Label;

    /// <summary>Whether the account still needs a person to connect it — the shells offer Reconnect rather than Retry.</summary>
    public bool NeedsReconnect => Status is "expired" or "failed" or "inactive" or "revoked";

    /// <summary>
    /// The status as a word a person reads, not the provider's code. A <c>disabled</c> account is one a
    /// reconnect has replaced, so it reads <c>Replaced by a reconnect</c>. An <c>active</c> account has no
    /// status words.
    /// </summary>
    /// <returns>The provider <c>status</c> with its first letter upper-cased as a fallback for a status this build has no words for.</returns>
    public string? StatusWords => Disabled
        ? "Replaced by a reconnect"
        : Status switch
        {
            "active" => null,
            "expired" => "Access expired",
            "failed" => "Couldn’t connect",
            "inactive" => "Inactive",
            "pending" => "Waiting for sign-in",
            "revoked" => "Access revoked",
            _ => Status.Length == 0 ? Status : char.ToUpperInvariant(Status[0]) + Status[1..],
        };

    /// <summary>An alias must be a handle that will not collide: lowercase, digits and dashes, starting with a letter or digit.</summary>
    public static bool AliasValid(string alias) => Regex.IsMatch(alias, "^[a-z0-9][a-z0-9-]{0,31}$");

    /// <summary>The shells refuse an alias before spending a round trip on one the provider would reject.</summary>
    public static string? AliasProblem(string alias, IEnumerable<ConnectorAccountRow> among, string? renaming = null)
    {
        // Format is checked before uniqueness, so a malformed alias reports AliasInvalid even when
        // another account holds it. The pattern allows 1 to 32 characters: "work-2" passes, while
        // "-work", "Work" and the empty string fail.
        if (!AliasValid(alias)) return AccountWords.AliasInvalid;
        // Passing the account's own ConnectionId as renaming lets a rename keep its current alias
        // without reading as taken. With renaming null, any matching account collides. The
        // comparison is exact, and accounts without an alias never match.
        if (among.Any(a => a.Alias == alias && a.ConnectionId != renaming)) return AccountWords.AliasTaken;
        // Null means no problem, and the shell may send the alias.
        return null;
    }
}
