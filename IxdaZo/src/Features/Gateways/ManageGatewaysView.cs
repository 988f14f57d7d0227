/*
 * Shows the gateways held by AppState.Gateways as a list of rows and turns the user's choices into
 * calls on that hub or on LaunchFlow. Every change, whether from the hub's Changed event or from
 * this sheet's own rename and remove steps, ends in Render, which rebuilds all rows from the hub's
 * current Rows. The row state therefore always comes fresh from the hub. Two fields hold what the
 * hub does not: a footer failure message and the key of a removal this sheet has started.
 */
using System;
using System.Linq;

using Taltedex.Core.Gateways;
using Taltedex.Core.Net;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

using IxdaZo.Features.Onboarding;
using IxdaZo.Services;

namespace IxdaZo.Features.Gateways
{
    /// <summary>
    /// The sheet that lists the gateways known on this PC. From it the user switches to
    /// another gateway, renames one (only this PC’s label changes), removes one from this
    /// PC, or adds a new one.
    /// </summary>
    public sealed class ManageGatewaysView : UserControl
    {
        /// <summary>
        /// Captured on the creating thread, so handlers that may run elsewhere can queue work back
        /// onto it.
        /// </summary>
        private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
        private readonly TextBlock _title;
        private readonly TextBlock _footer;
        private readonly StackPanel _rows = new() { Spacing = 6 };
        /// <summary>
        /// Footer message shown in the critical brush instead of the normal text; null means show
        /// the normal text. Cleared by a successful rename, a new removal or a switch.
        /// </summary>
        private string _failure;
        /// <summary>
        /// Key of the removal this sheet started, set from confirmation until the hub's RemoveAsync
        /// ends. It marks that row as removing even before the hub reports it, and RemoveAsync uses
        /// it to refuse a second removal.
        /// </summary>
        private string _removing;

        /// <summary>Opens the manage sheet.</summary>
        public static void Present() => App.Window?.PresentSheet(new ManageGatewaysView());

        public ManageGatewaysView()
        {
            _title = GuideKit.Heading("");
            _footer = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush") };
            var add = new HyperlinkButton { Content = "Add Gateway…" };
            add.Click += (_, _) => LaunchFlow.AddGateway();
            var done = new Button { Content = "Done", Style = GuideKit.Style("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Right };
            done.Click += (_, _) => App.Window?.DismissSheet();
            var panel = new StackPanel { Spacing = 12, Padding = new(24) };
            foreach (UIElement child in new UIElement[] { _title, _rows, add, _footer, done }) panel.Children.Add(child);
            Content = new ScrollViewer { Content = panel, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled };
            // Unsubscribing first keeps the handler attached at most once if Loaded fires again
            // after an Unloaded.
            Loaded += (_, _) =>
            {
                // Events, not polls: a change to a gateway while this sheet is open shows at once.
                AppState.Gateways.Changed -= OnChanged;
                AppState.Gateways.Changed += OnChanged;
                // After hooking Changed, asks the hub to CheckSoon, then renders whatever rows it
                // holds now so the sheet doesn't wait for the next event.
                AppState.Gateways.CheckSoon(true);
                Render();
            };
            Unloaded += (_, _) => AppState.Gateways.Changed -= OnChanged;
            Render();
        }

        private void OnChanged()
        {
            // Render touches UI elements, so it is queued onto the UI dispatcher; once
            // AppShutdown.Stopping is set, queued renders do nothing.
            _ui.TryEnqueue(() => { if (!AppShutdown.Stopping) Render(); });
        }

        private void Render()
        {
            var rows = AppState.Gateways.Rows;
            _title.Text = rows.Count > 1 ? "Gateways" : "Gateway";
            // A pending failure replaces the explanatory text. For example, after a failed removal
            // of "Lab", the footer reads the removal failure message in red until the next
            // successful action clears it.
            _footer.Text = _failure ?? (rows.Count > 1
                ? "Each gateway keeps its own chats, drafts and sign-in on this PC. Switching doesn’t sign you out. Alerts come only from the gateway in use."
                : "Each gateway keeps its own chats, drafts and sign-in.");
            _footer.Foreground = GuideKit.Brush(_failure != null ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            // Rows are rebuilt rather than updated, so a row's Switching and Removing state and
            // its buttons always match the hub at render time.
            _rows.Children.Clear();
            foreach (var row in rows) _rows.Children.Add(RowView(row, rows));
        }

        /// <summary>
        /// One row: the whole row switches to the gateway; its two minor actions are
        /// buttons of their own on the right so they cannot be mistaken for switching.
        /// </summary>
        private UIElement RowView(GatewayRow row, System.Collections.Generic.IReadOnlyList<GatewayRow> rows)
        {
            var hub = AppState.Gateways;
            // Only the row being switched to shows "Switching…", but any switch in progress
            // disables every row (see IsEnabled below).
            bool switching = hub.SwitchingTo == row.Key;
            bool removing = hub.IsRemoving(row.Key) || _removing == row.Key;
            var grid = new Grid
            {
                ColumnSpacing = 10,
                Padding = new(12, 8, 8, 8),
                ColumnDefinitions =
                {
                    new() { Width = new(20) },
                    new() { Width = new(1, GridUnitType.Star) },
                    new() { Width = GridLength.Auto },
                },
            };
            // An icon in the first, 20-pixel column marks the row in use; other rows leave that
            // column empty.
            if (row.IsCurrent)
                grid.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = GuideKit.Brush("AccentTextFillColorPrimaryBrush") });
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // Precedence is switching, then removing, then alerts. With subtitle "a" and a news
            // label "b" the status is "a · b". An empty subtitle is filtered out, leaving just
            // "b". When News is 0 or NewsLabel gives no string, the plain subtitle is used.
            string status = switching ? "Switching…"
                : removing ? "Removing…"
                // This gateway’s own alert count, added to its subtitle.
                : row.News > 0 && GatewayNews.NewsLabel(row.News) is string news
                    ? string.Join(" · ", new[] { row.Subtitle, news }.Where(s => s.Length > 0))
                : row.Subtitle;
            text.Children.Add(new TextBlock { Text = status, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush") });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            var rename = new Button { Content = "Rename…", Style = GuideKit.Style("QuietButtonStyle") };
            // Failures other than cancellation are logged by exception type name only, so nothing
            // escapes this async void handler.
            rename.Click += async (_, _) => { try { await RenameAsync(row); } catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Note("gateways", "rename failed: " + ex.GetType().Name); } };
            actions.Children.Add(rename);
            // The row in use offers no Remove; RemoveAsync also refuses it.
            if (!row.IsCurrent)
            {
                var remove = new Button { Content = "Remove…", Style = GuideKit.Style("QuietButtonStyle"), Foreground = GuideKit.Brush("SystemFillColorCriticalBrush") };
                remove.Click += async (_, _) => { try { await RemoveAsync(row); } catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Note("gateways", "remove failed: " + ex.GetType().Name); } };
                actions.Children.Add(remove);
            }
            // While the row is removing or switching, its Rename and Remove buttons stop taking
            // clicks without being hidden.
            actions.IsHitTestVisible = !removing && !switching;
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            // The whole row switches gateways; Rename/Remove are buttons of their own
            // so they don’t read as switching. Current row = “In Use”.
            var button = new Button
            {
                Content = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new(0),
                IsEnabled = !removing && hub.SwitchingTo == null,
            };
            // Screen readers hear the title plus "In Use" for the current row, or the same status
            // text the row shows.
            AutomationProperties.SetName(button, row.Title + ", " + (row.IsCurrent ? "In Use" : status));
            button.Click += (_, _) =>
            {
                // Clicking the row already in use does nothing. Any other row closes the sheet
                // first, then starts the switch without awaiting it.
                if (row.IsCurrent) return;
                _failure = null;
                App.Window?.DismissSheet();
                LaunchFlow.SwitchAsync(row.Key, false);
            };
            return button;
        }

        private async System.Threading.Tasks.Task RenameAsync(GatewayRow row)
        {
            // The field starts with the local label, or empty when there is none, and shows the
            // current title as a placeholder. Input is capped at 60 characters.
            var field = new TextBox { Text = row.Label ?? "", PlaceholderText = row.Title, MaxLength = 60, IsSpellCheckEnabled = false };
            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(new TextBlock { Text = $"A name for {row.HostAndPort} on this PC. Leave it blank to use its address.", TextWrapping = TextWrapping.Wrap });
            body.Children.Add(field);
            var dialog = new ContentDialog
            {
                Title = "Rename Gateway",
                Content = body,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot,
            };
            if (await SafeDialog.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
            string value = field.Text.Trim();
            // Compared after trimming, so adding only spaces around an unchanged label saves
            // nothing.
            if (value == (row.Label ?? "")) return;   // Unchanged: nothing to rename.
            try
            {
                // A blank name is passed as null, which drops the local label so the gateway shows
                // its address again.
                AppState.Gateways.Rename(row.Key, value.Length == 0 ? null : value);
                // Renaming the gateway in use also updates HostWord.GatewayName from the hub's new
                // CurrentTitle.
                if (row.IsCurrent) HostWord.GatewayName = AppState.Gateways.CurrentTitle;
                _failure = null;
            }
            catch (GatewayException)
            {
                // Only GatewayException becomes a footer message; any other exception skips this
                // Render and reaches the click handler's log.
                _failure = $"Couldn’t rename {row.Title}. Try again.";
            }
            Render();
        }

        private async System.Threading.Tasks.Task RemoveAsync(GatewayRow row)
        {
            // Besides refusing the gateway in use, this allows one removal from this sheet at a
            // time.
            if (row.IsCurrent || _removing != null) return;
            string account = row.AccountName;
            var dialog = new ContentDialog
            {
                Title = $"Remove {row.Title}?",
                Content = SignOutWords.Remove(account),
                PrimaryButtonText = "Remove Gateway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot,
            };
            if (await SafeDialog.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
            _removing = row.Key;
            _failure = null;
            // Rendering before the await shows "Removing…" and stops the row taking clicks while
            // the hub works.
            Render();
            try
            {
                await AppState.Gateways.RemoveAsync(row.Key, AppState.Purge);
            }
            catch (Exception ex)
            {
                AppLog.Note("gateways", "remove failed: " + ex.GetType().Name);
                _failure = $"Couldn’t remove {row.Title}. Try again.";
            }
            _removing = null;
            Render();
        }
    }
}
