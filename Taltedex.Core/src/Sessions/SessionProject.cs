using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

/// A bridge project, as it comes off the tree/projects responses.
public sealed record SessionProject(string Id, string Label, string Root, IReadOnlyList<string> Paths, bool IsAuto = false)
{
    /// Projects off a recursive tree response ({projects:[...]}).
    public static List<SessionProject> DecodeTree(JsonNode? json)
    {
        var result = new List<SessionProject>();
        var rows = json?["projects"] as JsonArray ?? new JsonArray();
        foreach (var p in rows)
        {
            if (RosterText.Trimmed(p?["id"]) is not string id) continue;
            // Both camelCase and snake_case flags are accepted.
            var isSystem = (RosterText.Bool(p?["isNoProject"]) ?? false)
                || (RosterText.Bool(p?["is_no_project"]) ?? false);
            if (isSystem) continue;
            var label = RosterText.Trimmed(p?["label"])
                ?? RosterText.Trimmed(p?["name"])
                ?? id;
            var repos = p?["repos"] as JsonArray ?? new JsonArray();
            var primary = RosterText.Trimmed(p?["path"]) ?? RosterText.Trimmed(p?["primary_path"]);
            var reposPaths = repos.Select(r => RosterText.Trimmed(r?["path"])).OfType<string>().ToList();
            var groupPaths = repos.SelectMany(r =>
                    (r?["groups"] as JsonArray ?? new JsonArray())
                        .Select(g => RosterText.Trimmed(g?["path"]))
                        .OfType<string>())
                .ToList();
            var root = primary ?? reposPaths.FirstOrDefault();
            // A project needs a primary or repo path. Group paths alone do not count, and the
            // project is skipped.
            if (root == null) continue;
            // The primary path comes first, then repo paths, then group paths. Duplicates are
            // kept.
            var paths = new List<string>();
            if (primary != null) paths.Add(primary);
            paths.AddRange(reposPaths);
            paths.AddRange(groupPaths);
            var isAuto = (RosterText.Bool(p?["isAuto"]) ?? false) || (RosterText.Bool(p?["is_auto"]) ?? false);
            result.Add(new SessionProject(id, label, root, paths, isAuto));
        }
        return result;
    }

    /// Owning project id for a session cwd, or null. The longest matching path wins.
    public static string? OwnerOf(string? cwd, IEnumerable<SessionProject> projects)
    {
        var trimmed = cwd?.Trim();
        // A null or whitespace-only cwd has no owner.
        if (string.IsNullOrEmpty(trimmed)) return null;
        (string id, int len)? best = null;
        foreach (var p in projects)
        {
            foreach (var path in p.Paths)
            {
                // Exact match, or cwd is strictly under path (path + "/").
                if (trimmed != path && !trimmed.StartsWith(path.EndsWith('/') ? path : path + "/"))
                    continue;
                // Strict greater-than means a tie in path length keeps the project enumerated
                // first.
                if (path.Length > (best?.len ?? -1)) best = (p.Id, path.Length);
            }
        }
        return best?.id;
    }

    /// A fresh managed checkout path under ~/Projects for a new AUTO project.
    public static string AutoFolder(string name, int attempt = 1)
    {
        var slug = new System.Text.StringBuilder();
        foreach (var ch in name.ToLowerInvariant())
        {
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9'))
                slug.Append(ch);
            else if (slug.Length > 0 && slug[^1] != '-')
                slug.Append('-');
        }
        var s = slug.ToString();
        if (s.Length > 64) s = s[..64];
        // Trimming after the 64-character cut also drops a hyphen left at the cut. For example,
        // "My App!" slugs to "my-app-" and ends as "my-app".
        s = s.TrimEnd('-');
        // Names with no ASCII letters or digits fall back to "project".
        if (s.Length == 0) s = "project";
        // Attempt 1 or less adds no suffix, and attempt 2 gives "~/Projects/my-app-2". The suffix
        // comes after the 64 cap, so it can exceed 64.
        return $"~/Projects/{s}" + (attempt > 1 ? $"-{attempt}" : "");
    }
}

// SessionGroup stands in SessionModels.cs; the repeat of it (same members) that stood here is left out (SessionWire.swift.2.cs).

/// A minimal (key,label) entry for the bridge's loose project surface (/projects,
/// the add-project response). Distinct from the canonical SessionProject record.
public sealed record SessionProjectEntry(string Key, string Label);
