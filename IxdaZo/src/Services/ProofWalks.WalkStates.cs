/*
 * Holds the state and wait conditions for several UI proof walks: Open Quickly, tool folding,
 * quick-tile editing, About back navigation and filter pills. Each nested class keeps fields that
 * the caller fills in, plus parameterless checks that return null or false until the UI reaches
 * the expected state, so they can be passed to ProofWalks.Until or ProofWalks.KeysAsync.
 * Navigation is caught by adding an OnRequested handler to Navigator.Requested, which keeps only
 * the first Destination. AboutBackWalk saves its window content and XamlRoot on the first
 * RequireGuards call that passes, and later calls must match them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.QuickActions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    private sealed partial class OpenQuicklyWalk
    {
        public TaltedexClient client;

        public IReadOnlyList<Taltedex.Core.Model.Bot> bots;

        public TextBox field;

        public ListView list;

        /// <summary>
        /// The exact text EmptyNote expects in the empty-results note.
        /// </summary>
        public string note;

        public Func<string, Task> shot;

        /// <summary>
        /// Starts null and is built on first use in SettingsFieldAsync.
        /// </summary>
        public Func<Task> settingsOpenedShot;

        /// <summary>
        /// Settings rows (ids starting with "openquickly.settings.", plus two exact ids) must open
        /// a separate Settings window and leave the main shell unchanged. Any other row must raise
        /// a navigation request and close the panel, and that first destination goes to
        /// ProofWalks.OpenedAsync. checkWindow runs extra checks while the window is still open.
        /// </summary>
        public async Task OpenAsync(string row, Func<SettingsWindow, Task> checkWindow = null)
        {
            NavigationCatch a = new NavigationCatch();
            if (row.StartsWith("openquickly.settings.", StringComparison.Ordinal) || row == "openquickly.goTo.settings" || row == "openquickly.actions.perf-logs")
            {
                ShellPage shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
                // Saved before Enter is pressed so MainUnchanged can compare the shell's state
                // from before and after.
                Taltedex.Core.Shell.WalkFacts before = shell.WalkState();
                // The walk's window must be the only one it sees, so an open window fails the step
                // at once.
                if (SettingsWindow.Showing != null)
                {
                    throw new InvalidOperationException("a Settings window was already open");
                }
                // The press counts only once the panel has closed and a Settings window is
                // showing.
                if (!(await ProofWalks.KeysAsync(
                    () => ProofWalks.Keys.Press(13),
                    () => !OpenQuicklyPanel.IsOpen && SettingsWindow.Showing != null,
                    "Enter on a setting")))
                {
                    throw new InvalidOperationException("Enter on " + row + " didn't open the Settings window");
                }
                SettingsWindow window = await ProofWalks.Until(
                    () => SettingsWindow.Showing,
                    "the Settings window");
                // The window is closed even when a check throws. Only on success does the code
                // then wait for OpenCount to reach 0.
                try
                {
                    _ = await ProofWalks.Until(
                        () => window.Page?.IsLoaded == true ? window.Page : null,
                        "Settings loaded in its own window");
                    // OneWindow and MainUnchanged return null when the check passes. Otherwise
                    // they return a message, which is thrown.
                    string one = Taltedex.Core.Shell.SettingsWindowWalkProof.OneWindow(
                        SettingsWindow.OpenCount,
                        window.Title);
                    if (one != null)
                    {
                        throw new InvalidOperationException(one);
                    }
                    string unchanged = Taltedex.Core.Shell.SettingsWindowWalkProof.MainUnchanged(
                        before,
                        shell.WalkState(),
                        ProofWalks.Shown(ProofWalks.Root).OfType<SettingsPage>().Any());
                    if (unchanged != null)
                    {
                        throw new InvalidOperationException(unchanged);
                    }
                    if (checkWindow != null)
                    {
                        await checkWindow(window);
                    }
                }
                finally
                {
                    window.Close();
                }
                _ = await ProofWalks.Until(
                    () => SettingsWindow.OpenCount == 0 ? shell : null,
                    "the walk's Settings window to close");
                return;
            }
            a.went = null;
            // The handler is added before Enter so the request Enter raises is caught. It is
            // removed in finally so it cannot outlive this step.
            Navigator.Requested += a.OnRequested;
            try
            {
                if (!(await ProofWalks.KeysAsync(
                    () => ProofWalks.Keys.Press(13),
                    a.Navigated,
                    "Enter")))
                {
                    throw new InvalidOperationException($"Enter didn't open {row} (panel {(OpenQuicklyPanel.IsOpen ? "up" : "closed")})");
                }
            }
            finally
            {
                Navigator.Requested -= a.OnRequested;
            }
            await ProofWalks.OpenedAsync(client, bots, row, a.went);
        }

        public bool FieldHasQuery()
        {
            // Exact, case-sensitive match against the query the walk typed.
            return this.field.Text == "default project folder";
        }

        /// <summary>
        /// Returns the list only when the default-folder row is present and marked, and null
        /// otherwise, so it can serve as a wait condition.
        /// </summary>
        public ListView FolderRowMarked()
        {
            if (!ProofWalks.RowIds(this.list).Contains("openquickly.settings.app:default-folder") ||
                !(ProofWalks.Marked(this.list) == "openquickly.settings.app:default-folder"))
            {
                return null;
            }
            return this.list;
        }

        /// <summary>
        /// Its signature fits OpenAsync's checkWindow. It waits until the window shows the
        /// "Archiving &amp; Project Folder" page and a TextBox with id sessions.default-folder,
        /// then takes a shot of the window.
        /// </summary>
        public async Task SettingsFieldAsync(SettingsWindow window)
        {
            _ = await ProofWalks.Until(
                () => window.Page?.PageTitle == "Archiving & Project Folder" && window.Content != null ? ProofWalks.FindIn(window.Content, "sessions.default-folder") as TextBox : null,
                "the Default Project Folder field in the Settings window");
            // The shot delegate is built once and reused, always with the frame name
            // "open-quickly-settings-opened".
            await ProofWalks.ShotOfAsync(window, this.settingsOpenedShot ?? (this.settingsOpenedShot = () => this.shot("open-quickly-settings-opened")));
        }

        public bool FieldHasNonsense()
        {
            return this.field.Text == "zzqx";
        }

        /// <summary>
        /// Counts only when the note is found among the popups, its text equals note and the result
        /// list is collapsed. In other words, the empty state is showing in place of the list.
        /// </summary>
        public TextBlock EmptyNote()
        {
            TextBlock empty = ProofWalks.InPopups().FirstOrDefault(e => ProofWalks.Id(e) == "openquickly.empty") as TextBlock;
            if (empty == null ||
                empty.Text != this.note ||
                this.list.Visibility != Microsoft.UI.Xaml.Visibility.Collapsed)
            {
                return null;
            }
            return empty;
        }
    }

    /// <summary>
    /// Keeps the first destination requested and ignores later ones. Navigated is true only once
    /// the panel has closed and a destination has been recorded.
    /// </summary>
    private sealed class NavigationCatch
    {
        public Destination went;

        public void OnRequested(Destination d)
        {
            if (this.went == null)
            {
                this.went = d;
            }
        }

        public bool Navigated()
        {
            return !OpenQuicklyPanel.IsOpen && this.went != null;
        }
    }

    /// <summary>
    /// With fold true the shell.tools element must be a StackPanel, and with fold false it must be
    /// a Grid. RootWhenToolsMatch turns this into a null-or-root wait result.
    /// </summary>
    private sealed class ToolsFoldWait
    {
        public bool fold;

        public bool ToolsMatch()
        {
            if (!this.fold)
            {
                return ProofWalks.Find("shell.tools") is Grid;
            }
            return ProofWalks.Find("shell.tools") is StackPanel;
        }

        public Microsoft.UI.Xaml.FrameworkElement RootWhenToolsMatch()
        {
            if (!this.ToolsMatch())
            {
                return null;
            }
            return ProofWalks.Root;
        }
    }

    /// <summary>
    /// The edit button's label shows the mode: "Done" while editing, "Edit" otherwise. Editing also
    /// needs the add-tile element present, and leaving edit mode needs it gone.
    /// </summary>
    private sealed class TileEditWalk
    {
        public Microsoft.UI.Xaml.FrameworkElement page;

        public Button edit;

        public List<string> moved;

        public QuickTile removed;

        public Destination went;

        public Button EditingButton()
        {
            if (ProofWalks.FindIn(this.page, "quick-actions.add-tile") == null ||
                this.edit.Content as string != "Done")
            {
                return null;
            }
            return this.edit;
        }

        public bool TilesMoved()
        {
            // Order-sensitive, so the tiles must appear in exactly the order given in moved.
            return ProofWalks.TileIds(this.page).SequenceEqual(this.moved);
        }

        public Button RemoveButton()
        {
            return ProofWalks.Shown(this.page).OfType<Button>().FirstOrDefault(this.IsRemoveButton);
        }

        public bool IsRemoveButton(Button b)
        {
            // The button is matched by id and by the automation name "Remove " plus the tile name.
            // It must also be loaded with non-zero size, so a remove button for another tile, or
            // one not laid out, does not count.
            return ProofWalks.Id(b) == "quick-tile.remove" && b.GetValue(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty) as string == "Remove " + removed.Name && b.IsLoaded && b.ActualWidth > 0 && b.ActualHeight > 0;
        }

        public bool EditShown()
        {
            return this.edit.Content as string == "Edit";
        }

        public Button DoneEditingButton()
        {
            if (this.edit.Content as string != "Edit" || ProofWalks.FindIn(this.page, "quick-actions.add-tile") != null)
            {
                return null;
            }
            return this.edit;
        }

        public void OnRequested(Destination d)
        {
            if (this.went == null)
            {
                this.went = d;
            }
        }

        public Microsoft.UI.Xaml.FrameworkElement RootWhenNavigated()
        {
            if (this.went == null)
            {
                return null;
            }
            return ProofWalks.Root;
        }
    }

    private sealed class AboutBackWalk
    {
        public AboutPhase phase;

        public TaltedexClient client;

        public Taltedex.Core.Shell.DesktopProof proof;

        public MainWindow window;

        public SettingsPage page;

        public Microsoft.UI.Xaml.FrameworkElement owner;

        public XamlRoot ownerXamlRoot;

        public Func<string, Task> shot;

        public string Failure(AboutGuard failed)
        {
            // The failure message names the current phase and the failed guard, e.g. phase=P
            // guard=PageLoaded for a page that is not loaded.
            return "about-back-stop/v1 phase=" + this.phase + " guard=" + failed;
        }

        public InvalidOperationException Fail(AboutGuard failed)
        {
            return new InvalidOperationException(Failure(failed));
        }

        public void Require(bool holds, AboutGuard guard)
        {
            if (!holds)
            {
                throw Fail(guard);
            }
        }

        /// <summary>
        /// Checks run in order, and the first one that fails throws with its guard. Only after
        /// every check passes are owner and ownerXamlRoot saved if still null. Later calls then
        /// fail with PageOwner or XamlRoot if the page has moved to other content or another root.
        /// </summary>
        public void RequireGuards()
        {
            Require(!Automation.AppOnly, AboutGuard.DesktopWalk);
            // Compares the address as text, so any other host or port fails.
            Require(client.Session.Address.ToString() == "http://127.0.0.1:9830", AboutGuard.FixtureAddress);
            Require(AppState.Client == client, AboutGuard.CurrentClient);
            Require(Automation.Desktop?.Stamp == proof.Stamp, AboutGuard.DesktopStamp);
            Require(App.Window == window, AboutGuard.CurrentWindow);
            Require(this.page.DispatcherQueue?.HasThreadAccess == true, AboutGuard.PageThread);
            Require(IxdaZo.Features.Settings.SettingsPage.Current == this.page, AboutGuard.CurrentPage);
            Require(this.page.IsLoaded, AboutGuard.PageLoaded);
            Microsoft.UI.Xaml.FrameworkElement content = window.Content as Microsoft.UI.Xaml.FrameworkElement;
            if (content == null || (this.owner != null && content != this.owner) || !ProofWalks.Within(this.page, content))
            {
                throw Fail(AboutGuard.PageOwner);
            }
            XamlRoot xamlRoot = content.XamlRoot;
            if (xamlRoot == null ||
                this.page.XamlRoot != xamlRoot ||
                this.ownerXamlRoot != null && xamlRoot != this.ownerXamlRoot)
            {
                throw Fail(AboutGuard.XamlRoot);
            }
            Require(!window.SheetShown, AboutGuard.Sheet);
            Require(this.page.MarkedCategory == "About", AboutGuard.MarkedCategory);
            Require(!this.page.Searching, AboutGuard.Search);
            // Any open popup on this root, such as a flyout, fails the guard.
            Require(VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot).Count == 0, AboutGuard.OpenPopup);
            if (this.owner == null)
            {
                this.owner = content;
            }
            if (this.ownerXamlRoot == null)
            {
                this.ownerXamlRoot = xamlRoot;
            }
        }

        /// <summary>
        /// Only loaded elements with positive size count. Take(2) is enough to tell none, one or
        /// several apart, and several matches throw DuplicateMarker instead of picking one.
        /// </summary>
        public Microsoft.UI.Xaml.FrameworkElement Single(string id)
        {
            Microsoft.UI.Xaml.FrameworkElement[] matches = ProofWalks.Shown(page)
                .Where(e => ProofWalks.Id(e) == id && e.IsLoaded && e.ActualWidth > 0 && e.ActualHeight > 0)
                .Take(2)
                .ToArray();
            return matches.Length switch
            {
                0 => null,
                1 => matches[0],
                _ => throw Fail(AboutGuard.DuplicateMarker)
            };
        }

        /// <summary>
        /// The page title and the pane's marker must match, and no other pane's marker may be
        /// visible. The Detail pane also needs the detailed-log row. The Category pane must have no
        /// back stack or back control, and must show both the export and import rows.
        /// </summary>
        public void RequirePane(AboutPane pane)
        {
            (string id, string title) route = ProofWalks.Pane(pane);
            Require(page.PageTitle == route.title, AboutGuard.RouteTitle);
            Require(Single(route.id) != null, AboutGuard.RouteMarker);
            foreach (AboutPane other in Enum.GetValues<AboutPane>())
            {
                if (other != pane)
                {
                    Require(Single(ProofWalks.Pane(other).Item1) == null, AboutGuard.OtherRouteMarker);
                }
            }
            if (pane == AboutPane.Detail)
            {
                Require(Single("about.detailed-log") != null, AboutGuard.DetailedLogRow);
            }
            if (pane != AboutPane.Category)
            {
                return;
            }
            Require(!page.CanGoBack, AboutGuard.BackStack);
            Require(Single("settings.back") == null, AboutGuard.BackControl);
            Require(Single("settings.export") != null, AboutGuard.ExportRow);
            Require(Single("settings.import") != null, AboutGuard.ImportRow);
        }

        /// <summary>
        /// The phase is set first so every failure names it. The wait checks the guards on each
        /// poll through AboutMarkerWait. Then the guards and pane are checked once more, and a shot
        /// is taken if a frame name is given.
        /// </summary>
        public async Task ArriveAsync(AboutPhase at, AboutPane pane, string frame = null)
        {
            this.phase = at;
            AboutMarkerWait c = new AboutMarkerWait();
            c.walk = this;
            c.id = ProofWalks.Pane(pane).Item1;
            _ = await ProofWalks.Until(c.Marker, Failure(AboutGuard.RouteMarker));
            RequireGuards();
            RequirePane(pane);
            if (frame != null)
            {
                await shot(frame);
            }
        }

        /// <summary>
        /// The back control must be a HyperlinkButton inside the page. It must be enabled, have no
        /// NavigateUri and be labelled "‹ " plus expected, e.g. "‹ About" for expected "About". The
        /// method returns right after invoking it, and nothing here waits for the new pane.
        /// </summary>
        public void GoBack(AboutPhase at, AboutPane source, string expected)
        {
            this.phase = at;
            RequireGuards();
            RequirePane(source);
            Require(this.page.CanGoBack, AboutGuard.BackStack);
            HyperlinkButton back = Single("settings.back") as HyperlinkButton;
            if (back == null)
            {
                throw Fail(AboutGuard.BackControl);
            }
            Require(ProofWalks.Within(back, page), AboutGuard.BackOwner);
            Require(back.IsEnabled, AboutGuard.BackEnabled);
            Require(back.NavigateUri == null, AboutGuard.BackUri);
            Require(object.Equals(back.Content, "‹ " + expected), AboutGuard.BackLabel);
            ProofWalks.Invoke(back);
        }
    }

    /// <summary>
    /// Marker runs the walk's guards on every call, so a broken guard throws from inside the wait
    /// and is not read as the marker still being absent.
    /// </summary>
    private sealed class AboutMarkerWait
    {
        public string id;

        public AboutBackWalk walk;

        public Microsoft.UI.Xaml.FrameworkElement Marker()
        {
            walk.RequireGuards();
            return walk.Single(id);
        }
    }

    private sealed class PillWalk
    {
        public string rowId;

        public string second;

        public List<ToggleButton> pills;

        public Destination went;

        public ChatDestination chat;

        public TextBox box;

        public Microsoft.UI.Xaml.FrameworkElement Row()
        {
            return ProofWalks.InPopups().FirstOrDefault(e => ProofWalks.Id(e) == this.rowId);
        }

        public bool IsRow(Microsoft.UI.Xaml.FrameworkElement e)
        {
            return ProofWalks.Id(e) == this.rowId;
        }

        /// <summary>
        /// True when the pill named second is checked and it is the only checked pill.
        /// </summary>
        public bool SecondRetained()
        {
            ToggleButton retained = ProofWalks.ToggleNamed(this.second);
            return retained != null && retained.IsChecked == true && ProofWalks.Pills().Count(p => p.IsChecked == true) == 1;
        }

        public ToggleButton SecondPillFocused()
        {
            // Reads pills[1], so pills must hold at least two entries.
            if (ProofWalks.FocusedIn() != this.pills[1])
            {
                return null;
            }
            return this.pills[1];
        }

        public Microsoft.UI.Xaml.FrameworkElement RootWhenRetained()
        {
            if (!this.SecondRetained())
            {
                return null;
            }
            return ProofWalks.Root;
        }

        public Microsoft.UI.Xaml.FrameworkElement RowAgain()
        {
            return ProofWalks.InPopups().FirstOrDefault(e => ProofWalks.Id(e) == this.rowId);
        }

        public bool IsRowAgain(Microsoft.UI.Xaml.FrameworkElement e)
        {
            return ProofWalks.Id(e) == this.rowId;
        }

        public void OnRequested(Destination d)
        {
            if (this.went == null)
            {
                this.went = d;
            }
        }

        public Microsoft.UI.Xaml.FrameworkElement RootWhenNavigated()
        {
            if (this.went == null)
            {
                return null;
            }
            return ProofWalks.Root;
        }

        /// <summary>
        /// The current ChatPage counts only when it is loaded and shows the StoredId of chat.
        /// </summary>
        public ChatPage ChatPageShown()
        {
            ChatPage page = ChatPage.Current;
            if (page == null || !page.IsLoaded || page.StoredId != this.chat.StoredId)
            {
                return null;
            }
            return page;
        }

        /// <summary>
        /// Returns the box only while it holds focus, so it can be used as a wait condition.
        /// </summary>
        public TextBox BoxFocused()
        {
            if (ProofWalks.FocusedIn() != this.box)
            {
                return null;
            }
            return this.box;
        }
    }
}
