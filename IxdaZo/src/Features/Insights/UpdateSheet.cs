/*
 * Runs the per-account "Update Taltedex" flow in a single WinUI ContentDialog. Update gets or
 * creates a TaltedexUpdate run for the account key from TaltedexUpdateCenter.Shared, then Show
 * opens the dialog. The body is rebuilt from the run's current state each time Changed fires, and
 * once a second while the run is working. Build assembles the header, an optional command card,
 * the step list, the "What's New" commits and the phase-dependent buttons. The static _open field
 * lets only one dialog exist at a time, and the dialog's Closed handler unhooks everything and
 * reports the close back to the run.
 */
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Gateways;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using IxdaZo.Services;
using System;
using System.Linq;

namespace IxdaZo.Features.Insights;

// The shared "Update Taltedex" flow, shown as a dialog. It remembers the visible
// run in TaltedexUpdateCenter, so reopening Insights can resume the same
// confirmation, checking/updating progress, and result.
public static class UpdateSheet
{
    /// <summary>
    /// The dialog Show currently has on screen. While it is non-null, further Show calls do
    /// nothing; the dialog's Closed handler resets it to null.
    /// </summary>
    private static ContentDialog? _open;

    /// <summary>
    /// TrimEnd strips every trailing slash and one is added back, so a URL ending in none, one or
    /// several slashes gives the same Uri for the title.
    /// </summary>
    public static string Name(StoredAccount account) =>
        GatewayNaming.Title(new Uri(account.Url.TrimEnd('/') + "/"), account.Label);

    /// <summary>
    /// Builds a fresh run for the given center key, wiring in the display name, place words, a REST
    /// API over the client's session and a profile-to-label function.
    /// </summary>
    public static TaltedexUpdate MakeRun(TaltedexClient client, string key)
    {
        // The app-wide account takes precedence; the session's account is used only when AppState
        // has none.
        var account = AppState.Account ?? client.Session.Account;
        var host = GatewayNaming.Host(new Uri(account.Url.TrimEnd('/') + "/"), true);
        // A null bot list becomes empty, so every profile lookup below falls through to the
        // fallback label.
        var bots = client.Bots ?? Array.Empty<Bot>();

        var run = new TaltedexUpdate(
            key,
            Name(account),
            TaltedexUpdate.PlaceWords(true, host),
            new TaltedexUpdateApi(new SessionRest(client.Session)),
            profile =>
            {
                // The first bot whose Name equals the profile wins; its DisplayName is used only
                // when it is non-null.
                var bot = bots.FirstOrDefault(b => b.Name == profile);
                if (bot?.DisplayName is { } s) return s;
                // Fallback label: "default" becomes "Taltedex", and other names get a capital first
                // letter, so "ops" becomes "Ops". The length check keeps an empty name from
                // indexing past the end.
                return profile == "default" ? "Taltedex" : profile.Length > 0 ? char.ToUpperInvariant(profile[0]) + profile[1..] : profile;
            });
        // Logs the type name of the end value, so a run that ends as TaltedexUpdateEnd.Updated
        // logs "update flow ended: Updated".
        run.Ended += end => AppLog.Note("config", $"update flow ended: {end.GetType().Name}");
        return run;
    }

    // Start or resume this account's compact update flow.
    public static void Update(TaltedexClient client, XamlRoot? root, Action? afterUpdated = null)
    {
        // The account id is the center key, so each account has at most one remembered run and
        // reopening resumes it.
        var key = client.AccountId;
        // The factory builds a run through MakeRun; Again is wired here because MakeRun alone
        // leaves it unset.
        var run = TaltedexUpdateCenter.Shared.Update(key, () =>
        {
            var r = MakeRun(client, key);
            // Again re-enters Update with the same client, root and callback. After Retry has told
            // the center to forget the old run, this call goes through the factory again.
            r.Again = () => Update(client, root, afterUpdated);
            return r;
        });

        // The callback is replaced only when one is passed, so resuming without a callback keeps
        // the one set earlier.
        if (afterUpdated is not null) run.AfterUpdated = afterUpdated;
        Show(run, root);
    }

    /// <summary>
    /// Opens the dialog for a run and keeps it in sync until it closes. With no XamlRoot, or with a
    /// dialog already open, it returns without touching the run, so SheetOpen stays as it was.
    /// </summary>
    public static void Show(TaltedexUpdate run, XamlRoot? root)
    {
        if (root is null || _open is not null) return;

        // The dispatcher is captured on the calling UI thread so later renders can be posted back
        // to it.
        var ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var body = new ContentPresenter();

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = body,
            Padding = new Thickness(0),
        };
        // Render replaces the whole body with a new tree built from the run. Nothing is patched in
        // place, so every state change redraws everything.
        void Render() => body.Content = Build(run, dialog);
        // Changed handlers only enqueue a Render on the captured dispatcher. This keeps the
        // rebuild on the UI thread whichever thread raises Changed.
        Action onChanged   = () => ui.TryEnqueue(Render);
        // Overrides the dialog's width cap to 560, which leaves room for the body's 440 minimum
        // width.
        dialog.Resources["ContentDialogMaxWidth"] = 560.0;
        AutomationProperties.SetAutomationId(dialog, "taltedex-update");
        // _open is set before ShowAsync, so a second Show made during this one is refused.
        _open = dialog;

        // The flag is set before hooking Changed; SheetClosed undoes it when the dialog closes.
        run.SheetOpen = true;
        run.Changed += onChanged;

        var ticker = ui.CreateTimer();
        ticker.Interval = TimeSpan.FromSeconds(1);
        // The timer re-renders only in the Working phase, which is what keeps the "so far" elapsed
        // text in Buttons advancing once a second.
        ticker.Tick += (_, _) => { if (run.Phase == TaltedexUpdate.PhaseKind.Working) Render(); };
        ticker.Start();

        // The cleanup order matters: stopping the timer and unhooking Changed first keeps late
        // events from rendering into a closed dialog. Clearing _open before SheetClosed lets any
        // reopen triggered from there succeed.
        dialog.Closed += (_, _) =>
        {
            ticker.Stop();
            run.Changed -= onChanged;
            _open = null;
            run.SheetClosed();
        };

        // The first render happens before the dialog is shown, so it opens already filled.
        // ShowAsync is not awaited; the close is handled through Closed.
        Render();
        _ = dialog.ShowAsync();
    }

    // The body keeps a minimum width; when it grows too tall, the dialog scrolls.
    private static UIElement Build(TaltedexUpdate run, ContentDialog dialog)
    {
        // The minimum width keeps the layout stable as content changes; vertical overflow is
        // handled by the ScrollViewer returned below.
        var s = new StackPanel { Spacing = 14, MinWidth = 440 };
        s.Children.Add(Header(run));
        // The command card appears only when the run offers a command to copy. Its text is
        // selectable so it can also be copied by hand.
        if (run.CommandToCopy is { } cmd)
        {
            var command = new TextBlock
            {
                Text = cmd,
                FontFamily = (FontFamily)Application.Current.Resources["CodeFont"],
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            AutomationProperties.SetAutomationId(command, "taltedex-update.command");
            s.Children.Add(UpdateCard(command));
        }
        if (run.ShowsSteps) s.Children.Add(StepsCard(run));
        if (run.ShowsWhatsNew)
        {
            var list = new StackPanel { Spacing = 6 };
            foreach (var c in run.Commits)
            {
                // The bullet sits in an auto-sized column and the summary in a star column, so
                // wrapped summary lines stay indented to the right of the bullet.
                var g = new Grid { ColumnSpacing = 8 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.Children.Add(Kit.Text("•", 13, true, false, true));
                g.Children.Add(Cell(Kit.Text(c.Summary, 13, false, false, true), 1));
                list.Children.Add(g);
            }

            var whatsNew = new StackPanel { Spacing = 6 };
            whatsNew.Children.Add(Kit.Text("What’s New", 13, true, true, true));
            whatsNew.Children.Add(UpdateCard(list));
            AutomationProperties.SetAutomationId(whatsNew, "taltedex-update.whats-new");
            s.Children.Add(whatsNew);
        }
        s.Children.Add(Buttons(run, dialog));

        // Horizontal scrolling is disabled so long text wraps to the width, and content taller
        // than 640 scrolls vertically.
        return new ScrollViewer
        {
            Content = s,
            MaxHeight = 640,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    /// <summary>
    /// Sets the grid column and returns the same element so it can be used inline inside
    /// Children.Add.
    /// </summary>
    private static FrameworkElement Cell(FrameworkElement e, int column)
    {
        Grid.SetColumn(e, column);
        return e;
    }

    /// <summary>
    /// Shared card frame for the command, steps and commit list. StepsCard narrows its vertical
    /// padding after creating it.
    /// </summary>
    private static Border UpdateCard(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(8),
        Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Two columns: a fixed 56-wide column for the state mark and a star column for the headline,
    /// versions, place and optional line.
    /// </summary>
    private static FrameworkElement Header(TaltedexUpdate run)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Symbol None shows a spinner. Any value not listed falls to the last glyph, drawn in
        // orange like the Unsure and Terminal marks.
        var mark = (FrameworkElement)(run.Symbol switch
        {
            TaltedexUpdate.Mark.None => new ProgressRing { IsActive = true, Width = 32, Height = 32 },
            TaltedexUpdate.Mark.Asking => Glyph("\uE896", Kit.Brush("AccentTextFillColorPrimaryBrush")),
            TaltedexUpdate.Mark.Good => Glyph("\uE930", new SolidColorBrush(Kit.Green)),
            TaltedexUpdate.Mark.Unsure => Glyph("\uE9CE", new SolidColorBrush(Kit.Orange)),
            TaltedexUpdate.Mark.Terminal => Glyph("\uE756", new SolidColorBrush(Kit.Orange)),
            _ => Glyph("\uE7BA", new SolidColorBrush(Kit.Orange)),
        });
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(mark);

        var stack = new StackPanel { Spacing = 3 };
        var headline = Kit.Text(run.Headline, 17, false, true, true);
        headline.FontWeight = FontWeights.Bold;
        AutomationProperties.SetAutomationId(headline, "taltedex-update.headline");
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        stack.Children.Add(headline);

        // Versions and Line are optional and get a row only when non-null; the place row is always
        // shown.
        if (run.Versions is { } versions)
        {
            var label = Kit.Text(versions, 14, true, false, true);
            AutomationProperties.SetAutomationId(label, "taltedex-update.versions");
            stack.Children.Add(label);
        }

        var place = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        place.Children.Add(new FontIcon { Glyph = "\uE977", FontSize = 12, Foreground = Kit.Brush("TextFillColorSecondaryBrush") });
        place.Children.Add(Kit.Text(run.Place, 12, true, false, true));
        AutomationProperties.SetAutomationId(place, "taltedex-update.place");
        stack.Children.Add(place);
        if (run.Line is { } line)
        {
            var label = Kit.Text(line, 13, true, false, true);
            AutomationProperties.SetAutomationId(label, "taltedex-update.line");
            stack.Children.Add(label);
        }

        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Large icon used for the header mark in every state except the spinner.
    /// </summary>
    private static FontIcon Glyph(string glyph, Brush brush) => new() { Glyph = glyph, FontSize = 36, Foreground = brush };

    /// <summary>
    /// Lists the run's steps in order, each with a state icon, a title and an optional detail line.
    /// </summary>
    private static FrameworkElement StepsCard(TaltedexUpdate run)
    {
        var stack = new StackPanel();
        var first = true;
        foreach (var item in run.Steps)
        {
            // Dividers go only between rows, never before the first. The 34 left margin equals the
            // 22-wide icon column plus 12 column spacing, so each divider starts under the titles.
            if (!first) stack.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(34, 0, 0, 0),
                Background = Kit.Brush("DividerStrokeColorDefaultBrush"),
            });
            first = false;

            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 7, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Steps in states not listed here, such as Waiting, get the last icon in the tertiary
            // text colour.
            var icon = (FrameworkElement)(item.State switch
            {
                TaltedexUpdateStepState.Done => new FontIcon { Glyph = "\uE930", FontSize = 18, Foreground = new SolidColorBrush(Kit.Green) },
                TaltedexUpdateStepState.Active => new ProgressRing { IsActive = true, Width = 16, Height = 16 },
                TaltedexUpdateStepState.Skipped => new FontIcon { Glyph = "\uE738", FontSize = 16, Foreground = Kit.Brush("TextFillColorTertiaryBrush") },
                TaltedexUpdateStepState.Failed => new FontIcon { Glyph = "\uEB90", FontSize = 18, Foreground = new SolidColorBrush(Kit.Red) },
                _ => new FontIcon { Glyph = "\uEA3A", FontSize = 18, Foreground = Kit.Brush("TextFillColorTertiaryBrush") },
            });
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 0, 0);
            row.Children.Add(icon);

            var text = new StackPanel { Spacing = 2 };
            var title = Kit.Text(item.Title, 14, false, false, true);
            // Waiting and Skipped titles use the secondary colour, so steps that have not run
            // stand out less than active, done or failed ones.
            if (item.State is TaltedexUpdateStepState.Waiting or TaltedexUpdateStepState.Skipped)
                title.Foreground = Kit.Brush("TextFillColorSecondaryBrush");
            text.Children.Add(title);
            if (TaltedexUpdate.StepDetail(item) is { } detail)
            {
                var label = Kit.Text(detail, 12, true, false, true);
                // Ids come from the step id in lower case. For example, step Check gives
                // "taltedex-update.detail.check".
                AutomationProperties.SetAutomationId(label, $"taltedex-update.detail.{item.Id.ToString().ToLowerInvariant()}");
                text.Children.Add(label);
            }
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            // The row id uses the same lower-cased step id as the detail id, for example
            // "taltedex-update.step.check".
            AutomationProperties.SetAutomationId(row, $"taltedex-update.step.{item.Id.ToString().ToLowerInvariant()}");
            AutomationProperties.SetName(row, item.Title);
            // Gives screen readers one status word per state. Any unlisted state reads "Waiting",
            // matching the default icon above.
            AutomationProperties.SetItemStatus(row, item.State switch
            {
                TaltedexUpdateStepState.Done => "Done",
                TaltedexUpdateStepState.Active => "In progress",
                TaltedexUpdateStepState.Skipped => "Not needed",
                TaltedexUpdateStepState.Failed => "Failed",
                _ => "Waiting",
            });
            stack.Children.Add(row);
        }

        var card = UpdateCard(stack);
        card.Padding = new Thickness(14, 6, 14, 6);
        AutomationProperties.SetAutomationId(card, "taltedex-update.steps");
        return card;
    }

    /// <summary>
    /// Chooses buttons from the run's phase and, once the run has ended, from its End value.
    /// Secondary buttons go in the left column and primary ones are right-aligned in the right
    /// column.
    /// </summary>
    private static FrameworkElement Buttons(TaltedexUpdate run, ContentDialog dialog)
    {
        var secondary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var primary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        void Close() => dialog.Hide();
        void CopyDetails() => Share.Copy(run.Details());
        void OpenOutput()
        {
            // Returns without doing anything if the run has no action to show output for.
            if (run.Action is not { } action) return;
            // When a navigation hook is set, the dialog is hidden and the action handed over at
            // once. Otherwise a separate output dialog opens only after this one has closed,
            // because WinUI allows one open ContentDialog at a time.
            if (Navigator_OpenOutput is { } open)
            {
                dialog.Hide();
                open(action);
                return;
            }
            // The root is read before Hide so the output dialog can attach to the same window.
            var root = dialog.XamlRoot;
            dialog.Closed += PresentOutput;
            dialog.Hide();

            void PresentOutput(ContentDialog sender, ContentDialogClosedEventArgs args)
            {
                dialog.Closed -= PresentOutput;
                var view = new ActionOutputView(action, ActionWords.Update, "Update Output");
                var output = new ContentDialog
                {
                    XamlRoot = root,
                    Title = "Update Output",
                    Content = view,
                    CloseButtonText = "Done",
                };
                // The output view is detached when its dialog closes.
                output.Closed += (_, _) => view.Detach();
                _ = output.ShowAsync();
            }
        }
        void CopyCommand() => Share.Copy(run.CommandToCopy);
        void Retry()
        {
            // Again is read before Forget, so the retry still has its callback after the center
            // drops the run.
            var retry = run.Again;
            // The run is forgotten only if the center still maps the key to this run, so a newer
            // run for the same account is not dropped.
            if (TaltedexUpdateCenter.Shared.Run(run.Key) == run)
                TaltedexUpdateCenter.Shared.Forget(run.Key);
            // The new run waits for Closed, after Show's own handler has cleared _open.
            dialog.Closed += RetryAfterClose;
            dialog.Hide();

            void RetryAfterClose(ContentDialog sender, ContentDialogClosedEventArgs args)
            {
                dialog.Closed -= RetryAfterClose;
                retry?.Invoke();
            }
        }

        // Only Checking, Asking and Working are handled by phase; every other phase picks its
        // buttons from run.End.
        switch (run.Phase)
        {
            case TaltedexUpdate.PhaseKind.Checking:
                primary.Children.Add(Button("Hide", "taltedex-update.close", Close, prominent: true));
                break;
            case TaltedexUpdate.PhaseKind.Asking:
                primary.Children.Add(Button("Not Now", "taltedex-update.close", Close));
                // Update calls Confirm directly and leaves the dialog open; the new state arrives
                // through the Changed handler set up in Show.
                primary.Children.Add(Button("Update", "taltedex-update.go", run.Confirm, prominent: true));
                break;
            case TaltedexUpdate.PhaseKind.Working:
                // The start time is WorkStarted, or else the start of the first step other than
                // Check. With neither, no elapsed text is shown. A start 75.6 seconds ago
                // truncates to 75 before Elapsed formats it.
                if ((run.WorkStarted ?? run.Steps.FirstOrDefault(s => s.Id != TaltedexUpdateStepId.Check)?.Started) is { } started)
                    secondary.Children.Add(Kit.Text($"{TaltedexUpdateWords.Elapsed((int)(DateTimeOffset.Now - started).TotalSeconds)} so far", 12, true, false, false));
                primary.Children.Add(Button("Hide", "taltedex-update.close", Close, prominent: true));
                break;
            default:
                // Cases are tried in order. A failed check takes precedence over Again, so its Try
                // Again re-runs Check in the same dialog instead of building a new run.
                switch (run.End)
                {
                    // A CantUpdateHere end with a null Command does not match here and falls
                    // through to the plain Done button.
                    case TaltedexUpdateEnd.CantUpdateHere { Command: not null }:
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close));
                        primary.Children.Add(Button("Copy Command", "taltedex-update.copy-command", CopyCommand, prominent: true));
                        break;
                    case TaltedexUpdateEnd.Failed when run.CheckFailed:
                        secondary.Children.Add(Button("Copy Details", "taltedex-update.copy", CopyDetails));
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close));
                        primary.Children.Add(Button("Try Again", "taltedex-update.retry", run.Check, prominent: true));
                        break;
                    // A failure with Again set retries by closing this dialog and starting a fresh
                    // run through Update.
                    case TaltedexUpdateEnd.Failed when run.Again is not null:
                        secondary.Children.Add(Button("Copy Details", "taltedex-update.copy", CopyDetails));
                        if (run.HasOutput)
                            primary.Children.Add(Button("Show Update Output", "taltedex-update.output", OpenOutput));
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close));
                        primary.Children.Add(Button("Try Again", "taltedex-update.retry", Retry, prominent: true));
                        break;
                    // A failure with neither condition above has no Try Again, so Copy Details
                    // becomes the prominent button.
                    case TaltedexUpdateEnd.Failed:
                        if (run.HasOutput)
                            secondary.Children.Add(Button("Show Update Output", "taltedex-update.output", OpenOutput));
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close));
                        primary.Children.Add(Button("Copy Details", "taltedex-update.copy", CopyDetails, prominent: true));
                        break;
                    case TaltedexUpdateEnd.Updated or TaltedexUpdateEnd.Unchanged or TaltedexUpdateEnd.Unconfirmed:
                        if (run.HasOutput)
                            secondary.Children.Add(Button("Show Update Output", "taltedex-update.output", OpenOutput));
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close, prominent: true));
                        break;
                    default:
                        primary.Children.Add(Button("Done", "taltedex-update.close", Close, prominent: true));
                        break;
                }
                break;
        }
        // Auto column for the secondary buttons and a star column for the primary ones, which
        // pushes the primary buttons to the right edge.
        var buttons = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        secondary.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(secondary);
        Grid.SetColumn(primary, 1);
        buttons.Children.Add(primary);
        return buttons;
    }

    /// <summary>
    /// Optional hook for showing update output elsewhere in the app. When it is null, OpenOutput
    /// shows the output in its own dialog.
    /// </summary>
    public static Action<GatewayActionRun>? Navigator_OpenOutput { get; set; }

    /// <summary>
    /// Each click runs perform. Prominent buttons get the accent style, and MinWidth 80 keeps short
    /// labels like "Done" from shrinking.
    /// </summary>
    internal static Button Button(string title, string id, Action perform, bool prominent = false)
    {
        var button = new Button { Content = title, MinWidth = 80 };
        if (prominent) button.Style = Kit.Style("AccentButtonStyle");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => perform();
        return button;
    }
}
