using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Taltedex.Core.Bots;
using Taltedex.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

// The automation driver's walks: fixed sequences that drive interaction the
// shell cannot script.
internal static partial class ProofWalks
{
    // Virtual-key codes for the keyboard walks. VK_OEM_COMMA == 0xBC.
    const ushort VkComma = 0xBC, VkUp = 0x26, VkR = 0x52, Vk1 = 0x31;
    /// <summary>
    /// Returns the foreground window's handle, or zero when there is none.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] static extern nint Foreground();

    // Text the walks type as a draft.
    const string Draft = "draft words";

    // Text the intro walk types.
    const string IntroDraft = "hello from the intro walk";

    // A request path the log walks look for.
    const string LogProbe = "/api/config";

    // The Tasks page's search box.
    const string TasksSearchId = "tasks.search";

    // How many key presses the scrolling walks send.
    const int KeyMoves = 40;

    // A folder nested below a profile home, and that home.
    const string HereNested = "/home/taltedex/site/drafts/q3";
    /// <summary>
    /// The home that HereNested sits below.
    /// </summary>
    const string HereNestedHome = "/home/taltedex/site";

    // The audit walk: it visits the chat, the main pages, Settings and Bot
    // Info, and counts the controls whose automation name no reader can use,
    // by type and surface. Count only: naming every surface is not this
    // walk's job.
    static void RegisterA11yAuditWalks() =>
        Automation.NamedWalks["a11y-audit"] = A11yAuditAsync;

    static async Task A11yAuditAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");

        // Empty until any surface is reached. Unreachable must fail loudly,
        // not pass over the surfaces it never visited.
        var findings = new List<A11yFinding>();
        var visited = new List<string>();
        var lists = await Until(() =>
        {
            var l = ListsHub.Current;
            // At least one bot must be listed; the audit uses the first in the flat layout.
            return l != null && l.Bots.HasRoster && l.Bots.Layout.Flat.Any() ? l : null;
        }, "the roster", 30);
        var first = lists.Bots.Layout.Flat.First().Id;
        var bot = lists.Bots.Bot(first) ?? throw new InvalidOperationException("no bot " + first);
        Navigator.Go(new BotChatDestination(bot.Model));
        var chat = await Until(() =>
        {
            var c = ChatPage.Current;
            // The composer's presence is the sign the chat is built, not just IsLoaded.
            return c != null && c.IsLoaded && FindIn(c, "chat.composer") != null ? c : null;
        }, $"{first}'s chat with its composer", 20);
        var view = (ListView)Need(chat, "chat.transcript");
        // Waits at most 10 s for transcript rows, polling every 200 ms. An empty transcript still
        // goes on to the audit, and the row count is logged.
        var loading = DateTime.UtcNow.AddSeconds(10);
        while (view.Items.Count == 0 && DateTime.UtcNow < loading) await Task.Delay(200);
        AppLog.Note("automation", $"walk a11y-audit: {first}'s chat shows {view.Items.Count} rows");
        await Task.Delay(800);
        Audit("Chats", Root, findings, visited);
        await shot("a11y-audit-chats");

        // The main window's other pages.
        foreach (var (place, page) in new[] { ("sessions", "Sessions"), ("tasks", "Tasks"), ("jobs", "Jobs"), ("kanban", "Kanban"), ("artifacts", "Files") })
        {
            Navigator.Open(place);
            await Until(() =>
            {
                var w = shell.WalkState();
                return w != null && w.Pane == OpenPane.Place && w.PlaceId == place ? w : null;
            }, page + " in the main window", 20);
            // The pane state can match before the page is drawn; the title shows that it is drawn.
            await Until(() => Find(PageBar.TitleId(place)), page + "' title", 20);
            await Task.Delay(1500);
            Audit(page, Root, findings, visited);
        }

        SettingsWindows.Show();
        var window = await Until(() => SettingsWindow.Showing, "the Settings window", 15);
        await Until(() => window.Page is { IsLoaded: true } p ? p : null, "Settings in its window", 15);
        await Until(() => FindIn(window.Content, "settings.search"), "Search Settings in the window", 15);
        await Task.Delay(800);
        Audit("Settings", window.Content, findings, visited);
        await ShotOfAsync(window, () => shot("a11y-audit-settings"));
        // The window is closed, and the wait below is for OpenCount to reach 0, before the info
        // sheet is opened. That keeps Settings out of the popup search and out of the Bot Info
        // audit.
        window.Close();
        await Until(() => SettingsWindow.OpenCount == 0 ? shell : null, "the Settings window to close", 15);

        // The bot's info sheet, opened by the shell's own action.
        (shell.Actions ?? throw new InvalidOperationException("the bots' actions aren't ready")).ShowInfoAsync(bot);
        // The first open ContentDialog is taken as Bot Info.
        var sheet = await Until(() => InPopups().OfType<ContentDialog>().FirstOrDefault(), "Bot Info", 20);
        await Task.Delay(800);
        Audit("Bot Info", sheet, findings, visited);

        // The shot before Hide, while the dialog still shows.
        await shot("a11y-audit");
        sheet.Hide();
        foreach (var (type, count) in A11yAuditWalkProof.Counts(findings, visited))
            AppLog.Note("automation", $"walk a11y-audit: {type} {count} unnamed");
        var fault = A11yAuditWalkProof.Report(findings, visited);
        if (fault != null) throw new InvalidOperationException(fault);
    }

    // Adds a finding for each unreadable control in `root`'s automation tree
    // and its open popups.
    static void Audit(string page, UIElement root, List<A11yFinding> findings, List<string> visited)
    {
        visited.Add(page);
        var before = findings.Count;
        // A control reached both through the root's tree and through an open popup is counted
        // once. It is marked seen even when its type isn't audited.
        var seen = new HashSet<UIElement>();
        void Walk(AutomationPeer? peer)
        {
            // A control counts once, under the first audited type of its
            // chain; disabled controls other than text boxes are skipped.
            // Its x:Name, or else its AutomationId, locates it.
            if (peer is FrameworkElementAutomationPeer { Owner: { } owner } && seen.Add(owner)
                && A11yAuditWalkProof.AuditedAs(TypeAndBases(owner)) is { } type
                && (owner is not Control control || control.IsEnabled || owner is TextBox)
                && A11yAuditWalkProof.IsUnreadable(peer.GetName()))
            {
                // x:Name when it is non-empty, else the AutomationId, else "".
                var name = owner is FrameworkElement fe
                    ? fe.Name is { Length: > 0 } named ? named : AutomationProperties.GetAutomationId(fe) ?? ""
                    : "";
                findings.Add(new(page, type, name));
            }
            var children = peer!.GetChildren();
            if (children != null)
            {
                foreach (var child in children) Walk(child);
            }
        }

        // Open popups are not part of the root's peer tree, so flyouts and dialogs on the same
        // XamlRoot are walked separately.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(root) is { } rootPeer) Walk(rootPeer);
        if (root.XamlRoot is { } xamlRoot)
        {
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot).Where(p => p.Child is not null))
            {
                if (FrameworkElementAutomationPeer.CreatePeerForElement(popup.Child) is { } peer) Walk(peer);
            }
        }
        // Only this surface's findings are counted, from the count taken on entry.
        AppLog.Note("automation", $"walk a11y-audit: {page} audited, {findings.Count - before} unnamed");
    }

    // The element's own type first, then its bases.
    static IEnumerable<string> TypeAndBases(object o)
    {
        // Most derived type first, stopping before object, so AuditedAs sees the control's own
        // type before its bases.
        for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
        {
            yield return t.Name;
        }
    }


    // The about-back walks: from the Notice pane through the Licenses to
    // About's detail, or from About's detail alone, then back to the About
    // category, each pane observed before it is left.
    static async Task AboutBackAsync(Func<string, Task> shot, bool fromLicenseText)
    {
        // In app-only runs this walk does nothing.
        if (Automation.AppOnly) return;
        // The walk's guards and steps are AboutBackWalk's; each failure names the phase it broke in.
        var walk = new AboutBackWalk { phase = fromLicenseText ? AboutPhase.ObserveNotice : AboutPhase.ObserveLoggingDetail, shot = shot };
        walk.proof = Automation.Desktop ?? throw walk.Fail(AboutGuard.DesktopWalk);
        walk.client = AppState.Client ?? throw walk.Fail(AboutGuard.FixtureClient);
        walk.window = App.Window ?? throw walk.Fail(AboutGuard.CurrentWindow);
        walk.page = SettingsPage.Current ?? throw walk.Fail(AboutGuard.CurrentPage);
        if (fromLicenseText)
        {
            await walk.ArriveAsync(AboutPhase.ObserveNotice, AboutPane.Notice, null);
            walk.GoBack(AboutPhase.NoticeToLicenses, AboutPane.Notice, "Open-Source Licenses");
            await walk.ArriveAsync(AboutPhase.ObserveLicenses, AboutPane.Licenses, null);
            walk.GoBack(AboutPhase.LicensesToDetail, AboutPane.Licenses, "About");
        }
        await walk.ArriveAsync(fromLicenseText ? AboutPhase.ObserveLicensesDetail : AboutPhase.ObserveLoggingDetail, AboutPane.Detail, fromLicenseText ? "licenses-back-about-detail" : null);
        walk.GoBack(fromLicenseText ? AboutPhase.LicensesDetailToCategory : AboutPhase.LoggingDetailToCategory, AboutPane.Detail, "About");
        await walk.ArriveAsync(fromLicenseText ? AboutPhase.ObserveLicensesCategory : AboutPhase.ObserveLoggingCategory, AboutPane.Category, fromLicenseText ? "licenses-back-about-category" : "detailed-log-back-about-category");
    }



    static void RegisterAppearanceWalks() =>
        Automation.NamedWalks["appearance-pages"] = AppearancePagesAsync;

    // The app's places as the sidebar proofs see them: id, title, and
    // whether each is a tool.
    static List<PlaceInfo> PlaceInfos() =>
        IxdaZo.Shell.Places.All.Select(p => new PlaceInfo(p.Id, p.Title, p.Section == "tools")).ToList();

    // Settings' appearance surfaces, walked the way a person reaches them:
    // the Chat Bubbles row and page, a corners and a style change, the
    // Desktop Look, Compact density, and the Sidebar page. Every setting it
    // changes is put back; a failure in between still puts back first.
    static async Task AppearancePagesAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        // The walk opens its own Settings window and waits on SettingsWindow.Showing, so one
        // already open would be found in its place.
        if (SettingsWindow.OpenCount > 0) throw new InvalidOperationException("a Settings window was already open");

        // An absent value is a real one to restore: the defaults must come
        // back too.
        var prefs = AppearanceWalkProof.Snapshot(FilePreferences.Shared.Get, AppearanceWalkProof.PreferenceKeys);
        var sidebarFile = SidebarDisk.Read("sidebar");
        // Read before the steps unfold the tools section, so the put-back knows whether to fold it
        // again.
        var wasFolded = Find("shell.tools") is not Grid;
        // The walk's own failure is held here so the put-back below always runs; it is rethrown
        // only after everything is restored.
        ExceptionDispatchInfo? failed = null;
        try
        {
            await AppearanceStepsAsync(shell, shot);
        }
        catch (Exception e)
        {
            failed = ExceptionDispatchInfo.Capture(e);
        }
        string? notBack = null;
        // If the walk already failed, a failing put-back is only logged, so the walk's own
        // exception is the one reported. If the walk passed, the filter is false and the
        // put-back's exception propagates.
        try { notBack = await PutBackAsync(shell, prefs, sidebarFile, wasFolded); }
        catch (Exception e) when (failed != null) { AppLog.Note("automation", "walk appearance-pages: putting back failed too: " + e.Message); }
        // Rethrows with the walk's original stack trace, and ahead of any put-back message.
        failed?.Throw();
        // A non-null message names a setting that didn't come back; null means every one did.
        if (notBack != null) throw new InvalidOperationException(notBack);
        AppLog.Note("automation", "walk appearance-pages: every setting it changed is put back");
    }

    static async Task AppearanceStepsAsync(ShellPage shell, Func<string, Task> shot)
    {
        // The sidebar checks later need the tools section unfolded; wasFolded restores the fold
        // after the walk.
        if (Find("shell.tools") is not Grid)
        {
            await UnfoldAsync(shell, false);
        }
        // The walk pages the default look: a Desktop Look that was on is
        // turned off here and put back after.
        if (IxdaZo.Features.Settings.ThemeService.State.DesktopLook)
        {
            AppLog.Note("automation", "walk appearance-pages: the Desktop Look was on; turned off for the walk (put back after)");
            IxdaZo.Features.Settings.ThemeService.SetDesktopLook(false);
        }
        // Settings' Appearance category, and its Chat Bubbles row.
        SettingsWindows.Show();
        var window = await Until(() => SettingsWindow.Showing, "the Settings window", 15);
        // A function, so each lookup reads the window's current Content.
        DependencyObject Scope() => window.Content;
        // The walk's reads of the window and the pages, kept together in one pass.
        var pass = new SettingsPass { window = window, shot = shot, shell = shell };
        var page = pass.page = await Until(pass.LoadedPage, "Settings in its window", 15);
        page.ShowCategory(Taltedex.Core.Settings.SettingsCategory.Appearance);
        await Until(pass.AppearanceShown, "Appearance in the Settings window", 15);
        // The row counts as found only once it is Visible.
        var row = await Until(() => pass.ChatBubblesRow() is { Visibility: Microsoft.UI.Xaml.Visibility.Visible } r ? r : null, "the Chat Bubbles row", 15);
        var bubblesRowRead = AppearanceWalkProof.BubblesRowReads(IxdaZo.Features.Settings.ThemeService.State, AutomationProperties.GetName(row));
        if (bubblesRowRead != null) throw new InvalidOperationException(bubblesRowRead);
        await Task.Delay(500);
        await ShotOfAsync(window, () => shot("appearance-chat-bubbles-row"));

        // The Chat Bubbles page from its row, then a corners change and the
        // Tinted style.
        Invoke(row);
        await BubblesPageAsync(page, Scope);
        var corners = await Until(pass.CornerSlider, "the Corners slider", 15);
        // Sets the slider through its RangeValue pattern. The focus and then the move away stand
        // in for the drag's let-go.
        Pattern<IRangeValueProvider>(corners, PatternInterface.RangeValue).SetValue(AppearanceWalkProof.WalkCorners);
        corners.Focus(FocusState.Programmatic);
        await Task.Delay(200);
        FocusNeutral();
        // The corners value is saved directly only when the let-go path didn't save 20.
        if (!await WaitAsync(() => IxdaZo.Features.Settings.ThemeService.State.BubbleCorners == AppearanceWalkProof.WalkCorners)) { AppLog.Note("automation", "walk appearance-pages: Corners not saved on the slider's let-go; saving it as the let-go does"); IxdaZo.Features.Settings.ThemeService.SetBubbleCorners(AppearanceWalkProof.WalkCorners); }
        await CornersAsync(Scope, AppearanceWalkProof.WalkCorners);

        var tinted = await Until(pass.TintSwitch, "the Tinted switch", 15);
        // Toggled only when off; toggling a switch that is already on would turn Tinted off.
        if (!tinted.IsOn) Pattern<IToggleProvider>(tinted, PatternInterface.Toggle).Toggle();
        if (!await WaitAsync(() => IxdaZo.Features.Settings.ThemeService.State.BubbleStyle == Taltedex.Core.Settings.BubbleStyle.Tinted)) throw new InvalidOperationException("Tinted turned on saved no Tinted style");
        // Corners 20 and Tinted are checked together so the style change is proven not to reset
        // the corners.
        var styleSaved = AppearanceWalkProof.BubblesSaved(
            IxdaZo.Features.Settings.ThemeService.State,
            AppearanceWalkProof.WalkCorners,
            Taltedex.Core.Settings.BubbleStyle.Tinted);
        if (styleSaved != null) throw new InvalidOperationException(styleSaved);

        // The page again, with the change it just saved.
        await BubblesPageAsync(page, Scope);
        await CornersAsync(Scope, AppearanceWalkProof.WalkCorners);
        await Task.Delay(500);
        await ShotOfAsync(window, pass.ShootChatBubbles);

        // The Desktop Look turned on, the Chat Bubbles page under it, then
        // the look turned off again.
        await DesktopLookAsync(page, Scope, true);
        page.Open("chat-bubbles", false);
        await BubblesPageAsync(page, Scope);
        // With the Desktop Look on, the bubbles draw the look's own corners, not the 20 saved
        // above.
        await CornersAsync(Scope, IxdaZo.Features.Settings.ThemeService.State.DesktopCorners);
        await Task.Delay(500);
        await ShotOfAsync(window, pass.ShootChatBubblesDesktop);
        await DesktopLookAsync(page, Scope, false);

        // Compact density from its segment, then the sidebar and Sessions
        // sized for it.
        page.ShowCategory(Taltedex.Core.Settings.SettingsCategory.Appearance);
        var toggle = await Until(pass.DensityButton, "Density's Compact", 15);
        // Toggled only when not checked, for the same reason as Tinted.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(toggle) is IToggleProvider segment && toggle.IsChecked != true) segment.Toggle();
        // If the toggle didn't pick Compact, Compact is picked directly, and that is logged.
        if (!await WaitAsync(() => IxdaZo.Features.Settings.ThemeService.State.Density == Taltedex.Core.Settings.ListDensity.Compact))
        {
            AppLog.Note("automation", "walk appearance-pages: Compact's segment toggled without its click; picking Compact as its click does");
            IxdaZo.Features.Settings.ThemeService.SetDensity(Taltedex.Core.Settings.ListDensity.Compact);
        }
        pass.sidebarSizes = Taltedex.Core.Settings.DensitySizes.Sidebar(compact: true);
        await ProvenAsync(pass.SidebarRowsRead, 10);
        await Task.Delay(500);
        await shot("appearance-density-compact-sidebar");

        IxdaZo.Shell.Navigator.Open("sessions");
        await Until(pass.SessionsOpen, "Sessions in the main window", 20);
        pass.sessionSizes = Taltedex.Core.Settings.DensitySizes.Sessions(compact: true);
        await ProvenAsync(pass.SessionRowsRead, 20);
        await Task.Delay(500);
        await shot("appearance-density-compact-sessions");

        // The Sidebar page: a place added from Add to Sidebar, moved up from
        // its row's menu, then Use Default Tabs.
        pass.infos = PlaceInfos();
        page.Open("sidebar", false);
        await Until(pass.SidebarShown, "the Sidebar page", 15);
        // Taken before the add, and used later as the layout Use Default Tabs must restore.
        pass.start = SidebarLayout.Load(SidebarDisk);
        pass.shown = pass.start.Shown(pass.infos);
        await ProvenAsync(pass.SidebarPageRead, 10);
        await Task.Delay(500);
        await ShotOfAsync(window, pass.ShootSidebarPage);

        // A place the sidebar doesn't have, turned on from its switch.
        pass.add = pass.start.AddRows(pass.infos).FirstOrDefault() ?? throw new InvalidOperationException("Add to Sidebar has no place to turn on");
        var addSwitch = await Until(pass.AddedSwitch, pass.add.Title + "'s switch under Add to Sidebar", 15);
        Pattern<IToggleProvider>(addSwitch, PatternInterface.Toggle).Toggle();
        await ProvenAsync(pass.AddedRead, 10);
        pass.added = SidebarLayout.Load(SidebarDisk).Shown(pass.infos);
        await ProvenAsync(pass.AddedOrder, 10);

        // Move Up on that item's own context menu.
        pass.item = await Until(pass.AddedItem, pass.add.Title + "'s row under Sidebar", 15);
        var menu = pass.item.ContextFlyout as MenuFlyout ?? throw new InvalidOperationException(pass.add.Title + "'s row has no menu");
        menu.ShowAt(pass.item);
        var moveUp = await Until(pass.MoveUpItem, "Move Up in the row's menu", 15);
        // An off Move Up means the row can't move, and that fails the walk.
        if (!moveUp.IsEnabled) throw new InvalidOperationException("Move Up is off for " + pass.add.Title);
        Invoke(moveUp);
        // Closed before the proof and the shot.
        menu.Hide();
        await ProvenAsync(pass.MovedUpRead, 10);
        pass.moved = SidebarLayout.Load(SidebarDisk);
        await ProvenAsync(pass.MovedOrder, 10);
        await ProvenAsync(pass.MovedPageRead, 10);
        await Task.Delay(500);
        await ShotOfAsync(window, pass.ShootSidebarMoved);

        // Use Default Tabs: the sidebar back to its starting list.
        Invoke(await Until(pass.DefaultTabsItem, "Use Default Tabs", 15));
        await ProvenAsync(pass.DefaultsRestored, 10);
        await ProvenAsync(pass.UseDefaultRead, 10);

        // The Capabilities page's Skills tab, its lines on one line.
        IxdaZo.Shell.Navigator.Open("capabilities", new IxdaZo.Features.Capabilities.CapabilitiesTarget(Taltedex.Core.Capabilities.CapabilitiesTab.Skills, null, false, null));
        pass.lines = Taltedex.Core.Capabilities.CapabilitiesWords.SkillLineLines(TextScale());
        await ProvenAsync(pass.SkillRowsRead, 20);
        await Task.Delay(500);
        await shot("capabilities-skills-oneline");
    }
}
