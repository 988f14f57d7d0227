using Taltedex.Core.Bots;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Features.Settings;

// The slot editor: which tools move up to the places, in what order. Shipped members of
// IxdaZo.Shell.Places only. Every change is written and broadcast at once; the sidebar
// redraws from SidebarLayout.Changed.
internal static class SidebarSettingsPage
{
    private static readonly FileDeviceStore Disk = new(ListsHub.DevicePath);

    private static List<PlaceInfo> Infos() => IxdaZo.Shell.Places.All
        .Select(p => new PlaceInfo(p.Id, p.Title, p.Section == "tools")).ToList();

    public static FrameworkElement Make()
    {
        var root = (StackPanel)Kit.Page();
        Draw(root);

        // The sidebar page lives on another page, so it redraws off the change event rather than
        // by being told. Released when Settings unloads, or every unload would leave a stranded
        // subscription behind.
        root.Loaded += (_, _) =>
        {
            // Remove-then-add keeps exactly one subscription: Make already subscribed below, and
            // Loaded can fire again after an Unloaded.
            SidebarLayout.Changed -= Redraw;
            SidebarLayout.Changed += Redraw;
        };
        root.Unloaded += (_, _) => SidebarLayout.Changed -= Redraw;
        SidebarLayout.Changed += Redraw;
        return root;

        // Deferred through the dispatcher because Draw clears root, including the control whose
        // handler raised the change; the rebuild runs after that handler returns.
        void Redraw() => root.DispatcherQueue.TryEnqueue(() => Draw(root));
    }

    private static void Save(SidebarLayout layout)
    {
        layout.Save(Disk);
        // Written before notifying, so every listener that reloads from Disk sees the new layout.
        SidebarLayout.NotifyChanged();
    }

    private static void Draw(StackPanel root)
    {
        root.Children.Clear();
        // Read from disk on every draw, so the page shows what was saved rather than state held in
        // memory.
        var layout = SidebarLayout.Load(Disk);
        var infos = Infos();
        var shown = layout.Shown(infos);

        root.Children.Add(ShownSection(layout, infos, shown));

        // Contributions a plugin hung off this page.
        foreach (var hook in SettingsHooks.Sidebar)
        {
            var part = hook();
            // A hook may return null to contribute nothing.
            if (part is not null) root.Children.Add(part);
        }

        var free = layout.AddRows(infos);
        // The section is left out entirely when every eligible page is already shown.
        if (free.Count > 0)
        {
            root.Children.Add(Kit.Section("Add to Sidebar",
                "These pages already show in the sidebar under Tools, or open from Settings. Turn one on to " +
                "move it up to the places above. You can also right-click a row under Tools and choose " +
                "Move to Places.",
                free.Select(p => PlaceRow(p.Id, false, enabled: true, on => { if (on) { layout.Add(p.Id, infos); Save(layout); } })).ToArray()));
        }

        // Reset is offered only while the layout differs from the default.
        if (!layout.IsDefault(infos))
        {
            var reset = Kit.Push("Use Default Tabs", () => { layout.UseDefault(); Save(layout); });
            AutomationProperties.SetAutomationId(reset, "tab-order.default");
            root.Children.Add(Kit.Card(new Border { Padding = new Thickness(14, 8, 14, 8), Child = reset }));
        }
    }

    // The shown slots, in order. Drag reorders (CanReorderItems hands the drag to ListView, so the
    // arrows in each row's context menu stay as the keyboard path); the toggle turns an entry off.
    private static StackPanel ShownSection(SidebarLayout layout, List<PlaceInfo> infos, List<string> shown)
    {
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            CanDragItems = true,
            CanReorderItems = true,
            AllowDrop = true,
            IsItemClickEnabled = false,
            Padding = new Thickness(),
        };

        // Automation ControlType.List comes from ListView itself; this names the control so a
        // test - or a screen reader - addresses it by what it is.
        AutomationProperties.SetName(list, "Sidebar");

        foreach (var id in shown)
        {
            // Only switching off acts; the row is already shown, so switching it on has nothing to
            // do.
            var row = PlaceRow(id, true, layout.CanRemove(id, infos), on => { if (!on) { layout.Remove(id, infos); Save(layout); } });

            // The right-click path. Built per row, so the menu always reads the slot it came from.
            var flyout = new MenuFlyout();
            // Enabled state is read once per draw; every change saves, which redraws, so it never
            // outlives the order it was computed from.
            flyout.Items.Add(MenuItem("Move Up", layout.CanMove(id, -1, infos), () => { layout.Move(id, -1, infos); Save(layout); }));
            flyout.Items.Add(MenuItem("Move Down", layout.CanMove(id, 1, infos), () => { layout.Move(id, 1, infos); Save(layout); }));

            var item = new ListViewItem { Content = row, Tag = id, Padding = new Thickness(), HorizontalContentAlignment = HorizontalAlignment.Stretch, ContextFlyout = flyout };
            AutomationProperties.SetName(item, IxdaZo.Shell.Places.Get(id).Title);
            list.Items.Add(item);
        }

        // Equal-order drops (a drag that ended where it began) write nothing.
        list.DragItemsCompleted += (_, _) =>
        {
            // Tag carries the place id, so the list's post-drag item order is the new slot order.
            var order = list.Items.OfType<ListViewItem>().Select(i => (string)i.Tag!).ToList();
            if (order.SequenceEqual(layout.Shown(infos))) return;
            layout.Arrange(order, infos);
            Save(layout);
        };

        return Kit.Section("Sidebar", SidebarPage.ShownFooter(shown), list);
    }

    private static MenuFlyoutItem MenuItem(string text, bool enabled, Action run)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        item.Click += (_, _) => run();
        return item;
    }

    // Icon, Title, an optional summary, then a trailing control - the one row shape every page in
    // Settings draws, so these rows look like every other one.
    private static Grid PlaceRow(string id, bool on, bool enabled, Action<bool> set)
    {
        var p = IxdaZo.Shell.Places.Get(id);
        return Kit.Toggle(p.Glyph, p.Title, null, on, set, SidebarPage.RowAutomationId(id), enabled);
    }
}
