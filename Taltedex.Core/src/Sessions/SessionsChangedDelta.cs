/*
 * Turns the daemon's change events and one sidebar tree lane from JsonNode input into immutable
 * records, using RosterText helpers to read text, flags and counts and SidebarSessionRow to read
 * rows. SessionsChangedDelta tells a caller whether the project tree must refetch, which profiles
 * it touches, and which session ids were deleted in each profile. ProjectsChangedDelta gives the
 * profiles whose project rosters must reload. A delta with none of its scope keys counts as
 * legacy-empty, and callers treat it as a refresh of everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

/// <summary>
/// Typed delta for the daemon's <c>sessions_changed</c> event.  Unlike other
/// delta families this does not drive partial client state yet: the daemon
/// still instructs clients to refresh authoritatively.  The delta is still
/// modelled at the Core boundary so unrelated/full broadcasts and scope survive
/// JSON decoding.
/// </summary>
public sealed record SessionsChangedDelta(
    IReadOnlyList<string>? Profiles,
    IReadOnlyList<ProfileSessionsChange>? Changes,
    bool? FullRefresh,
    string? BroadcastId)
{
    /// <summary>    /// Has no scope keys (or none of them carry usable values).    /// </summary>
    public bool IsLegacyEmpty => Profiles is null && Changes is null &&
                                 FullRefresh is null && BroadcastId is null;

    /// <summary>    /// True when a scoped tree consumer must refetch immediately.  Full refreshes and    /// tree-visible changes qualify; summary-only/message-only changes do not.    /// </summary>
    public bool AffectsTree =>
        FullRefresh == true ||
        IsLegacyEmpty ||
        (Changes?.Any(c => c.TreeChanged || c.FullRefresh) ?? false);

    /// <summary>    /// Exact deleted ids declared for each profile, so only names known deleted are    /// pruned, never by dropping authority for the whole profile.    /// </summary>
    public IReadOnlyDictionary<string, HashSet<string>> DeletedByProfile
    {
        get
        {
            // Deleted ids from several changes for the same profile are merged. For example, two
            // changes for "a" with ["x"] and ["x","y"] give a → {x, y}. A change with null or
            // empty DeletedIds adds no key, so a missing profile means no deletions are known for
            // it.
            var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var change in Changes ?? [])
            {
                var deleted = change.DeletedIds;
                if (deleted is null || deleted.Count == 0) continue;
                // The set is created only when the first change with deleted ids for that profile
                // appears.
                if (!result.TryGetValue(change.Profile, out var set))
                    result[change.Profile] = set = new HashSet<string>();
                foreach (var id in deleted) set.Add(id);
            }
            return result;
        }
    }

    /// <summary>    /// Tree-affected profiles from a scoped delta.  Full refreshes and legacy empty    /// deltas return the declared profiles; otherwise the sorted profiles of    /// tree-visible changes, or null when there are none.    /// </summary>
    public IReadOnlyList<string>? TreeAffectedProfiles
    {
        get
        {
            // Declared Profiles are returned unchanged here and may be null. A legacy-empty delta
            // always yields null, which means there is no specific scope.
            if (FullRefresh == true || IsLegacyEmpty) return Profiles;
            // Distinct plus Order gives one sorted entry per profile, even when several changes
            // name the same profile.
            var named = (Changes ?? [])
                .Where(c => c.TreeChanged || c.FullRefresh)
                .Select(c => c.Profile)
                .Distinct()
                .Order()
                .ToList();
            // An empty result becomes null, so callers get the same "no named scope" signal as
            // when Changes is absent.
            return named.Count == 0 ? null : named;
        }
    }

    public static SessionsChangedDelta Read(JsonNode? node)
    {
        // A missing or non-array value gives null, not an empty list. Entries for which Trimmed
        // returns null are dropped. An empty array still counts as a scope key, so the delta is
        // not legacy-empty.
        IReadOnlyList<string>? profiles = node?["profiles"] is JsonArray pa
            ? [.. pa.Select(RosterText.Trimmed).OfType<string>()]
            : null;
        // Change entries that ProfileSessionsChange.Read rejects with null are skipped, not kept
        // as holes.
        IReadOnlyList<ProfileSessionsChange>? changes = node?["changes"] is JsonArray ca
            ? [.. ca.Select(ProfileSessionsChange.Read).OfType<ProfileSessionsChange>()]
            : null;
        return new SessionsChangedDelta(
            Profiles: profiles,
            Changes: changes,
            FullRefresh: RosterText.Bool(node?["full_refresh"]),
            BroadcastId: RosterText.Trimmed(node?["broadcast_id"]));
    }
}

/// <summary>
/// Typed delta for the daemon's <c>projects_changed</c> event.  It carries the
/// roster's own envelope and authoritative affected-profile sequence floor.
/// </summary>
public sealed record ProjectsChangedDelta(
    IReadOnlyList<string>? Profiles,
    IReadOnlyDictionary<string, long>? ProfileSeqs,
    bool? FullRefresh,
    string? BroadcastId)
{
    /// <summary>    /// Has no scope keys (callers refresh gateway-wide and don't use the delta).    /// </summary>
    public bool IsLegacyEmpty => Profiles is null && ProfileSeqs is null &&
                                 FullRefresh is null && BroadcastId is null;

    /// <summary>    /// Conservative refresh set for project rosters.  Like presence scope, profile_seqs    /// is an authoritative floor; any named profile requires that profile's current    /// roster even when a delayed response observed a higher sequence.    /// Profile-less partial broadcasts remain advisory.    /// </summary>
    public IReadOnlyList<string>? AffectedProfiles
    {
        get
        {
            // Unlike the sessions delta, a full refresh here returns null rather than the declared
            // profiles, so the caller reloads every roster.
            if (FullRefresh == true || IsLegacyEmpty) return null;
            // The scope is the union of declared profiles and profile_seqs keys. For example,
            // profiles ["b"] with profile_seqs {"a":3,"b":5} gives ["a","b"].
            var scope = new HashSet<string>(Profiles ?? [], StringComparer.Ordinal);
            if (ProfileSeqs is not null)
                foreach (var profile in ProfileSeqs.Keys) scope.Add(profile);
            return scope.Count == 0 ? null : scope.Order().ToList();
        }
    }

    public static ProjectsChangedDelta Read(JsonNode? node)
    {
        IReadOnlyList<string>? profiles = node?["profiles"] is JsonArray pa
            ? [.. pa.Select(RosterText.Trimmed).OfType<string>()]
            : null;
        Dictionary<string, long>? seqs = null;
        // A non-object profile_seqs is ignored. Entries whose value Count cannot read are skipped.
        // If every entry is skipped, the field stays null, which keeps the legacy-empty check
        // correct.
        if (node?["profile_seqs"] is JsonObject seqObject)
        {
            seqs = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var (profile, seqNode) in seqObject)
                if (RosterText.Count(seqNode) is { } seq) seqs[profile] = seq;
            if (seqs.Count == 0) seqs = null;
        }
        return new ProjectsChangedDelta(
            Profiles: profiles,
            ProfileSeqs: seqs,
            FullRefresh: RosterText.Bool(node?["full_refresh"]),
            BroadcastId: RosterText.Trimmed(node?["broadcast_id"]));
    }
}

/// <summary>
/// One synthetic project/sidebar lane in the daemon's unscoped
/// <c>sessions_changed</c> sidebar tree.  Session rows are decoded through the
/// same Core-owned roster row; rows that only carry the default profile are
/// attributed to the lane's profile.
/// </summary>
public sealed record ProjectTreeLaneInfo(
    string Id,
    string Label,
    string? Path,
    bool IsMain,
    bool IsKanban,
    bool IsGit,
    IReadOnlyList<SidebarSessionRow> Sessions,
    int? SessionCount)
{
    public static ProjectTreeLaneInfo? Read(JsonNode? node, string profile)
    {
        // A lane without a usable id is rejected as a whole.
        if (RosterText.Trimmed(node?["id"]) is not { } id) return null;
        var sessions = new List<SidebarSessionRow>();
        // A missing or non-array sessions value gives a lane with no rows.
        foreach (var rowNode in (node?["sessions"] as JsonArray ?? new JsonArray()))
        {
            if (SidebarSessionRow.From(rowNode) is not { } row) continue;
            // A row is reassigned only when it reports "default", the lane's profile differs, and
            // the JSON carries neither profile key. An explicit "default" is kept. For example, in
            // lane profile "work", a row with no profile key becomes Profile "work".
            if (row.Profile == "default" &&
                profile != "default" &&
                rowNode?["profile"] is null && rowNode?["profile_name"] is null)
                row = row with { Profile = profile };
            sessions.Add(row);
        }
        // Label falls back to the id. The flags are true only when Bool returns true. The count
        // reads sessionCount first, then session_count, and is narrowed to int.
        return new ProjectTreeLaneInfo(
            Id: id,
            Label: RosterText.Trimmed(node?["label"]) ?? id,
            Path: RosterText.Trimmed(node?["path"]),
            IsMain: RosterText.Bool(node?["isMain"]) == true,
            IsKanban: RosterText.Bool(node?["isKanban"]) == true,
            IsGit: RosterText.Bool(node?["isGit"]) == true,
            Sessions: sessions,
            SessionCount: (RosterText.Count(node?["sessionCount"]) ?? RosterText.Count(node?["session_count"])) is { } count
                ? (int)count : null);
    }
}
