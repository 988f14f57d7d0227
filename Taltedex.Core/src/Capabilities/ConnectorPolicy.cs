using System.Text.Json;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One rules map's sections — flat slugs, groups expanded at the source:
/// <list type="bullet">
/// <item>A concrete <c>allowed</c> list means "only these". <c>denied</c> has no
/// source — the resolved <c>get</c> view never carries it — so it stays for
/// the <c>set</c> body only.</item>
/// <item><c>tags_enable</c>/<c>tags_disable</c> match a tool's advertised <c>hints</c>.</item>
/// <item><c>tools</c> disables named tools, only where the connector is on.</item>
/// <item><c>revision</c> is a CAS token — stamped and echoed, never parsed.</item>
/// </list>
/// </summary>
public sealed record ConnectorPolicyRules(
    IReadOnlySet<string> Allowed,
    IReadOnlySet<string> Denied,
    string Revision,
    IReadOnlyList<string> TagsEnable,
    IReadOnlyList<string> TagsDisable,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Tools
)
{
    /// <summary>
    /// A null Allowed sets no allow-list. Denied is read unconditionally, so it must be a set,
    /// empty when unused.
    /// </summary>
    public bool Allows(string slug) =>
        (Allowed is null || Allowed.Contains(slug)) && !Denied.Contains(slug);
}

/// <summary>
/// Everything one connector's card in the hub needs: the cell.
/// </summary>
public sealed record ConnectorPolicyView(
    ConnectorPolicyRules Member,
    IReadOnlyList<ConnectorPolicyRules> Others
)
{
    public static readonly ConnectorPolicyView Empty = new(null, Array.Empty<ConnectorPolicyRules>());

    /// <summary>
    /// With no member rules, every connector counts as enabled.
    /// </summary>
    public bool MemberEnables(string slug) => Member?.Allows(slug) ?? true;
    /// <summary>
    /// One refusing map is enough to lock, and with no other maps nothing locks.
    /// </summary>
    public bool OrgLocks(string slug) => Others.Any(o => !o.Allows(slug));

    /// <summary>
    /// A connector with no entry yields an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> MemberDisabledTools(string slug) =>
        Member?.Tools.GetValueOrDefault(slug) ?? Array.Empty<string>();

    /// <summary>The member's own CAS token — what <c>policy.set</c> echoes back.</summary>
    public string MemberRevision => Member?.Revision;

    /// <summary>Tools the org refuses across this connector's tool list.</summary>
    public HashSet<string> OrgLockedTools(string slug, IEnumerable<ConnectorTool> tools)
    {
        var locked = new HashSet<string>();
        foreach (var org in Others)
        {
            locked.UnionWith(org.Tools.GetValueOrDefault(slug) ?? Array.Empty<string>());
            // tools is walked once per org map, so it must be re-enumerable.
            foreach (var tool in tools)
            {
                var hints = tool.Hints.ToHashSet();
                // A disable-tag hit bans a tool. A non-empty enable list bans tools matching none
                // of its tags, so enable ["read"] locks a tool hinted only ["write"].
                var banned = org.TagsDisable.Any(hints.Contains)
                    || (org.TagsEnable.Count > 0 && !org.TagsEnable.Any(hints.Contains));
                if (banned) locked.Add(tool.Slug);
            }
        }
        return locked;
    }
}
