/*
 * Builds a code-only WinUI page that lists phone call history, with a search box, a setup card
 * while the controller is not ready, a card for a live call, and one row per matching record.
 * While the page is navigated to, it subscribes to the controller's Changed event and pushes each
 * change onto the UI thread, where Render clears and rebuilds the whole list. Search text is kept
 * in _query and filtered inside Render, so typing and controller updates go through the same
 * rebuild. Row actions and the clear-history button act through the controller or the feature's
 * static helpers.
 */
using System;
using System.Linq;
using Taltedex.Core.PhoneCalls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.PhoneCalls;

public sealed class PhoneHistoryPage : Page
{
    /// <summary>
    /// Captured during construction, so it is the queue of the thread that built the page;
    /// OnChanged uses it because Changed may be raised on another thread.
    /// </summary>
    readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Replaced in OnNavigatedTo, so this initial value is only used before the first navigation.
    /// </summary>
    PhoneCallController _controller = PhoneCallsFeature.GetController();
    readonly StackPanel _list = new() { Spacing = 6, Padding = new Thickness(16, 8, 16, 24) };
    readonly TextBox _search = new() { PlaceholderText = "Search calls, numbers, goals", Width = 240, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Raw search text; Render trims it on each rebuild, so a whitespace-only search shows every
    /// call.
    /// </summary>
    string _query = "";

    public PhoneHistoryPage()
    {
        AutomationProperties.SetName(this, "Phone Calls");
        AutomationProperties.SetAutomationId(this, "phone.history");
        var title = new TextBlock { Text = "Phone Calls", VerticalAlignment = VerticalAlignment.Center };
        Shell.PageBar.Title(title, "phone-calls");
        // Each keystroke rebuilds the full list right away.
        _search.TextChanged += (_, _) => { _query = _search.Text; Render(); };
        var newCall = Push("New Call", () => PhoneCallsFeature.OpenCallWindow(null, null, false), true); AutomationProperties.SetAutomationId(newCall, "phone.history.new");
        var settings = Quiet("Settings…", () => PhoneCallsFeature.OpenSettingsAsync(XamlRoot));
        // ClearHistoryAsync itself returns early when there is no history and asks for
        // confirmation otherwise.
        var clear = Quiet("Clear History", () => ClearHistoryAsync()); clear.Foreground = Critical;
        var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        end.Children.Add(_search); end.Children.Add(settings); end.Children.Add(clear); end.Children.Add(newCall);
        var bar = new Grid { Padding = Shell.PageBar.Padding(12, 4), ColumnSpacing = 10 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(title); Grid.SetColumn(end, 1); bar.Children.Add(end);
        // Row 0 sizes to the bar, and row 1 takes the remaining height for the scrolling list.
        var grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);
        var scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetRow(scroll, 1); grid.Children.Add(scroll);
        Content = grid;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Fetched before subscribing, so OnNavigatedFrom unsubscribes from the same instance this
        // handler was attached to.
        _controller = PhoneCallsFeature.GetController();
        _controller.Changed += OnChanged;
        // Initial paint, since no Changed event may arrive after navigation.
        Render();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Without this, the controller would keep the page alive and go on rebuilding it while it
        // is off screen.
        _controller.Changed -= OnChanged;
    }

    /// <summary>
    /// The bool from TryEnqueue is ignored, so if the queue rejects the work, that update is
    /// dropped.
    /// </summary>
    void OnChanged() => _ui.TryEnqueue(Render);

    void Render()
    {
        // Every render discards all previous children; no row object or state carries over between
        // renders.
        _list.Children.Clear();
        // One timestamp shared by the live-call chip and every row duration, so they agree within
        // a single render.
        var now = DateTimeOffset.UtcNow;
        // The setup card does not end rendering; a live call and history still appear below it.
        if (!_controller.IsReady)
        {
            var setup = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } }
            };
            setup.Children.Add(new StackPanel { Spacing = 2, Children = { Text("Set up Phone Calls", 14, true, null, true), Text("Connect your Telnyx account and AI assistant to place phone calls from Taltedex.", 13, false, Secondary, true) } });
            var openSettings = Push("Open Settings…", () => PhoneCallsFeature.OpenSettingsAsync(XamlRoot), true);
            openSettings.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(openSettings, 1); setup.Children.Add(openSettings);
            _list.Children.Add(Card(setup, 12));
        }
        // Matches only a non-null ActiveCall whose IsActive is true.
        if (_controller.ActiveCall is { IsActive: true } active)
        {
            var state = PhoneChipWords.From(active, now);
            var grid = new Grid { ColumnSpacing = 10, ColumnDefinitions =
                { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            grid.Children.Add(Dot(state.NeedsAttention ? Red : Green, 10));
            var body = new StackPanel { Spacing = 2, Children =
            {
                Text(active.DisplayTarget + " · " + state.Text, 14, true, null, true),
                Text(active.Goal, 12, false, Secondary, false)
            } }; Grid.SetColumn(body, 1); grid.Children.Add(body);
            var open = Push("Open Call", () => PhoneCallsFeature.OpenCallWindow(null, active.Id, false), true); Grid.SetColumn(open, 2); grid.Children.Add(open);
            _list.Children.Add(Card(grid, 12));
        }
        // With an empty trimmed query, every record passes; otherwise it is a case-insensitive
        // substring test on display target, number, goal or summary, and a null summary counts as
        // no match. For example, " 555 " becomes "555" and matches a record whose To contains
        // "555".
        var query = _query.Trim();
        var calls = _controller.History.Where(c => query.Length == 0 || c.DisplayTarget.Contains(query, StringComparison.OrdinalIgnoreCase) || c.To.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            c.Goal.Contains(query, StringComparison.OrdinalIgnoreCase) || (c.Summary?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        // Two empty states: one for no history at all and one for a search that excluded every
        // record.
        if (calls.Count == 0)
        {
            var heading = Text(_controller.History.Count == 0 ? "No Phone Calls Yet" : "No Matching Calls", 17, true, null, true);
            heading.TextAlignment = TextAlignment.Center;
            var hint = Text(_controller.History.Count == 0 ? "Your outbound AI phone calls, summaries, and transcripts will appear here." :
                "Try a different search term.", 13, false, Secondary, true);
            hint.TextAlignment = TextAlignment.Center;
            _list.Children.Add(new StackPanel
            {
                Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 56, 24, 24), MaxWidth = 420,
                Children =
                {
                    new FontIcon { Glyph = "\uE717", FontSize = 34, Foreground = Tertiary },
                    heading,
                    hint
                }
            });
            return;
        }
        foreach (var call in calls) _list.Children.Add(CallRow(call, now));
    }

    FrameworkElement CallRow(PhoneCallRecord call, DateTimeOffset now)
    {
        // A null outcome is shown as PhoneOutcome.Unknown, and its dot color comes from that
        // value's Kind.
        var outcome = call.Outcome ?? PhoneOutcome.Unknown;
        var grid = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        grid.Children.Add(Dot(OutcomeColor(outcome), 10));
        var body = new StackPanel { Spacing = 2, Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                Text(call.DisplayTarget, 14, true, null, false),
                Text(PhoneFormatting.OutcomeTitle(outcome, call.LocalEnd), 12, false, Secondary, false)
            } },
            Text(PhoneCallPresentation.WhatHappened(call), 12, false, Secondary, false)
        } }; Grid.SetColumn(body, 1); grid.Children.Add(body);
        var metadata = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Duration appears only for answered calls and is measured up to the shared render time.
        if (call.AnsweredAt != null) metadata.Children.Add(Text(PhoneFormatting.FormatDuration(call.Elapsed(now)), 12, false, Secondary, false));
        // Converted to local time; the month name and AM/PM designator follow the current culture.
        metadata.Children.Add(Text(call.StartedAt.ToLocalTime().ToString("MMM d, h:mm tt"), 12, false, Tertiary, false));
        Grid.SetColumn(metadata, 2); grid.Children.Add(metadata);
        var row = Card(grid, 10);
        // Tapping the row and choosing "Open Details" both open the call window for this record's
        // id.
        row.Tapped += (_, _) => PhoneCallsFeature.OpenCallWindow(null, call.Id, false);
        var menu = new MenuFlyout();
        var details = new MenuFlyoutItem { Text = "Open Details", Icon = new FontIcon { Glyph = "\uE8A7" } };
        details.Click += (_, _) => PhoneCallsFeature.OpenCallWindow(null, call.Id, false);
        var again = new MenuFlyoutItem { Text = "Call Again", Icon = new FontIcon { Glyph = "\uE717" } };
        // Passes a new intent built from the record's number, goal, target name and voicemail,
        // with a null id and true as the last argument, unlike the open-by-id calls above.
        again.Click += (_, _) => PhoneCallsFeature.OpenCallWindow(new PhoneStartIntent(call.To, call.Goal, call.TargetName, call.Voicemail, null, null), null, true);
        var copy = new MenuFlyoutItem { Text = "Copy Summary & Transcript", Icon = new FontIcon { Glyph = "\uE8C8" } };
        // The key is read from the key store for the controller's current account when the item is
        // clicked, then passed to ShareText.
        copy.Click += (_, _) => Copy(PhoneCallPresentation.ShareText(call, PhoneCallsFeature.KeyStore.ReadKey(_controller.AccountId)));
        var delete = new MenuFlyoutItem { Text = "Delete", Icon = new FontIcon { Glyph = "\uE74D" }, Foreground = Critical };
        // Unlike Clear History, this asks for no confirmation, and the page does not re-render
        // here; the list updates only if the controller raises Changed.
        delete.Click += (_, _) => _controller.DeleteCall(call.Id);
        menu.Items.Add(details); menu.Items.Add(again); menu.Items.Add(copy); menu.Items.Add(new MenuFlyoutSeparator()); menu.Items.Add(delete);
        row.ContextFlyout = menu;
        return row;
    }

    async System.Threading.Tasks.Task ClearHistoryAsync()
    {
        // With no history, it returns before any dialog is shown.
        if (_controller.History.Count == 0) return;
        if (!await ConfirmAsync(XamlRoot, "Clear Phone Call History?",
            "All saved phone call summaries and transcripts for this account will be deleted.", "Clear History", "Cancel"))
            return;
        _controller.ClearHistory();
    }

    /// <summary>
    /// Dot color by outcome kind: finished is green, declined, busy or no answer is orange, and
    /// connection failures are red. Any other kind falls to a neutral grey of RGB 142, 142, 147.
    /// </summary>
    static Color OutcomeColor(PhoneOutcome outcome) => outcome.Kind switch
    {
        PhoneOutcomeKind.Finished => Green,
        PhoneOutcomeKind.Declined or PhoneOutcomeKind.Busy or PhoneOutcomeKind.NoAnswer => Orange,
        PhoneOutcomeKind.CouldNotConnect or PhoneOutcomeKind.NoSuchNumber => Red,
        _ => Rgb(142, 142, 147),
    };
}
