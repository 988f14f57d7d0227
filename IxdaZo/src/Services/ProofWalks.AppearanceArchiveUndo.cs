using System.Collections;
using Taltedex.Core;
using Taltedex.Core.Shell;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Sessions;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using UiSettings = Windows.UI.ViewManagement.UISettings;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// Searches only the popups open on the given root, flattening each popup's shown tree, and
    /// returns the first MenuFlyoutItem whose text matches exactly; a null root or no match gives
    /// null.
    /// </summary>
    private static MenuFlyoutItem? MenuItemIn(XamlRoot? root, string text) =>
        root is null ? null :
        VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
            .Where(p => p.Child is not null)
            .SelectMany(p => Shown(p.Child))
            .OfType<MenuFlyoutItem>()
            .FirstOrDefault(i => i.Text == text);

    /// <summary>Close Settings, write the saved preferences and the sidebar
    /// file back over what the walk moved, and fold the sidebar again if it
    /// was folded. Returns the failed restore note (null when restored).</summary>
    private static async Task<string?> PutBackAsync(ShellPage shell,
        IReadOnlyDictionary<string, string> prefs, string sidebarFile, bool wasFolded)
    {
        // Settings is closed first, and the walk waits up to 15 seconds for OpenCount to reach
        // zero before any preference is written.
        if (SettingsWindow.Showing is { } settings)
        {
            settings.Close();
            await Until(() => SettingsWindow.OpenCount == 0 ? shell : null,
                "the Settings window to close", 15);
        }
        foreach (var (key, value) in prefs) FilePreferences.Shared.Set(key, value);
        // Set the density the saved preference says, then write the
        // preferences once more.
        ThemeService.SetDensity(ThemeService.Store.Load().Density);
        // Writing the same pairs a second time puts back any saved key that SetDensity changed.
        foreach (var (key, value) in prefs) FilePreferences.Shared.Set(key, value);
        // The file is written before NotifyChanged, so whatever reacts to the change reads the
        // restored content.
        SidebarDisk.Write("sidebar", sidebarFile);
        SidebarLayout.NotifyChanged();
        // Fold the sidebar back if it was folded before the walk.
        if (wasFolded && Find("shell.tools") is Grid)
            await UnfoldAsync(shell, fold: true);
        // The copied map adds a pseudo-key for the sidebar file, and the reader maps that key to
        // SidebarDisk.Read and every other key to FilePreferences. One Restored call therefore
        // checks both stores, and the copy leaves prefs unchanged.
        return AppearanceWalkProof.Restored(
            new Dictionary<string, string>(prefs) { ["\u0001sidebar"] = sidebarFile },
            k => k == "\u0001sidebar" ? SidebarDisk.Read("sidebar") : FilePreferences.Shared.Get(k));
    }

    /// <summary>Press the fold button and wait for the sidebar to show the
    /// asked-for state.</summary>
    private static async Task UnfoldAsync(ShellPage shell, bool fold)
    {
        // A missing FoldButton throws before anything is pressed.
        Invoke((FrameworkElement)(shell.FindName("FoldButton") ?? throw new InvalidOperationException("no FoldButton")));
        // The folded state is recognised by shell.tools being a StackPanel and the open state by
        // it being a Grid.
        await Until(() => (fold ? Find("shell.tools") is StackPanel : Find("shell.tools") is Grid) ? shell : null,
            fold ? "the sidebar folded" : "the sidebar open", 15);
    }

    /// <summary>
    /// content is a function, so each lookup reads the tree as it is after the page redraws instead
    /// of a stale element.
    /// </summary>
    private static async Task DesktopLookAsync(SettingsPage page, Func<DependencyObject> content, bool on)
    {
        page.ShowCategory(SettingsCategory.Appearance);
        var toggle = await Until(() => Shown(content()).OfType<ToggleSwitch>().FirstOrDefault(t => Id(t) == "row:desktop-look"),
            "the Desktop Look's switch", 15);
        // The switch is pressed only when its state differs, so asking for the current state just
        // verifies the row.
        if (toggle.IsOn != on)
            Pattern<IToggleProvider>(toggle, PatternInterface.Toggle).Toggle();
        // WaitAsync gives the theme state up to 10 seconds to follow the switch.
        if (!await WaitAsync(() => ThemeService.State.DesktopLook == on))
            throw new InvalidOperationException("the Desktop Look's switch left the look " + (on ? "off" : "on"));
        await Until(() => FindIn(content(), "settings.chat-bubbles-row"),
            "the Chat Bubbles row after the Desktop Look's switch", 15);
        // The row's automation name must agree with the theme state, and any note from
        // BubblesRowReads fails the walk.
        var note = AppearanceWalkProof.BubblesRowReads(ThemeService.State,
            AutomationProperties.GetName(Need(content(), "settings.chat-bubbles-row")));
        if (note is not null) throw new InvalidOperationException(note);
    }

    private static async Task BubblesPageAsync(SettingsPage page, Func<DependencyObject> content)
    {
        // Both the title and the Chat Bubbles element must be present before the page is checked.
        await Until(() => page.PageTitle == "Chat Bubbles" && FindIn(content(), "settings.chat-bubbles") is not null ? page : null,
            "the Chat Bubbles page", 15);
        await ProvenAsync(() =>
        {
            var bubbles = FindIn(content(), "settings.chat-bubbles");
            var tinted = Shown(bubbles).OfType<ToggleSwitch>().FirstOrDefault(t => Id(t) == "theme.tintedBubbles");
            var texts = Shown(bubbles).OfType<TextBlock>().Select(t => t.Text).ToList();
            // Whether the tinted switch exists and whether it is on are passed separately, and a
            // missing switch reads as off.
            return AppearanceWalkProof.BubblesPage(ThemeService.State, tinted is not null, tinted?.IsOn ?? false, texts);
        }, 10);
    }

    private static Task CornersAsync(Func<DependencyObject> content, int points) =>
        ProvenAsync(() =>
        {
            // The Corners row is found by its Tag, not its text.
            var row = Shown(content()).OfType<StackPanel>().FirstOrDefault(s => s.Tag as string == "theme.bubbleCorners");
            if (row is null) return "no Corners row";
            // The label is the first text ending in " pt", and the preview is the Border wrapping
            // the "Thanks!" sample. The expected points are compared with the label, the preview's
            // top-left radius, the slider value and the slider's item status.
            var label = Shown(row).OfType<TextBlock>().Select(t => t.Text)
                .FirstOrDefault(t => t.EndsWith(" pt", StringComparison.Ordinal));
            var preview = Shown(row).OfType<Border>().FirstOrDefault(b => b.Child is TextBlock { Text: "Thanks!" });
            var slider = Shown(row).OfType<Slider>().FirstOrDefault();
            if (preview is null || slider is null) return "the Corners row has no preview or no slider";
            return AppearanceWalkProof.CornersShown(points, label, preview.CornerRadius.TopLeft, slider.Value,
                AutomationProperties.GetItemStatus(slider));
        }, 10);

    /// <summary>
    /// The place order is checked first, and through ?? the default-button check runs only when the
    /// order passes, so the first failure note wins.
    /// </summary>
    private static string? SidebarPageReads(DependencyObject content, IReadOnlyList<string> shown, bool isDefault) =>
        WalkProof.Order(Shown(content).OfType<ListViewItem>().Select(i => i.Tag as string).OfType<string>().ToList(),
            shown, "the Sidebar page's places")
        ?? AppearanceWalkProof.UseDefaultShown(isDefault, FindIn(content, "tab-order.default") is not null);

    /// <summary>
    /// A non-enumerable ItemsSource gives an empty list, and items that aren't ListViewItems are
    /// skipped.
    /// </summary>
    private static List<(AppearanceWalkProof.SidebarRow, double)> SidebarRows(ShellPage shell) =>
        (shell.SidebarList.ItemsSource as IEnumerable<object> ?? Array.Empty<object>())
            .OfType<ListViewItem>()
            .Select(i =>
            {
                var kind = i.Tag switch
                {
                    SidebarBot => AppearanceWalkProof.SidebarRow.Bot,
                    SidebarRoom => AppearanceWalkProof.SidebarRow.Room,
                    SidebarChat => AppearanceWalkProof.SidebarRow.Chat,
                    SidebarPlace => AppearanceWalkProof.SidebarRow.Place,
                    _ => AppearanceWalkProof.SidebarRow.Other,
                };
                // A row's footprint is MinHeight plus its top and bottom margins: for example,
                // MinHeight 32 with margins 2 and 2 gives 36.
                return (kind, i.MinHeight + i.Margin.Top + i.Margin.Bottom);
            })
            .ToList();

    /// <summary>
    /// Gives the ids of the non-tool places in list order.
    /// </summary>
    private static List<string> SidebarPlaces(ShellPage shell) =>
        (shell.SidebarList.ItemsSource as IEnumerable<object> ?? Array.Empty<object>())
            .OfType<ListViewItem>()
            .Select(i => i.Tag)
            .OfType<SidebarPlace>()
            .Where(p => !p.IsTool)
            .Select(p => p.Place.Id)
            .ToList();

    /// <summary>The Sessions page's chat rows as drawn: each row's height and the space over its
    /// words. A chat row is the page's row button that carries a chat (its Tag is the page's own
    /// ChatRow).</summary>
    private static List<(double height, double pad)> SessionRows() =>
        Shown(Root).OfType<SessionsPage>().SelectMany(p => Shown(p)).OfType<Button>()
            .Where(b => b.Tag?.GetType().Name == "ChatRow")
            .Select(b => (b.ActualHeight, b.Content is Grid g ? g.Padding.Top : 0))
            .ToList();

    private static List<(string, int, bool)> SkillRows()
    {
        var rows = new List<(string, int, bool)>();
        // Skill rows are the shown elements whose Id starts with "skill-row-".
        foreach (var row in Shown(Root).Where(e => Id(e).StartsWith("skill-row-", StringComparison.Ordinal)))
        {
            // The title is the first non-empty 12-point TextBlock, and rows without one are
            // skipped.
            var title = Shown(row).OfType<TextBlock>().FirstOrDefault(t => t.FontSize == 12 && t.Text.Length > 0);
            if (title is null) continue;
            // Records the Id's suffix ("skill-row-notes" gives "notes"), the title's MaxLines, and
            // whether it trims with a character ellipsis.
            rows.Add((Id(row)["skill-row-".Length..], title.MaxLines, title.TextTrimming == TextTrimming.CharacterEllipsis));
        }
        return rows;
    }

    private static double TextScale()
    {
        // If UISettings throws, the scale falls back to 1.
        try { return new UiSettings().TextScaleFactor; }
        catch { return 1; }
    }

    private static async Task<bool> WaitAsync(Func<bool> done)
    {
        // Checks every 100 ms for up to 10 seconds, then calls done once more, so the result
        // reflects the state at return.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until) await Task.Delay(100);
        return done();
    }

    private static async Task ProvenAsync(Func<string?> check, int seconds)
    {
        // The deadline is never below 10 seconds: passing 5 still waits 10, and passing 30 waits
        // 30.
        var until = DateTime.UtcNow.AddSeconds(Math.Max(10, seconds));
        string? reason;
        while ((reason = check()) is not null && DateTime.UtcNow < until) await Task.Delay(200);
        // The last reason seen becomes the exception message.
        if (reason is not null) throw new InvalidOperationException(reason);
    }

    /// <summary>The Archive Undo walk, registered with the automation's named
    /// walks.</summary>
    private static void RegisterArchiveUndoWalks()
    {
        Automation.NamedWalks["archive-undo"] = ArchiveUndoAsync;
    }

    /// <summary>Where the Undo pill sits, measured in the window against the
    /// pane and the sidebar. Null is placed; a string names the miss.</summary>
    private static string? PillPlacement(ShellPage shell)
    {
        // A missing pill, pane, sidebar or window throws instead of giving a note.
        var pill = Find("undo-pill") ?? throw new InvalidOperationException("the pill isn't showing");
        var pane = shell.FindName("PaneGrid") as FrameworkElement ?? throw new InvalidOperationException("no PaneGrid");
        var sidebar = shell.FindName("SidebarPane") as FrameworkElement ?? throw new InvalidOperationException("no SidebarPane");
        var root = IxdaZo.App.Window?.Content ?? throw new InvalidOperationException("no window");
        (double Left, double Top, double Width, double Height) Measured(FrameworkElement element)
        {
            // Each element's top-left corner is mapped into the window content's coordinates, so
            // all three rectangles share one origin.
            var point = element.TransformToVisual(root)
                .TransformPoint(new Windows.Foundation.Point(0, 0));
            return (point.X, point.Y, element.ActualWidth, element.ActualHeight);
        }
        // Clipped pill text is passed on, so Misplaced also sees trimmed text.
        var wasTrimmed = Shown(pill).OfType<TextBlock>().Any(t => t.IsTextTrimmed);
        var note = UndoPillPlacement.Misplaced(Measured(pill), Measured(pane), Measured(sidebar), wasTrimmed);
        // Every measurement is logged, including a successful placement.
        AppLog.Note("automation", $"walk archive-undo: pill at {Measured(pill)} in pane {Measured(pane)}, sidebar {Measured(sidebar)}: {note ?? "placed"}");
        return note;
    }

    private static async Task ArchiveUndoAsync(Func<string, Task> shot)
    {
        // The walk needs a signed-in client, the shell and the lists hub, and throws if any is
        // missing.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var hub = ListsHub.Current ?? throw new InvalidOperationException("no lists");
        // The fixed chat's path is used later to match recorded writes.
        var path = SessionWrite.PathOf("20261005_090000_menus001");
        await OpenTripAsync();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Wait until Archive Chat is allowed in the open chat.
        while (ChatKeys.Archive(shell.KeyState()) != ArchiveStep.Archive)
        {
            if (DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"Archive Chat is off in Trip planning ({shell.KeyState()})");
            await Task.Delay(100);
        }
        var before = ChatKeys.RestCount(await StandIn(url, "/__menus/state"));
        // restored is set only once Undo's unarchive lands, and the finally block reads it.
        var restored = false;
        try
        {
            await shell.ArchiveChatAsync();
            await Until<ShellPage>(() => shell.PaneEmpty ? shell : null, "the chat to leave after Archive Chat", 15);
            // ArchivedOverRest checks the archive for the fixed chat among the requests after
            // before.
            var hidden = ChatKeys.ArchivedOverRest(await StandIn(url, "/__menus/state"), before, "20261005_090000_menus001", true);
            if (hidden is not null) throw new InvalidOperationException(hidden);

            var button = await Until<FrameworkElement>(() => Find("undo-pill.undo"), "the pill's Undo", 15);
            // The undo route is read only after the pill's Undo button exists.
            var undo = IxdaZo.Features.Sessions.ArchiveUndoRoute.Last
                ?? throw new InvalidOperationException("the archive made no undo");
            // The undo must target the default profile and the fixed id.
            if (undo.Chat.Id != "20261005_090000_menus001" || undo.Chat.Profile != "default")
                throw new InvalidOperationException(
                    $"the pill would undo {undo.Chat.Profile}/{undo.Chat.Id}, not default/20261005_090000_menus001");
            var placed = PillPlacement(shell);
            if (placed is not null) throw new InvalidOperationException(placed);
            await shot("archive-undo-pill");

            // mark is taken just before the presses, so the unarchive count covers only writes
            // that the presses caused.
            var mark = ChatKeys.RestCount(await StandIn(url, "/__menus/state"));
            var invoker = FrameworkElementAutomationPeer.CreatePeerForElement(button) as IInvokeProvider
                ?? throw new InvalidOperationException("undo-pill.undo can't be invoked");
            // Undo is pressed twice on purpose. A refused second press is only logged, and the
            // count below then requires exactly one unarchive write.
            invoker.Invoke();
            try { invoker.Invoke(); }
            catch (Exception rejected)
            {
                AppLog.Note("automation", $"walk archive-undo: the second press was refused ({rejected.GetType().Name})");
            }
            await Until(() => undo.Restored ? undo : null, "the Undo's unarchive to land", 15);
            restored = true;
            await Task.Delay(500);
            var state = await StandIn(url, "/__menus/state");
            var archiveWrites = Writes(state, mark)
                .Count(r => r.Path == path && r.Archived == false);
            if (archiveWrites != 1)
                throw new InvalidOperationException($"Undo sent {archiveWrites} unarchive writes, not 1");
            if (undo.Writes != 1)
                throw new InvalidOperationException($"the undo started {undo.Writes} writes, not 1");
            // Any write since before that has another path, or a query without profile=default,
            // fails the walk. A null query compares null with false, so it passes.
            if (Writes(state, before).FirstOrDefault(r => r.Path != path || r.Query?.Contains("profile=default") == false) is { } wrong)
                throw new InvalidOperationException($"another chat was written: {wrong.Method} {wrong.Path}?{wrong.Query}");
            // Both the pill object and its element must be gone.
            if (UndoPill.Current is not null || Find("undo-pill") is not null)
                throw new InvalidOperationException("the pill stayed after Undo");
            // The list is refreshed so the check reads the server's state, not a cached summary.
            await hub.Sessions.RefreshAsync();
            var back = hub.Sessions.LiveSummaries().FirstOrDefault(s => s.Id == "20261005_090000_menus001" && s.Profile == "default")
                ?? throw new InvalidOperationException("Trip planning isn't listed after Undo and a fresh read");
            if (back.Title != "Trip planning") throw new InvalidOperationException($"the chat came back as \"{back.Title}\"");
            AppLog.Note("automation", "walk archive-undo: default/20261005_090000_menus001 back after one unarchive");
            await shot("archive-undo-back");
            // A final shot is recorded under the walk's own name after the two checkpoint shots.
            await shot("archive-undo");
        }
        finally
        {
            // Settle the chat archived however the walk ended.
            if (!restored)
                await hub.Sessions.SetArchivedAsync(
                    new SessionSummary { Id = "20261005_090000_menus001", Profile = "default", Title = "Trip planning", Archived = true }, false);
        }
    }
}
