using Taltedex.Core.Bots;

namespace Taltedex.Core.Shell;

/// <summary>What the sidebar knows about one place.</summary>
/// <param name="Id">The place's id: a page tag or an app id.</param>
/// <param name="Title">What the row shows.</param>
/// <param name="IsTool">True for the bottom half, listed under Tools.</param>
public sealed record PlaceInfo(string Id, string Title, bool IsTool);

/// <summary>
/// The arrangement a person makes of the sidebar: which places show, in
/// what order, and whether it is open or collapsed.
/// </summary>
/// <remarks>
/// Kept between runs. The saved order only ever lists what the layout
/// currently offers: an id the build no longer knows is dropped, and a
/// place the order doesn't name waits under Add to Sidebar.
/// </remarks>
public sealed class SidebarLayout
{
    public const double NarrowestOpen = 200;
    public const double WidestOpen = 520;
    public const double DefaultOpenWidth = 231;

    public const double CompactRailWidth = 78;
    public const double NamedRailWidth = 120;
    /// <summary>
    /// The midpoint is 99. A drag settles on the nearer rail, and exactly 99 goes to the named one.
    /// </summary>
    public const double NamedRailThreshold = (CompactRailWidth + NamedRailWidth) / 2;
    public bool Collapsed { get; set; }
    public double OpenWidth { get; set; } = DefaultOpenWidth;
    public bool RailNamed { get; set; }
    public bool BotsInSidebar { get; set; } = true;

    /// <summary>The person's order of the shown places, or null for the order the app ships.</summary>
    public List<string>? Order { get; set; }

    /// <summary>The Settings place's id, which Settings never offers to add.</summary>
    public const string SettingsPlaceId = "settings";

    public static double ClampOpen(double width, double windowWidth = 0, double paneMin = 360)
    {
        // A window width of zero or less means unknown and sets no room cap. With a 700-wide
        // window and the default 360 pane, room is 340, so a width of 400 settles at 340.
        var room = windowWidth > 0 ? windowWidth - paneMin : double.MaxValue;
        // The floor is applied last, so a 500-wide window still gets 200, leaving the pane 300.
        return Math.Max(NarrowestOpen, Math.Min(Math.Min(width, WidestOpen), room));
    }

    public static (double Width, bool Named) SettleRail(double dragged)
        => dragged >= NamedRailThreshold
            ? (NamedRailWidth, true)
            : (CompactRailWidth, false);

    public double RailWidth => RailNamed ? NamedRailWidth : CompactRailWidth;

    /// <summary>
    /// Narrow means below 560, which is 200 plus the 360 pane. An unknown width of zero is never
    /// narrow.
    /// </summary>
    public static bool NarrowWindow(double windowWidth, double paneMin = 360) => windowWidth > 0 && windowWidth < NarrowestOpen + paneMin;

    /// <returns>The shown places in the person's order.</returns>
    public List<string> Shown(IReadOnlyList<PlaceInfo> all)
    {
        var byId = all.Select(p => p.Id).ToHashSet();
        // With no saved order, this is the shipped nav pages in the order all lists them; tools
        // stay under Tools.
        var order = Order ?? all.Where(p => !p.IsTool).Select(p => p.Id).ToList();
        // Drops ids the build doesn't know and any repeats, keeping the first.
        return order.Where(byId.Contains).Distinct().ToList();
    }

    /// <returns>The tools left under Tools, in the order the app ships them.</returns>
    public List<string> Tools(IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all).ToHashSet();
        return all.Where(p => p.IsTool && !shown.Contains(p.Id)).Select(p => p.Id).ToList();
    }

    /// <returns>The nav pages not in the sidebar: what Add to Sidebar can bring back.</returns>
    public List<PlaceInfo> Addable(IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all).ToHashSet();
        return all.Where(p => !p.IsTool && !shown.Contains(p.Id)).ToList();
    }

    public bool CanRemove(string id, IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all);
        // Remove never takes out the last shown place.
        return shown.Contains(id) && shown.Count > 1;
    }

    public bool CanMove(string id, int step, IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all);
        var i = shown.IndexOf(id);
        // Any step size is allowed as long as the landing index is inside the list; the first
        // place can't move by -1.
        return i >= 0 && i + step >= 0 && i + step < shown.Count;
    }

    public void Add(string id, IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all);
        if (shown.Contains(id))
            return;
        shown.Add(id);
        // Any edit stores the full order, so afterwards a place missing from that order waits
        // under Add to Sidebar.
        Order = shown;
    }

    public void Remove(string id, IReadOnlyList<PlaceInfo> all)
    {
        if (!CanRemove(id, all))
            return;
        Order = Shown(all).Where(x => x != id).ToList();
    }

    public void Move(string id, int step, IReadOnlyList<PlaceInfo> all)
    {
        if (!CanMove(id, step, all))
            return;
        var shown = Shown(all);
        var i = shown.IndexOf(id);
        // Removal shifts later items down, so inserting at i + step lands the place step positions
        // away: [a, b, c] moving a by +1 gives [b, a, c].
        shown.RemoveAt(i);
        shown.Insert(i + step, id);
        Order = shown;
    }

    public void MoveBefore(string id, string? target, IReadOnlyList<PlaceInfo> all)
    {
        if (target == id)
            return;
        var shown = Shown(all);
        if (!shown.Remove(id))
            return;
        var at = target is null ? shown.Count : shown.IndexOf(target);
        // A null or unshown target puts the place last.
        shown.Insert(at < 0 ? shown.Count : at, id);
        Order = shown;
    }

    /// <returns>The places not in the sidebar that Settings offers to add.</returns>
    /// <remarks>
    /// Settings is left out, so adding it again is never offered.
    /// </remarks>
    public List<PlaceInfo> AddRows(IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all).ToHashSet();
        // Unlike Addable, this includes tools that aren't shown yet.
        return all.Where(p => !shown.Contains(p.Id) && p.Id != SettingsPlaceId).ToList();
    }

    /// <returns>True when the shown places are the ones the app ships, in its
    /// order, so the Default button can tell it has nothing to change.</returns>
    public bool IsDefault(IReadOnlyList<PlaceInfo> all) => Shown(all).SequenceEqual(all.Where(p => !p.IsTool).Select(p => p.Id));

    /// <summary>Back to the order the app ships, which is what a fresh install and a never-moved row show.</summary>
    public void UseDefault() => Order = null;

    /// <summary>
    /// Reorders what shows to the given order. The list is the same one the
    /// sidebar persists, so Settings and the sidebar rows never drift apart.
    /// </summary>
    public void Arrange(IReadOnlyList<string> order, IReadOnlyList<PlaceInfo> all)
    {
        var shown = Shown(all);
        var next = order.Where(shown.Contains).Distinct().ToList();
        // Ids that aren't shown are ignored, and shown ones the order leaves out go at the end, so
        // Arrange never adds or drops a place.
        next.AddRange(shown.Where(id => !next.Contains(id)));
        Order = next;
    }

    public static event Action? Changed;

    /// <summary>
    /// Tells every sidebar built from this layout to rebuild. Called after the
    /// list changes, including from Settings, which edits the same layout.
    /// </summary>
    public static void NotifyChanged() => Changed?.Invoke();

    public static SidebarLayout Load(IDeviceStore store) => DeviceJson.Load<SidebarLayout>(store, "sidebar");
    public void Save(IDeviceStore store) => DeviceJson.Save(store, "sidebar", this);
}
