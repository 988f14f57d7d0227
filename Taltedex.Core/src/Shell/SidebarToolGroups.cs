/*
 * Sorts an installed tool list into the fixed sidebar categories. Partition walks the static
 * definition table in order and seats each installed tool in the first category that names it.
 * Anything left over goes into a trailing catch-all group, and IsToolsHeaderKey recognises the
 * keys these groups carry.
 */
namespace Taltedex.Core.Shell;

/// Splits a flat tool list into nested sidebar groups, in the portable shell.
/// Presentation only — every tool stays a first-class sidebar item, just
/// re-housed into a sub-collapsible without inventing a synthetic "Tools"
/// screen.
public static class SidebarToolGroups
{
    /// Fixed category definitions, in display order, with stable keys so the
    /// collapse state survives a re-launch.
    private static readonly (string Key, string Title, string[] PlaceIds)[] Definitions =
    {
        ("tools:work", "Productivity", new[] { "quick-actions", "briefs", "tasks", "kanban", "tiles" }),
        ("tools:workspace", "Workspace", new[] { "files", "review", "terminal", "coding-pipeline", "project-repo" }),
        ("tools:monitor", "Monitor", new[] { "command-center", "usage", "spawn-tree", "star-map" }),
        ("tools:setup", "Integrations", new[] { "marketplace", "profiles", "messaging", "capabilities", "webhooks", "phone-calls", "import-sessions" }),
    };

    /// True for either the parent "tools" key or a per-category key — the
    /// family the sidebar's expand/collapse collections are migrated between
    /// when the preference's type changes shape.
    public static bool IsToolsHeaderKey(string key)
        => key == "tools" || key.StartsWith("tools:", StringComparison.Ordinal);

    /// One sidebar group: its stable key, title and member tool ids.
    public sealed record Group(string Key, string Title, IReadOnlyList<string> PlaceIds);

    /// Groups follow the definition order, and each group lists its installed
    /// tools in the definition's order. A known tool already assigned to an
    /// earlier group is NOT seated a second time; tools matching no category
    /// drop, in their input order, into a trailing "More Tools" bucket that is
    /// emitted only when it has members.
    public static List<Group> Partition(IReadOnlyList<string> toolIds)
    {
        // The set gives constant-time membership checks, so the category order, not the input
        // order, decides member order within a group.
        var installed = toolIds.ToHashSet(StringComparer.Ordinal);
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<Group>();
        foreach (var (key, title, placeIds) in Definitions)
        {
            var members = new List<string>();
            foreach (var id in placeIds)
            {
                // assigned.Add returns false for an id already seated, so a tool named by two
                // definitions lands only in the earlier one; for example, if "files" were also
                // listed under Monitor it would stay in Workspace.
                if (installed.Contains(id) && assigned.Add(id))
                {
                    members.Add(id);
                }
            }
            // Categories with no installed tools are skipped, so no group is ever emitted empty.
            if (members.Count > 0)
            {
                result.Add(new Group(key, title, members));
            }
        }
        // Leftovers keep input order and are filtered straight from toolIds, so an unassigned id
        // repeated in the input appears here as often as it was given; for example, [tasks, foo,
        // files] yields Productivity [tasks], Workspace [files], More Tools [foo].
        var other = toolIds.Where(id => !assigned.Contains(id)).ToList();
        if (other.Count > 0)
        {
            result.Add(new Group("tools:other", "More Tools", other));
        }
        return result;
    }
}
