namespace Taltedex.Core.Chat;

using System.Text.Json.Nodes;

/// <summary>Which bot backends keep a thread, on which server.</summary>
public sealed record BotThreadLink(
    string StoredId,
    string Profile,
    string ParentId,
    double StartedAt,
    int? AnchorRow = null)
{
    /// <summary>Most recent links a thread keeps.</summary>
    public const int MaxKept = 200;

    /// <summary>Encode: <c>{ storedId, profile, parentId, startedAt, anchorRow? }</c>.</summary>
    public JsonObject ToJson()
    {
        JsonObject o = new()
        {
            ["storedId"] = StoredId,
            ["profile"] = Profile,
            ["parentId"] = ParentId,
            ["startedAt"] = StartedAt,
        };
        // anchorRow is left out when null, and Decode then reads it back as null.
        if (AnchorRow is { } row)
        {
            o["anchorRow"] = row;
        }
        return o;
    }

    /// <summary>Decode; a malformed entry is dropped.</summary>
    public static List<BotThreadLink> Decode(JsonNode? node)
    {
        // Anything other than an array, including null, decodes to no links.
        if (node is not JsonArray arr)
        {
            return [];
        }

        List<BotThreadLink> links = [];
        foreach (JsonNode? item in arr)
        {
            string? storedId = J.Str(item, "storedId")?.Trim();
            string? profile = J.Str(item, "profile")?.Trim();
            string? parentId = J.Str(item, "parentId")?.Trim();
            double? startedAt = J.Num(item, "startedAt");
            // Trimming turns a whitespace-only field into an empty one, which drops the entry like
            // a missing field.
            if (!string.IsNullOrEmpty(storedId) &&
                !string.IsNullOrEmpty(profile) &&
                !string.IsNullOrEmpty(parentId) &&
                startedAt is { } at)
            {
                links.Add(new BotThreadLink(
                    storedId,
                    profile,
                    parentId,
                    at,
                    J.Int(item, "anchorRow") is { } row ? (int)row : null));
            }
        }

        return links;
    }

    /// <summary>The three-way merge for bot links.</summary>
    /// <remarks>
    /// <c>Rebase</c>: links dropped on either side since the base stay dropped,
    /// all others from both sides are kept; <c>Replace</c>: the remote links
    /// only; <c>FirstContact</c>: remote and local links together.
    /// </remarks>
    public static List<BotThreadLink> Merged(
        IReadOnlyList<BotThreadLink> local,
        IReadOnlyList<BotThreadLink> remote,
        IReadOnlyList<BotThreadLink> @base,
        MergePolicy policy)
    {
        List<BotThreadLink> Dedupe(IEnumerable<BotThreadLink> items)
        {
            // Deduplicated by (profile, storedId), newest first, capped at MaxKept.
            HashSet<(string Profile, string Id)> seen = [];
            List<BotThreadLink> kept = [];

            // OrderByDescending is stable, so among equal StartedAt values the earlier input wins:
            // remote in FirstContact, local in Rebase.
            foreach (BotThreadLink link in items.OrderByDescending(x => x.StartedAt))
            {
                // The first link seen for a key is its newest, so older duplicates are dropped.
                if (seen.Add((link.Profile, link.StoredId)))
                {
                    kept.Add(link);
                }

                // The cap is checked after the add, so skipped duplicates never count toward it.
                if (kept.Count == MaxKept)
                {
                    break;
                }
            }

            return kept;
        }

        List<BotThreadLink> Rebase()
        {
            // Record equality compares every field, in order. When local is unchanged since the
            // base, the remote side is taken as it is.
            if (local.SequenceEqual(@base))
            {
                return Dedupe(remote);
            }

            HashSet<(string Profile, string Id)> baseKeys
                = @base.Select(x => (x.Profile, x.StoredId)).ToHashSet();

            HashSet<(string Profile, string Id)> localKeys
                = local.Select(x => (x.Profile, x.StoredId)).ToHashSet();

            HashSet<(string Profile, string Id)> remoteKeys
                = remote.Select(x => (x.Profile, x.StoredId)).ToHashSet();

            // Keys removed on either side since the base stay removed;
            // everything else from both sides is kept.
            HashSet<(string, string)> removed = baseKeys.Except(localKeys)
                .Union(baseKeys.Except(remoteKeys))
                .ToHashSet();

            // Example: base {A,B}, local {A,C}, remote {B} gives removed {A,B}, so only C
            // survives. Only keys present in the base can count as removed, so keys new on either
            // side are kept.
            return Dedupe(local.Concat(remote)
                .Where(x => !removed.Contains((x.Profile, x.StoredId))));
        }

        return policy switch
        {
            MergePolicy.Replace => Dedupe(remote),
            MergePolicy.FirstContact => Dedupe(remote.Concat(local)),
            _ => Rebase(),
        };
    }

    /// <summary>Which three-way merge a bot's links take.</summary>
    public enum MergePolicy
    {
        /// <summary>The remote links replace the local ones.</summary>
        Replace,

        /// <summary>Remote and local links are combined.</summary>
        FirstContact,

        /// <summary>Both sides are rebased on the base.</summary>
        Rebase,
    }
}
