using System;
using System.Collections.Generic;

namespace Taltedex.Core.Insights;

/// <summary>One reachable cluster: its rule, and its visible frame on screen.</summary>
/// <param name="Index"><see cref="StarMapLayout.Clusters"/> index.</param>
/// <param name="Category">The cluster rule's stable key.</param>
/// <param name="Spoken">Its comfortable-level announcement.</param>
/// <param name="Frame">Its visible frame in viewport coordinates, centered, at least 44 device-independent pixels where the view allows.</param>
public sealed record StarMapClusterTarget(int Index, string Category, string Spoken, Box Frame)
{
    /// <summary>
    /// Built from the category, not the index, so it stays the same when the layout is rebuilt.
    /// </summary>
    public string AutomationId => "starmap.cluster." + Category;
}

/// <summary>The keyboard and switch-access half of a cluster: selectable, described, and given a visible focus frame.</summary>
public static class StarMapClusterTargets
{
    /// <summary>The most clusters offered to the keyboard at once.</summary>
    public const int Limit = 40;

    /// <summary>What a cluster does, said once.</summary>
    public const string Hint = "Zooms to this group";

    /// <summary>The clusters reachable on the current view: on screen, and among the first <see cref="Limit"/>.</summary>
    public static List<StarMapClusterTarget> Make(StarMapLayout layout, StarMapCamera settled, double width, double height)
    {
        var targets = new List<StarMapClusterTarget>();
        // A viewport of one pixel or less offers no targets.
        if (width <= 1 || height <= 1) return targets;
        var frame = settled.Visible(width, height, 0);
        // Only the first Limit clusters are looked at. An off-screen one still uses up a slot.
        for (var i = 0; i < Math.Min(Limit, layout.Clusters.Count); i++)
        {
            var cluster = layout.Clusters[i];
            if (!frame.Contains(cluster.Center)) continue;
            var point = settled.Screen(cluster.Center, width, height);
            // Radius 10 at scale 1.5 gives 30, which is raised to 44. Radius 50 at scale 2 in a
            // 300×150 viewport gives 200, which is capped at 150.
            var size = Math.Min(Math.Max(44, cluster.Radius * 2 * settled.Scale), Math.Min(width, height));
            targets.Add(new(i, cluster.Category, StarMapRules.ClusterSpoken(cluster.Title, cluster.Count, cluster.IsMemory),
                new Box(point.X - size / 2, point.Y - size / 2, size, size)));
        }
        return targets;
    }

    /// <summary>Where a cluster sits in the current layout, by its stable category: the focus stamp outlives a rebuilt layout.</summary>
    public static int? IndexOf(StarMapLayout layout, string category)
    {
        // The first cluster with the category wins. It is null when the rebuilt layout no longer
        // has it.
        for (var i = 0; i < layout.Clusters.Count; i++)
            if (layout.Clusters[i].Category == category) return i;
        return null;
    }

    /// <summary>
    /// The camera that frames one cluster, padded and capped at four times zoom. The floor is the caller's own.
    /// </summary>
    public static StarMapCamera Framing(StarMapLayout layout, int index, double width, double height, double floor)
    {
        var cluster = layout.Clusters[index];
        // A negative inset grows the box by 28 on each side, so radius 10 frames a 76-wide square.
        var box = new Box(cluster.Center.X - cluster.Radius, cluster.Center.Y - cluster.Radius, cluster.Radius * 2, cluster.Radius * 2).Inset(-28, -28);
        // Min is applied last, so a floor above 4 still ends at 4.
        return new(Math.Min(4, Math.Max(floor, StarMapLayout.Fit(box, width, height, 16))), new(box.MidX, box.MidY));
    }
}
