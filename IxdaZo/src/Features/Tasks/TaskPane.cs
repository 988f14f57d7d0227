/*
 * Builds and keeps current the detail pane for one task, which it looks up by id in a TasksStore
 * every time it needs it. Render rebuilds the whole scrolling body from the store's current copy
 * of the task. Edits go back to the store as JSON patches or dedicated store calls and never
 * change the task object in place. A browser-activity subscription, held between Loaded and
 * Unloaded, triggers re-renders, and a focus check keeps those from wiping text being typed. On
 * Unloaded, a typed title or notes is flushed first; helper methods open attachments, task chats
 * and an HTML task page.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Browser;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using IxdaZo.Features.Browser;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.PhoneCalls;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Tasks;

/// <summary>One task's pane, editable in place: title, Who, Steps, Notes,
/// Due, Repeat, Tags and Goal, each an ordinary control.</summary>
internal sealed class TaskPane : UserControl
{
    /// <summary>
    /// Every date the pane shows or writes is read and wired in the machine's local zone, so menus,
    /// dialogs and labels agree on what "today" means.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;

    /// <summary>
    /// The store is the source of truth. The pane keeps only the id and looks the task up again on
    /// each render, flush or menu opening, which is how it notices a deleted task.
    /// </summary>
    private readonly TasksStore _store;
    private readonly string _id;
    /// <summary>
    /// The owning page does closing, done toggling, notices, delete confirmation and opening goals
    /// for this pane.
    /// </summary>
    private readonly TasksPage _page;
    /// <summary>
    /// The dispatcher of the thread that built the pane. Browser activity callbacks are queued onto
    /// it because Render creates and clears controls.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Everything below the top bar lives here. Render clears and refills it on each call.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(16, 4, 16, 24) };
    /// <summary>
    /// The top bar's centred title. Render sets it to the task's list title, or to "Tasks" once the
    /// task is gone.
    /// </summary>
    private readonly TextBlock _barTitle = PageKit.Text("", 14, true);

    /// <summary>Notes asked for but not yet saved.</summary>
    private string? _notes;

    // The pane's text boxes: while one has focus, Render leaves the pane alone.
    private TextBox? _titleBox, _notesBox, _stepBox;
    /// <summary>
    /// Id of the step row being dragged. All step rows share it so a drop target can tell which
    /// step moves; it is null when no drag from this pane is under way.
    /// </summary>
    private string? _draggingStepId;
    /// <summary>
    /// Non-null only while subscribed. SubscribeBrowser checks it so a repeated Loaded never adds a
    /// second subscription.
    /// </summary>
    private BrowserSubscription? _browserSub;

    // ── lifecycle — re-render while the browser activity changes ──
    private void SubscribeBrowser()
    {
        if (_browserSub != null) return;
        var service = BrowserFeature.Service;
        // With no browser service there is nothing to watch. The subscription is left unset, and a
        // later Loaded tries again.
        if (service == null) return;
        // Each activity change queues a full Render on the UI thread, skipped once the app is
        // stopping. Render still returns early while one of the pane's boxes has focus.
        _browserSub = service.Activity.Subscribe(() =>
            _ui.TryEnqueue(() => { if (!AppShutdown.Stopping) Render(); }));
    }

    /// <summary>
    /// Cancels and forgets the subscription, so the next Loaded can subscribe afresh.
    /// </summary>
    private void UnsubscribeBrowser()
    {
        _browserSub?.Cancel();
        _browserSub = null;
    }

    /// <summary>
    /// Lays out a fixed top bar (close button, centred list title, More menu) over a vertical
    /// scroller holding _body, ties the browser subscription to load and unload, and renders once.
    /// </summary>
    public TaskPane(TasksStore store, string id, TasksPage page)
    {
        _store = store;
        _id = id;
        _page = page;
        AutomationProperties.SetAutomationId(this, "tasks.task");
        var close = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(close, "Close Task");
        close.Click += (_, _) => _page.CloseTask();
        var more = new MenuFlyout();
        // The flyout is refilled on every opening, so the History entry and the delete target
        // match the task at that moment, not at construction.
        more.Opening += (_, _) => FillMoreMenu(more);
        var moreButton = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = more };
        AutomationProperties.SetName(moreButton, "More");
        _barTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _barTitle.VerticalAlignment = VerticalAlignment.Center;
        var bar = new Grid { Padding = new Thickness(8, 8, 8, 4) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(close);
        Grid.SetColumn(_barTitle, 1); bar.Children.Add(_barTitle);
        Grid.SetColumn(moreButton, 2); bar.Children.Add(moreButton);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        var scroller = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        Grid.SetRow(scroller, 1); root.Children.Add(scroller);
        Content = root;
        // Subscribing on Loaded and cancelling on Unloaded limits browser re-renders to the time
        // the pane is in the visual tree. A pane loaded again resubscribes.
        Loaded += (_, _) => SubscribeBrowser();
        Unloaded += (_, _) =>
        {
            // Flushing comes before unsubscribing and while the boxes still exist, so a title or
            // notes typed but never blurred is still patched.
            FlushUnsavedEdits();
            UnsubscribeBrowser();
        };
        // The first render happens at construction, so the pane has content before it is ever
        // loaded.
        Render();
    }

    /// <summary>True while one of this pane's own boxes has focus — a re-render then would throw
    /// away what is being typed.</summary>
    private bool Typing => new[] { _titleBox, _notesBox, _stepBox }.Any(b => b != null && b.FocusState != FocusState.Unfocused);

    // ───────────────────────────────────────────────────────────────────── patches ──

    private Task<bool> Patch(JsonObject fields)
        => _store.PatchAsync(_id, fields);

    /// <summary>Lost Focus happens after navigation away, so a typed title or notes can still be here —
    /// saved now, where the pane and its boxes still exist.</summary>
    public void FlushUnsavedEdits()
    {
        // Once the task is gone from the store there is nothing to compare against, and nothing is
        // flushed.
        var task = _store.Find(_id);
        if (task == null) return;
        if (_titleBox is { } titleBox)
        {
            // Blank titles are never sent. A title equal to the stored one is skipped, so flushing
            // after a normal save does not patch a second time.
            var title = titleBox.Text.Trim();
            if (title.Length > 0 && title != task.Title)
                _ = Patch(new JsonObject { ["title"] = title });
        }
        if (_notesBox is { } notesBox)
        {
            // Both sides are trimmed before comparing. For example, stored "buy milk " and typed
            // "buy milk" count as unchanged, while a box emptied from "x" sends "" to clear the
            // notes. Clearing _notes also drops a pending "+ Notes" request.
            var notes = notesBox.Text.Trim();
            _notes = null;
            if (notes != task.Notes.Trim())
                _ = Patch(new JsonObject { ["notes"] = notes });
        }
    }

    private void FillMoreMenu(MenuFlyout menu)
    {
        // The same flyout is reused for every opening, so old items are cleared first.
        menu.Items.Clear();
        var task = _store.Find(_id);
        // If the task was deleted in the meantime, the menu opens empty.
        if (task == null) return;

        var duplicate = new MenuFlyoutItem
        {
            Text = "Duplicate",
            Icon = new FontIcon { Glyph = "\uE8C8" }, // Copy
        };
        // The notice names the copy's title, or "Untitled Task" when it is blank. A null result
        // from the store shows no notice.
        duplicate.Click += async (_, _) =>
        {
            var copy = await _store.DuplicateAsync(_id);
            if (copy != null)
                _page.ShowNotice("Duplicated “" + (copy.Title.Length == 0 ? "Untitled Task" : copy.Title) + "”");
        };
        menu.Items.Add(duplicate);

        // History is offered only when the log has entries. The task captured here, as it was when
        // the menu opened, is the one the dialog lists.
        if (task.Log.Count > 0)
        {
            var history = new MenuFlyoutItem
            {
                Text = "History",
                Icon = new FontIcon { Glyph = "\uE81C" }, // History
            };
            history.Click += (_, _) => _ = ShowHistoryDialogAsync(task);
            menu.Items.Add(history);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var delete = new MenuFlyoutItem
        {
            Text = "Delete",
            Icon = new FontIcon { Glyph = "\uE74D" },
            Foreground = PageKit.Critical,
        };
        // Deletion and its confirmation belong to the page, which receives only the id.
        delete.Click += (_, _) => _ = _page.ConfirmDeleteAsync(_id);
        menu.Items.Add(delete);
    }

    /// <summary>The task's log, newest first, in a dialog behind More.</summary>
    private async Task ShowHistoryDialogAsync(TodoTask task)
    {
        // A single "now" is used for every entry, so their relative times are measured from the
        // same moment.
        var now = DateTimeOffset.Now;
        var list = new StackPanel { Spacing = 8, Width = 380 };
        // The log is walked in reverse, which lists the newest entry first.
        foreach (var entry in task.Log.Reverse())
        {
            // The author "you" marks the user's own entries. Any other author is shown by bot
            // name.
            var who = entry.By == "you" ? "You" : PageKit.BotName(entry.By);
            var when = TodoWords.Ago(entry.At, now, Zone);
            var body = new StackPanel { Spacing = 2 };
            body.Children.Add(PageKit.Text(entry.Text, 13, wrap: true));
            // Empty parts are dropped before joining. An entry with no relative time shows just
            // the name, with no dangling separator.
            body.Children.Add(PageKit.Text(string.Join(" · ", new[] { who, when }.Where(s => s.Length > 0)), 11.5, color: PageKit.Secondary, wrap: true));
            list.Children.Add(PageKit.Card(body));
        }
        // The height cap makes a long log scroll inside the dialog instead of growing it.
        var scroller = new ScrollViewer { Content = list, MaxHeight = 420 };
        await PageKit.ShowAsync(XamlRoot, new ContentDialog
        {
            Title = "Task History",
            Content = scroller,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        });
    }

    /// <summary>The helper's browser row for this task, when it needs the human: found by the
    /// task's helper, its chat sessions and the helper's open chat. Null when there is nothing
    /// to ask.</summary>
    private (BrowserRow, BrowserScope)? LiveBrowserAsk(TodoTask task)
    {
        // A done task, a task with no helper, or no browser service all mean there is nothing to
        // ask, so the result is null.
        if (task.IsDone || task.Helper is not { } profile || BrowserFeature.Service is not { } service)
            return null;
        // The task chat's session comes first, then the source session if it differs by ordinal
        // comparison. For example, chat "s1" with source "s1" gives ["s1"], and source "s2" gives
        // ["s1", "s2"].
        var sessions = new List<string>();
        if (!string.IsNullOrEmpty(task.Chat?.SessionId))
            sessions.Add(task.Chat.SessionId!);
        if (!string.IsNullOrEmpty(task.SourceSessionId) &&
            !sessions.Contains(task.SourceSessionId!, StringComparer.Ordinal))
            sessions.Add(task.SourceSessionId!);
        var chats = new List<string>();
        // The helper bot's open chat id, when it has one, also belongs to the scope. A missing id
        // leaves the list empty.
        var grownUp = PageKit.Bots.FirstOrDefault(b => b.Name == profile)?.Canonical?.OpenId;
        if (!string.IsNullOrEmpty(grownUp)) chats.Add(grownUp!);
        var scope = new BrowserScope(profile, PageKit.BotName(profile), sessions, chatOnly: false, ownChats: chats);
        // A row that the scope is driving wins over any row that merely matches it.
        var row = scope.DrivenRow(service.Activity.Rows) ?? scope.Row(service.Activity.Rows);
        // && binds tighter than ||. The result is null when there is no row, or when the row is
        // not under human control and has no ask text. A human-controlled row with no text still
        // counts.
        if (row == null || row.Control != BrowserControl.Person && string.IsNullOrWhiteSpace(row.Ask))
            return null;
        return (row, scope);
    }

    /// <summary>
    /// Rebuilds the body top to bottom from a fresh lookup: title, suggestion, field lines, tiles,
    /// browser/ask/status cards, offer, page summary, actions, notes, steps, then attachments.
    /// Attachments must stay last, because an empty list returns early.
    /// </summary>
    public void Render()
    {
        // A box being typed in is left alone.
        if (Typing) return;
        // The body is cleared before the lookup, so a deleted task leaves only the notice below.
        _body.Children.Clear();
        var task = _store.Find(_id);
        if (task == null)
        {
            _barTitle.Text = "Tasks";
            _body.Children.Add(PageKit.Text("This task was deleted.", 14, color: PageKit.Secondary, wrap: true));
            return;
        }
        var now = DateTimeOffset.Now;
        // This "now" is passed to every date helper below, so all labels in one render use the
        // same moment.
        _barTitle.Text = TodoViews.ListTitle(task, _store.Sections);

        // The done circle, then the title, edited in place.
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ticking the circle goes through the page's done toggle, not the pane.
        head.Children.Add(TasksPage.Circle(task, () => _page.ToggleDone(task)));
        var titleBox = new TextBox { Text = task.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, PlaceholderText = "Untitled Task", BorderThickness = new Thickness(0), Background = PageKit.Solid(Colors.Transparent) };
        // The box is kept in a field so Typing and FlushUnsavedEdits can see the current render's
        // title box.
        _titleBox = titleBox;
        AutomationProperties.SetName(titleBox, "Title");
        // Leaving the box saves it. SaveTitle skips blank and unchanged text, so blurring without
        // edits sends nothing.
        titleBox.LostFocus += (_, _) => SaveTitle();
        titleBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            // Enter is marked handled and saves. It then moves focus to the pane itself, which
            // takes focus off the box and ends Typing, so later renders are no longer held back.
            e.Handled = true; SaveTitle(); Focus(FocusState.Programmatic);
        };
        Grid.SetColumn(titleBox, 1); head.Children.Add(titleBox);
        _body.Children.Add(head);
        // The comparison is against the task from this render, not a fresh store lookup.
        void SaveTitle() { var title = titleBox.Text.Trim(); if (title.Length > 0 && title != task.Title) _ = Patch(new JsonObject { ["title"] = title }); }

        // A suggested title waits in its own card until the human takes it.
        var suggestedTitle = TodoViews.CurrentSuggestedTitle(task);
        // A suggestion is shown only on open tasks. A done task never shows the card.
        if (suggestedTitle != null && !task.IsDone)
        {
            var top = new Grid { ColumnSpacing = 8 };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Spacing = 1 };
            left.Children.Add(PageKit.Text("Suggested title", 11, bold: true, color: PageKit.Accent, wrap: true));
            left.Children.Add(PageKit.Text(suggestedTitle, 13, wrap: true));
            top.Children.Add(left);
            // Both the suggested and the current title go to the store, which does the rename.
            var useTitle = PageKit.Push("Use", () => _store.AcceptSuggestedTitleAsync(task.Id, suggestedTitle, task.Title), true);
            useTitle.VerticalAlignment = VerticalAlignment.Center;
            // On a read-only gateway the card still shows, but Use is disabled.
            useTitle.IsEnabled = !_store.ReadOnlyGateway;
            AutomationProperties.SetAutomationId(useTitle, "task.suggested-title.accept");
            Grid.SetColumn(useTitle, 1);
            top.Children.Add(useTitle);
            var card = PageKit.Card(top);
            AutomationProperties.SetAutomationId(card, "task.suggested-title");
            _body.Children.Add(card);
        }

        // A done task says when it was completed.
        if (task.IsDone)
            _body.Children.Add(PageKit.Text(TodoWords.Completed(task, now, Zone), 13, color: PageKit.Secondary, wrap: true));

        // Each field: glyph, then the value.
        _body.Children.Add(Line("\uE787", DueButton(task, now))); // Calendar
        // The start line appears only when StartWords returns text. Otherwise the "+ Start Date"
        // tile below may offer it instead.
        var startWords = TodoViews.StartWords(task, now, Zone);
        if (startWords != null) _body.Children.Add(Line("\uE768", StartDateButton(task, startWords))); // Play
        _body.Children.Add(Line("\uE77B", WhoButton(task))); // Contact
        // Repeat, priority and tags each get a line only when set. Their unset forms become tiles
        // further down.
        if (task.RepeatRule != null)
            _body.Children.Add(Line("\uE8EE", RepeatButton(task, TodoWords.RepeatLabel(task.RepeatRule)))); // Repeat All
        if (task.Priority > 0)
            _body.Children.Add(Line("\uE7C1", PriorityButton(task, TodoViews.PriorityWord(task.Priority)))); // Flag
        if (task.Tags.Count > 0)
            _body.Children.Add(Line("\uE8EC", PageKit.Quiet("#" + string.Join(", #", task.Tags), () => _ = EditTagsAsync(task)))); // Tag
        // Goal lives in the pane, not the More menu; without goal support there is no line.
        if (_store.GoalsSupported && task.Goal is { } goalId && _store.FindGoal(goalId) is { } goal)
        {
            // A known milestone is appended as "Goal · Milestone". An unknown or missing milestone
            // leaves just the goal's shown name.
            var milestone = goal.Milestone(task.Milestone)?.Title;
            _body.Children.Add(Line("\uE91F", GoalButton(task, milestone != null ? goal.Shown + " · " + milestone : goal.Shown)));
        }
        // The tile row: every facet the task doesn't have yet, as its own quiet button in the pane's body.
        var tiles = new TaskWrapPanel { HorizontalSpacing = 2, VerticalSpacing = 2, Margin = new Thickness(30, 0, 0, 0) };
        // "+ Notes" sets _notes to "", so the following Render shows an empty Notes box, which is
        // then focused. _notes stays "" until that box loses focus.
        if (task.Notes.Length == 0 && _notes == null)
            tiles.Children.Add(PageKit.Quiet("+ Notes", () => { _notes = ""; Render(); _notesBox?.Focus(FocusState.Programmatic); }));
        // Start date, priority and tags tiles need the gateway's FieldsSupported. Notes and repeat
        // follow their own rules.
        if (task.Starts == null && _store.FieldsSupported)
            tiles.Children.Add(StartDateButton(task, "+ Start Date")); // the label IS the affordance
        // Repeat is offered for the human's own tasks, and for shared ones where the gateway supports it.
        var repeatTarget = task.WhoKind == TodoWho.Me
            || (task.WhoKind == TodoWho.Together && _store.FieldsSupported);
        // For example, a task for Me always gets "+ Repeat", a Together task gets it only with
        // FieldsSupported, and a Bot task never does.
        if (task.RepeatRule == null && repeatTarget)
            tiles.Children.Add(RepeatButton(task, "+ Repeat")); // the label IS the affordance
        if (task.Priority == 0 && _store.FieldsSupported)
            tiles.Children.Add(PriorityButton(task, "+ Priority")); // the label IS the affordance
        if (task.Tags.Count == 0 && _store.FieldsSupported)
            tiles.Children.Add(PageKit.Quiet("+ Tags", () => _ = EditTagsAsync(task)));
        // "+ Goal" only when the gateway supports goals and there is an active one to file into.
        if (task.Goal == null && _store.GoalsSupported
            && GoalViews.Groups(_store.Goals).Active.Count > 0)
            tiles.Children.Add(GoalButton(task, "+ Goal"));
        // The tile row is added only when at least one facet is missing, so a fully filled task
        // shows no empty row.
        if (tiles.Children.Count > 0) _body.Children.Add(tiles);

        // A helper waiting on the human in its own browser.
        if (LiveBrowserAsk(task) is { } live)
        {
            // The row and the scope come from LiveBrowserAsk. The same scope is reused below so
            // Watch Browser opens exactly what was found.
            var (browserRow, browserScope) = live;
            var browserAsk = new StackPanel { Spacing = 8 };
            var browserHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            browserHeader.Children.Add(PageKit.Face(browserScope.Profile));
            browserHeader.Children.Add(PageKit.Text(PageKit.BotName(browserScope.Profile) + " needs you in its browser", 12.5,
                bold: true, color: ThemeService.Ink(PageKit.Orange), wrap: true));
            browserAsk.Children.Add(browserHeader);
            // A human-controlled row with a blank ask still gets a generic line, so the card is
            // never wordless.
            browserAsk.Children.Add(PageKit.Text(string.IsNullOrWhiteSpace(browserRow.Ask) ? "Waiting for you in the browser." : browserRow.Ask,
                13.5, bold: true, wrap: true));
            // Watch Browser is the card's default button and stretches across it.
            var watch = PageKit.Push("Watch Browser", () => BrowserFeature.Open(browserScope), true);
            watch.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetAutomationId(watch, "task.browser-ask.open");
            browserAsk.Children.Add(watch);
            var browserCard = PageKit.Card(browserAsk, 12);
            browserCard.BorderBrush = PageKit.Solid(PageKit.Orange);
            AutomationProperties.SetAutomationId(browserCard, "task.browser-ask");
            _body.Children.Add(browserCard);
        }

        // What the helper has to say about this task. While a question waits, nothing
        // else stands in its way.
        var links = TodoViews.AskActionLinks(task);
        // While the helper asks, this card replaces the plain status note in the else branch, and
        // the page summary further down is also withheld.
        if (TodoViews.WaitsOnYou(task))
        {
            // Only the "needs_you" status is drawn in orange as a question. Any other asking state
            // is drawn in green as the helper having finished its part.
            var needsYou = task.Status == "needs_you";
            var tone = needsYou ? PageKit.Orange : PageKit.Green;
            var ask = new StackPanel { Spacing = 8 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (task.Helper is { } helper) header.Children.Add(PageKit.Face(helper));
            // The time is appended after " · " only when StateTime returns one.
            var when = TodoWords.StateTime(task, now, Zone);
            header.Children.Add(PageKit.Text((needsYou ? PageKit.BotName(task.Helper) + " asks" : PageKit.BotName(task.Helper) + " finished its part")
                + (when != null ? " · " + when : ""), 12.5, bold: true, color: ThemeService.Ink(tone), wrap: true));
            ask.Children.Add(header);
            if (TodoWords.BotWords(task) is { } text) ask.Children.Add(PageKit.Text(text, 13.5, wrap: true));
            // The status note is shown only when it is non-blank and differs, after trimming, from
            // the page summary, so the same sentence is not repeated.
            if (needsYou && !string.IsNullOrWhiteSpace(task.StatusNote) && task.StatusNote.Trim() != task.Page?.Summary?.Trim())
                ask.Children.Add(PageKit.Text(task.StatusNote.Trim(), 13.5, bold: true, wrap: true));
            if (links.Count > 0)
            {
                var linkRow = new StackPanel { Spacing = 6 };
                for (var li = 0; li < links.Count; li++)
                {
                    var link = links[li];
                    // With no Choices in this card, the first link is the default button.
                    var primary = task.Choices.Count == 0 && li == 0;
                    var linkButton = PageKit.Push(
                        (string.IsNullOrWhiteSpace(link.Title) ? link.Ref : link.Title) + "  ↗",
                        () =>
                        {
                            // A missing, relative or malformed URL makes the button do nothing
                            // when clicked.
                            if (link.LinkUrl is { } raw && Uri.TryCreate(raw, UriKind.Absolute, out var uri))
                                _ = Windows.System.Launcher.LaunchUriAsync(uri);
                        },
                        primary);
                    linkButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                    AutomationProperties.SetAutomationId(linkButton, $"task.ask.link.{li}");
                    linkRow.Children.Add(linkButton);
                }
                ask.Children.Add(linkRow);
            }
            if (task.Choices.Count > 0)
            {
                var row = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
                for (var ci = 0; ci < task.Choices.Count; ci++)
                {
                    var choice = task.Choices[ci];
                    // A choice answers through AnswerChoice, which drafts it into the task chat.
                    // The first choice is the default button.
                    var chosen = PageKit.Push(choice, () => AnswerChoice(task, choice), ci == 0);
                    AutomationProperties.SetName(chosen, "Answer " + PageKit.BotName(task.Helper) + ": " + choice);
                    AutomationProperties.SetAutomationId(chosen, $"task.choice.{ci}");
                    row.Children.Add(chosen);
                }
                ask.Children.Add(row);
            }
            var card = PageKit.Card(ask, 12);
            card.BorderBrush = PageKit.Solid(tone);
            AutomationProperties.SetAutomationId(card, "task.ask");
            _body.Children.Add(card);
        }
        else
        {
            // Status words are computed as if the task sat in the Open group. Their note is shown
            // only for open tasks, coloured by tone, with blue for anything not green or red.
            var words = TodoViews.Row(task, TodoGroupKind.Open, now, Zone, PageKit.BotName);
            if (words.Note is { } line && !task.IsDone)
            {
                var color = words.Tone switch { TodoTone.Ready => PageKit.Green, TodoTone.Overdue => PageKit.Red, _ => PageKit.Blue };
                _body.Children.Add(PageKit.Card(PageKit.Text(line, 13, color: ThemeService.Ink(color), wrap: true), 12));
            }
        }

        // A completion the helper offered but did not finish: yours now, but the offer rides through.
        if (task.Offer is { Kept: false } offer && !task.IsDone)
        {
            // Shown only while the helper's done offer is not kept and the task is still open.
            // Mark Done and Keep Open settle it either way.
            var offerPanel = new StackPanel { Spacing = 6 };
            offerPanel.Children.Add(PageKit.Text(PageKit.BotName(offer.By) + " thinks this looks done", 13,
                bold: true, color: ThemeService.Ink(PageKit.Green), wrap: true));
            if (!string.IsNullOrWhiteSpace(offer.Text))
                offerPanel.Children.Add(PageKit.Text(offer.Text, 13, wrap: true));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(PageKit.Push("Mark Done", () => _page.ToggleDone(task), true));
            // Keep Open asks the store to keep the task open, by id.
            row.Children.Add(PageKit.Quiet("Keep Open", () => _ = _store.KeepTaskOpenAsync(task.Id)));
            offerPanel.Children.Add(row);
            _body.Children.Add(PageKit.Card(offerPanel, 10));
        }

        // The task's page in brief — summary and the next move; the full page is one click away below.
        if (!TodoViews.WaitsOnYou(task) && task.Page is { } page)
        {
            // The page brief appears only when no question is waiting. It shows the summary and
            // the next move, each only when non-blank.
            var pagePanel = new StackPanel { Spacing = 4 };
            if (!string.IsNullOrWhiteSpace(page.Summary))
                pagePanel.Children.Add(PageKit.Text(page.Summary, 13, wrap: true));
            if (!string.IsNullOrWhiteSpace(page.Next))
                pagePanel.Children.Add(PageKit.Text("Next: " + page.Next, 12, color: PageKit.Accent, wrap: true));
            _body.Children.Add(PageKit.Card(pagePanel, 10));
        }

        // The next move: one primary, quiet secondaries, and always the task chat.
        var now2 = TaskNow.Pick(task, PageKit.BotName);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 4) };
        // TaskNow.Pick may offer no primary. In that case the row starts with the chat button.
        var primaryAct = now2.Primary;
        if (primaryAct != null)
            actions.Children.Add(PageKit.Push(primaryAct.Label, () => ExecuteNowAction(task, primaryAct), accent: true));
        // The chat button is always present. Its label changes by whether a task chat already
        // exists.
        actions.Children.Add(PageKit.Quiet(task.Chat != null ? "Open Task Chat" : "Task Chat",
            () => OpenTaskChat(task)));
        // The Task Page button appears when the gateway supports pages, or when the task already
        // carries a page or page time.
        if (_store.PagesSupported || task.PageAt != null || task.Page != null)
            actions.Children.Add(PageKit.Quiet("Task Page", () => _ = OpenTaskPageAsync(task)));
        // At most two secondary actions are shown. Any further ones from TaskNow.Pick are dropped.
        foreach (var secondary in now2.Actions.Take(2))
            actions.Children.Add(PageKit.Quiet(secondary.Label, () => ExecuteNowAction(task, secondary)));
        // The action row scrolls sideways with a hidden bar, so extra buttons never widen the
        // pane.
        _body.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled });

        // The source line appears only when Line returns non-empty text.
        if (task.SourceFrom?.Line(now, Zone) is { Length: > 0 } from)
            _body.Children.Add(Line("\uE71B", PageKit.Text("From " + from, 12, color: PageKit.Secondary, wrap: true)));

        // Notes only appear when there are some, or one was asked for — an empty row would be in the way.
        // A render without them drops the old box, so a flush never patches its stale text back.
        _notesBox = null;
        if (task.Notes.Length > 0 || _notes != null)
        {
            _body.Children.Add(PageKit.Header("Notes"));
            // A pending "+ Notes" request (the "" in _notes) wins over the stored notes for the
            // box's starting text.
            _notesBox = new TextBox { AcceptsReturn = true, Text = _notes ?? task.Notes, TextWrapping = TextWrapping.Wrap, MinHeight = 60, PlaceholderText = "Notes" };
            var notes = _notesBox;
            AutomationProperties.SetName(notes, "Notes");
            // On blur the pending request is cleared. Changed text is only patched, and unchanged
            // text re-renders here. For example, "+ Notes" then blurring an empty box re-renders
            // with no notes and no request, and the section disappears.
            notes.LostFocus += (_, _) =>
            {
                var text = notes.Text.Trim();
                _notes = null;
                if (text != task.Notes.Trim()) _ = Patch(new JsonObject { ["notes"] = text });
                else Render();
            };
            _body.Children.Add(notes);
        }

        // The header reads, for example, "Steps  2/5" for two of five done. The count is left out
        // when there are no steps.
        var doneSteps = task.Steps.Count(s => s.Done);
        var stepsHeader = new TextBlock { Margin = new Thickness(0, 14, 0, 4), FontSize = 15 };
        stepsHeader.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Steps", FontWeight = FontWeights.SemiBold });
        if (task.Steps.Count > 0) stepsHeader.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"  {doneSteps}/{task.Steps.Count}", Foreground = PageKit.Secondary });
        _body.Children.Add(stepsHeader);

        for (var idx = 0; idx < task.Steps.Count; idx++)
        {
            var s = task.Steps[idx];
            var row = new Grid { ColumnSpacing = 6, Padding = new Thickness(4, 2, 4, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var check = new CheckBox { IsChecked = s.Done, MinWidth = 0 };
            var sEmbedded = s;
            AutomationProperties.SetName(check, "Step " + s.Title);
            var content = new TextBlock { TextWrapping = TextWrapping.Wrap };
            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = s.Title });
            // On shared tasks each step names its owner: "You" for "me", otherwise the helper's
            // name.
            if (task.WhoKind == TodoWho.Together)
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = "  " + (s.Who == "me" ? "You" : PageKit.BotName(task.Helper)),
                    Foreground = PageKit.Secondary,
                    FontSize = 12,
                });
            }
            check.Content = content;
            // A click sends the box's new state for this step to the store.
            check.Click += (_, _) => _ = _store.SetStepAsync(_id, s.Id, check.IsChecked == true);
            row.Children.Add(check);

            // Every control a row offers — rename, reorder, hand over, promote, delete — on a
            // small menu: quiet, but available.
            var stepMenu = new MenuFlyout();
            stepMenu.Items.Add(MenuItem("Edit Step…", () => _ = EditStepPromptAsync(sEmbedded)));
            // The first row has no Move Up and the last has no Move Down. With three steps, the
            // middle row alone offers both.
            if (idx > 0)
                stepMenu.Items.Add(MenuItem("Move Up", () => _ = _store.MoveStepAsync(_id, sEmbedded.Id, -1)));
            if (idx < task.Steps.Count - 1)
                stepMenu.Items.Add(MenuItem("Move Down", () => _ = _store.MoveStepAsync(_id, sEmbedded.Id, 1)));
            if (task.WhoKind == TodoWho.Together && task.Helper is { } helper)
            {
                // Handing over flips the owner between "bot" and "me". It is offered only on
                // shared tasks that have a helper.
                var nextWho = s.Who == "bot" ? "me" : "bot";
                var label = s.Who == "bot" ? "Take It Myself" : "Give to " + PageKit.BotName(helper);
                stepMenu.Items.Add(MenuItem(label, () => _ = _store.SetStepWhoAsync(_id, sEmbedded.Id, nextWho)));
            }
            // Turning a step into a task goes through PromoteStepWithNoticeAsync, which reports
            // the new task on the page.
            stepMenu.Items.Add(MenuItem("Turn into Task", () => _ = PromoteStepWithNoticeAsync(sEmbedded)));
            stepMenu.Items.Add(new MenuFlyoutSeparator());
            var stepDelete = new MenuFlyoutItem { Text = "Delete Step", Icon = new FontIcon { Glyph = "\uE74D" }, Foreground = PageKit.Critical };
            stepDelete.Click += (_, _) => _ = _store.DeleteStepAsync(_id, sEmbedded.Id);
            stepMenu.Items.Add(stepDelete);

            var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = stepMenu, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(more, "Actions for step " + s.Title);
            Grid.SetColumn(more, 1);
            row.Children.Add(more);

            var rowBorder = new Border { Child = row, CornerRadius = new CornerRadius(6), ContextFlyout = stepMenu };
            // Drag reordering is wired only when the gateway is writable and there are at least
            // two steps to reorder.
            if (!_store.ReadOnlyGateway && task.Steps.Count > 1)
            {
                rowBorder.CanDrag = true;
                rowBorder.AllowDrop = true;
                rowBorder.DragStarting += (_, e) =>
                {
                    // The drag records the step id in the shared field. The title is set as text
                    // in the data package.
                    _draggingStepId = sEmbedded.Id;
                    e.Data.SetText(sEmbedded.Title);
                    e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                };
                // The source row clears the shared id when the drag ends, whether or not a row
                // accepted the drop.
                rowBorder.DropCompleted += (_, _) => _draggingStepId = null;
                rowBorder.DragOver += (_, e) =>
                {
                    // Only a drag that started in this pane, onto a different row, is accepted as
                    // a move. Anything else is left to its default handling.
                    if (_draggingStepId == null || _draggingStepId == sEmbedded.Id) return;
                    e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    e.Handled = true;
                };
                rowBorder.Drop += (_, e) =>
                {
                    var source = _draggingStepId;
                    // The id is cleared before the store call. The dragged step is then reordered
                    // relative to this row's step.
                    if (source == null || source == sEmbedded.Id) return;
                    _draggingStepId = null;
                    e.Handled = true;
                    _ = _store.ReorderStepAsync(_id, source, sEmbedded.Id);
                };
            }
            _body.Children.Add(rowBorder);
        }

        var add = new TextBox { PlaceholderText = "Add step" };
        _stepBox = add;
        AutomationProperties.SetName(add, "Add a Step");
        add.KeyDown += (_, e) =>
        {
            // Enter with blank text does nothing. The box keeps its text and the key is not
            // handled.
            if (e.Key != Windows.System.VirtualKey.Enter || add.Text.Trim().Length == 0) return;
            e.Handled = true;
            // The new step gets a fresh id, belongs to "me" and is not done. It is appended to the
            // store's latest list, and the whole list is patched as "steps".
            var steps = (_store.Find(_id) ?? task).Steps.Append(new TodoStep(TodoIds.Make(), add.Text.Trim(), "me", false));
            // The box is cleared at once, so a second Enter cannot add the same step again.
            add.Text = "";
            _ = Patch(new JsonObject { ["steps"] = TodoWire.Steps(steps) });
        };
        _body.Children.Add(add);

        var files = TodoWords.ShownMade(task);
        var filesHeader = new Grid { Margin = new Thickness(0, 14, 0, 4) };
        filesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The header shows the attachment count only when there is at least one attachment.
        filesHeader.Children.Add(PageKit.Text(files.Count > 0 ? $"Attachments  {files.Count}" : "Attachments", 15, bold: true, wrap: true));
        var pickButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        pickButtons.Children.Add(PageKit.Quiet("+ File", () => _ = PickAndAttachFileAsync(task)));
        pickButtons.Children.Add(PageKit.Quiet("+ Link", () => _ = PromptAttachLinkAsync(task)));
        Grid.SetColumn(pickButtons, 1);
        filesHeader.Children.Add(pickButtons);
        _body.Children.Add(filesHeader);
        // With no attachments, Render ends here after an empty-state line. Any section added after
        // this point would not appear for such tasks.
        if (files.Count == 0)
        {
            _body.Children.Add(PageKit.Text("No files or links attached yet.", 12, color: PageKit.Tertiary, wrap: true));
            return;
        }
        foreach (var item in files)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The glyph is chosen by kind: link first, then file, then anything else, such as a
            // task or note reference.
            var glyph = item.IsLink ? "\uE71B" : item.IsFile ? "\uE8A5" : "\uE70B";
            row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center });

            var labels = new StackPanel { Spacing = 1 };
            // The bold label falls back to Ref when the title is blank. Ref then appears as a
            // smaller second line only when the title is set and differs from it.
            labels.Children.Add(PageKit.Text(string.IsNullOrWhiteSpace(item.Title) ? item.Ref : item.Title, 13, bold: true));
            if (!string.IsNullOrWhiteSpace(item.Ref) && !string.IsNullOrWhiteSpace(item.Title) && item.Ref != item.Title)
                labels.Children.Add(PageKit.Text(item.Ref, 11, color: PageKit.Secondary));
            Grid.SetColumn(labels, 1);
            row.Children.Add(labels);

            // A link opens as-is; a file opens a menu — preview, share, save, copy its path —
            // rather than a bare "Open" button.
            var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // Only a link whose URL parses as absolute opens directly. A link that does not parse
            // falls through to the checks below.
            if (item.LinkUrl is { } raw && Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                rowActions.Children.Add(PageKit.Quiet("Open", () => _ = Windows.System.Launcher.LaunchUriAsync(uri)));
            }
            else if (item.IsFile && !string.IsNullOrWhiteSpace(item.Ref))
            {
                // Open and Preview both go through OpenMadeDocumentAsync. Share, Save As and Open
                // all fetch the file first.
                rowActions.Children.Add(PageKit.Quiet("Open", () => _ = OpenMadeDocumentAsync(task, item)));
                var more = new MenuFlyout();
                more.Items.Add(MenuItem("Preview", () => _ = OpenMadeDocumentAsync(task, item)));
                more.Items.Add(MenuItem("Share…", () => _ = ShareMadeDocumentAsync(task, item)));
                more.Items.Add(MenuItem("Save As…", () => _ = SaveAsMadeDocumentAsync(task, item)));
                // Copy Path copies the stored Ref as it is, even when the file exists only on the
                // gateway.
                more.Items.Add(MenuItem("Copy Path", () => PageKit.Copy(item.Ref)));
                var moreBtn = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = more };
                AutomationProperties.SetName(moreBtn, "More options for " + (string.IsNullOrWhiteSpace(item.Title) ? item.Ref : item.Title));
                rowActions.Children.Add(moreBtn);
            }
            else if (!string.IsNullOrWhiteSpace(item.Ref))
            {
                // A task or note ref: shown as text rather than opened as a file.
                rowActions.Children.Add(PageKit.Quiet("View", () => _ = ShowNotePreviewAsync(item)));
            }
            // Every row has a remove button, which asks for confirmation before detaching.
            var remove = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 }, Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(remove, "Remove Attachment");
            remove.Click += (_, _) => _ = ConfirmDetachAsync(task.Id, item);
            rowActions.Children.Add(remove);
            Grid.SetColumn(rowActions, 2); row.Children.Add(rowActions);

            _body.Children.Add(PageKit.Card(row, 8));
        }
    }

    // ────────────────────────────────────────────────────── steps and answers ──

    private async Task EditStepPromptAsync(TodoStep step)
    {
        // A null result means the prompt was cancelled, and the step stays as it is.
        var title = await PageKit.PromptAsync(XamlRoot, "Edit Step", "", step.Title, "Save", "Add step");
        if (title == null) return;
        await _store.EditStepAsync(_id, step.Id, title);
    }

    private async Task PromoteStepWithNoticeAsync(TodoStep step)
    {
        // A notice appears only when the store returns the promoted task; the 4 is passed to
        // ShowNotice with it.
        var promoted = await _store.PromoteStepAsync(_id, step.Id);
        if (promoted != null)
            _page.ShowNotice("Turned “" + promoted.Title + "” into a task", 4);
    }

    /// <summary>A chosen answer goes to the task's chat as the draft message.</summary>
    private void AnswerChoice(TodoTask task, string choice)
    {
        // With an existing task chat, the raw choice becomes the draft. Without one, OpenTaskChat
        // wraps the choice in the task prompt and picks a chat.
        if (task.Chat is { } chat)
        {
            Navigator.Go(new ChatDestination(chat.Profile, chat.SessionId,
                TaskChatLinks.SessionTitle(task), choice));
            return;
        }
        OpenTaskChat(task, choice);
    }

    // ─────────────────────────────────────────────────────────────── made documents ──

    /// <summary>A made file as a local path and a shown name: the file itself when it is on this
    /// machine, otherwise downloaded through the gateway.</summary>
    private async Task<(string Path, string Name)?> FetchMadeFileAsync(TodoTask task, TodoMade item)
    {
        // The shown name is the title, or the file-name part of Ref when the title is blank.
        var name = string.IsNullOrWhiteSpace(item.Title) ? System.IO.Path.GetFileName(item.Ref) : item.Title;
        // A Ref that names an existing local file is used as it is, with no download.
        if (System.IO.File.Exists(item.Ref)) return (item.Ref, name);
        // With no gateway client, nothing can be fetched and the caller silently gets null.
        if (AppState.Client is not { } client) return null;
        // The profile falls back from helper to source profile to "default". The session falls
        // back from the chat's to the source session, and may be null.
        var profile = task.Helper ?? task.SourceProfile ?? "default";
        var session = task.Chat?.SessionId ?? task.SourceSessionId;
        try
        {
            var media = Attachments.AttachmentsFeature.CenterFor(client).Media;
            var local = await media.GatewayFileAsync(item.Ref, name, profile, session, null, default, false, true);
            // The gateway call returns a local path. The shown name comes from MediaStore.KeptName
            // for that name and Ref.
            return (local, Taltedex.Core.Attachments.MediaStore.KeptName(name, item.Ref));
        }
        catch (Exception e)
        {
            // The failure dialog is given a retry that fetches again. This call still returns null
            // to its own caller, which then stops.
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Download Document", e.Message, () => FetchMadeFileAsync(task, item));
            return null;
        }
    }

    private async Task OpenMadeDocumentAsync(TodoTask task, TodoMade item)
    {
        if (await FetchMadeFileAsync(task, item) is not { } file) return;
        // A routed artifact window is tried first. Only when it declines does the file open
        // through MediaActions.
        if (Artifacts.ArtifactFileWindow.OpenRouted(file.Path, file.Name, item.Ref)) return;
        await Attachments.MediaActions.OpenAsync(file.Path, file.Name);
    }

    private async Task ShareMadeDocumentAsync(TodoTask task, TodoMade item)
    {
        if (await FetchMadeFileAsync(task, item) is not { } file) return;
        try
        {
            // Share and Save As run only after a successful fetch, and show any error in a dialog
            // of their own.
            await Attachments.MediaActions.ShareAsync(file.Path, file.Name, null);
        }
        catch (Exception e)
        {
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Share File", e.Message);
        }
    }

    private async Task SaveAsMadeDocumentAsync(TodoTask task, TodoMade item)
    {
        if (await FetchMadeFileAsync(task, item) is not { } file) return;
        try
        {
            await Attachments.MediaActions.SaveAsAsync(file.Path, file.Name, null);
        }
        catch (Exception e)
        {
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Save File", e.Message);
        }
    }

    /// <summary>A task or note reference, shown read-only in a dialog.</summary>
    private async Task ShowNotePreviewAsync(TodoMade item)
    {
        // The dialog is declared before the view so the view's close callback can hide it once it
        // exists.
        ContentDialog? dialog = null;
        var name = string.IsNullOrWhiteSpace(item.Title) ? "Note" : item.Title;
        var view = new Workspace.FileTextView(name, item.Ref, false, null, true, null,
            () => dialog?.Hide()) { Width = 520, Height = 420 };
        dialog = new ContentDialog
        {
            Content = view,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(XamlRoot, dialog);
    }

    private void ExecuteNowAction(TodoTask task, TaskNowAction action)
    {
        // Maps each TaskNowKind to one effect. Kinds not listed here do nothing.
        switch (action.Kind)
        {
            case TaskNowKind.Reopen:
                // Reopen passes the task id and false to SetDoneAsync. MarkDone goes through
                // the page instead.
                _ = _store.SetDoneAsync(task.Id, false);
                break;
            case TaskNowKind.MarkDone:
                _ = _page.ToggleDone(task);
                break;
            case TaskNowKind.OpenLink:
                // OpenLink launches the target when it parses as an absolute URI. Otherwise
                // nothing happens.
                if (action.Detail is { } linkTarget && Uri.TryCreate(linkTarget, UriKind.Absolute, out var slideUri))
                    _ = Windows.System.Launcher.LaunchUriAsync(slideUri);
                break;
            case TaskNowKind.Call:
                // A call starts only when a target is present. It is passed as the number, with
                // the task title.
                if (action.Detail is { } phoneNumber)
                    PhoneCallsFeature.OpenCallWindow(
                        new Taltedex.Core.PhoneCalls.PhoneStartIntent(phoneNumber, task.Title));
                break;
            case TaskNowKind.Share:
                // Title and notes are joined by a newline and trimmed. For example, title "Plan"
                // with empty notes copies just "Plan".
                PageKit.Copy((task.Title + "\n" + task.Notes).Trim());
                break;
            case TaskNowKind.Answer:
                // Answer, AskUpdate, AskStart and AskHelp all open the task chat with a fixed
                // opening line as the note.
                OpenTaskChat(task, "Answering your question:");
                break;
            case TaskNowKind.AskUpdate:
                OpenTaskChat(task, "Can you share a quick update on this task?");
                break;
            case TaskNowKind.AskStart:
                OpenTaskChat(task, "Please start on this task and let me know what you need.");
                break;
            case TaskNowKind.AskHelp:
                OpenTaskChat(task, "Help me with this: ask me which parts you should take, then start them.");
                break;
            case TaskNowKind.OpenFile:
                // OpenFile checks in order: a made row with that Ref, then an existing local file,
                // then an http or https link. Anything else is fetched as a gateway file built
                // from the target.
                if (!string.IsNullOrWhiteSpace(action.Detail))
                {
                    // A made file row or a local file opens here; an http(s) link opens in the browser.
                    if (task.Made.FirstOrDefault(m => m.Ref == action.Detail) is { } made)
                        _ = OpenMadeDocumentAsync(task, made);
                    else if (System.IO.File.Exists(action.Detail))
                        _ = Attachments.MediaActions.OpenAsync(action.Detail!, System.IO.Path.GetFileName(action.Detail!));
                    else if (Uri.TryCreate(action.Detail, UriKind.Absolute, out var u)
                             && (u.Scheme == "http" || u.Scheme == "https"))
                        _ = Windows.System.Launcher.LaunchUriAsync(u);
                    else
                        _ = OpenMadeDocumentAsync(task, new TodoMade("", System.IO.Path.GetFileName(action.Detail), "file", action.Detail, task.Helper));
                }
                break;
        }
    }

    /// <summary>
    /// Opens the task's own chat when it has one. Otherwise it opens the helper's (or the first
    /// bot's) open chat with a draft, or that bot's plain chat.
    /// </summary>
    private void OpenTaskChat(TodoTask task, string? note = null)
    {
        if (task.Chat is { } chat)
        {
            // Without a note the draft is empty. With one, it goes through OutgoingTaskPrompt.
            var prompt = note != null ? TaskChatLinks.OutgoingTaskPrompt(task, note) : "";
            Navigator.Go(new ChatDestination(chat.Profile, chat.SessionId,
                TaskChatLinks.SessionTitle(task), prompt));
            return;
        }
        // No task chat yet: the helper's open chat, or the first bot's.
        var profile = task.Helper ?? "default";
        // A helper with no matching bot falls back to the first bot listed.
        var bot = PageKit.Bots.FirstOrDefault(b => b.Name == profile) ?? PageKit.Bots.FirstOrDefault();
        // With no bots at all, nothing opens.
        if (bot == null) return;
        var draft = TaskChatLinks.OutgoingTaskPrompt(task, note);
        // A bot with an open chat id gets the titled destination and the draft. Otherwise the
        // bot's own chat destination opens without them.
        if (bot.Canonical?.OpenId is { Length: > 0 } openId)
            Navigator.Go(new ChatDestination(bot.Name, openId,
                TaskChatLinks.SessionTitle(task), draft));
        else
            Navigator.Go(new BotChatDestination(bot));
    }

    // ──────────────────────────────────────────────────────────────────── task pages ──

    /// <summary>Fetch the task's page from the gateway and open it in a web window; when there is
    /// none, fall back to wrapping the task's title, summary and next step as an HTML page.</summary>
    private async Task OpenTaskPageAsync(TodoTask task)
    {
        // Bot display names are keyed by name with ordinal comparison and passed along for the
        // gateway to render the page.
        var bots = PageKit.Bots.ToDictionary(b => b.Name, b => b.DisplayName, StringComparer.Ordinal);
        string? html = null;
        try
        {
            // Any exception from the gateway is swallowed, and the local fallback below is used.
            html = await _store.Api.GetTaskPageHtmlAsync(task.Id);
        }
        catch (Exception)
        {
            // No page route: the local fallback below is the whole content.
        }
        var title = task.Title.Length == 0 ? "Task Page" : task.Title;
        if (string.IsNullOrWhiteSpace(html))
        {
            // For example, title "Plan" with summary "S" and next "N" gives "Plan\n\nS\n\nNext:
            // N". With no page and empty notes it trims down to just "Plan".
            var plain = (title + "\n\n" + (task.Page?.Summary ?? task.Notes) + "\n\n" + (task.Page?.Next is { Length: > 0 } next ? "Next: " + next : "")).Trim();
            html = WrapPlainAsHtml(title, plain);
        }
        else if (!html.Contains("<html", StringComparison.OrdinalIgnoreCase)
                 && !html.Contains("<body", StringComparison.OrdinalIgnoreCase))
        {
            // The gateway may hand back a body fragment without a full document.
            html = WrapPlainAsHtml(title, html);
        }
        // The key is built from the task id, so each task has its own page key and temp file name.
        OpenHtmlInWebViewWindow("task-page:" + task.Id, title, html);
    }

    /// <summary>
    /// Writes the HTML to a temp file named after the key, then asks ArtifactFileWindow to show
    /// that page. The factory builds the view when a new one is needed.
    /// </summary>
    internal static void OpenHtmlInWebViewWindow(string key, string title, string html)
    {
        // The HTML is written to a temp file and shown through ArtifactFileWindow's page window.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IxdaZoPages");
        System.IO.Directory.CreateDirectory(dir);
        // Every character that is not a letter or digit becomes "_". For example, "task-page:a1"
        // becomes "task_page_a1".
        var safe = new string(key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        var tempFile = System.IO.Path.Combine(dir, safe + ".html");
        // The file is rewritten in UTF-8 on every open, so reopening a page replaces its earlier
        // copy.
        System.IO.File.WriteAllText(tempFile, html, System.Text.Encoding.UTF8);
        Artifacts.ArtifactFileWindow.ShowPage(key, title, tempFile,
            () => new Artifacts.ArtifactHtmlView(tempFile, html) { Title = title });
    }

    internal static string WrapPlainAsHtml(string title, string body)
    {
        // A minimal page for plain text, encoded, that follows the light or dark scheme.
        var safeTitle = System.Net.WebUtility.HtmlEncode(title);
        // Newlines become <br/> after encoding. For example, "a<b\nc" becomes "a&lt;b<br/>c".
        var safeBody = System.Net.WebUtility.HtmlEncode(body).Replace("\n", "<br/>");
        return "<!doctype html><html><head><meta charset=\"utf-8\">" +
               "<meta name=\"color-scheme\" content=\"light dark\">" +
               $"<title>{safeTitle}</title>" +
               "<style>body{font-family:'Segoe UI',system-ui,sans-serif;line-height:1.55;max-width:720px;margin:28px auto;padding:0 20px;}</style>" +
               $"</head><body><h2>{safeTitle}</h2><div>{safeBody}</div></body></html>";
    }

    /// <summary>
    /// Turns HTML into plain text. For example,
    /// "&lt;p&gt;Hi&lt;/p&gt;&lt;script&gt;x&lt;/script&gt;&amp;amp;" loses the script, the
    /// &lt;p&gt; becomes a newline, the closing tag is dropped and the entity is decoded, giving
    /// "Hi&amp;".
    /// </summary>
    internal static string StripHtmlToText(string html)
    {
        // Drop any embedded style/script, line-break the block tags, then strip every remaining tag
        // and decode entities.
        var noBlocks = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style)[^>]*>[\\s\\S]*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only opening tags become newlines. Closing tags are removed by the next step.
        var withBreaks = System.Text.RegularExpressions.Regex.Replace(noBlocks, "<(br|p|div|li|h[1-6]|tr)[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var stripped = System.Text.RegularExpressions.Regex.Replace(withBreaks, "<[^>]+>", "");
        var decoded = System.Net.WebUtility.HtmlDecode(stripped);
        // Runs of three or more newlines shrink to two, so stacked block tags leave at most one
        // blank line.
        return System.Text.RegularExpressions.Regex.Replace(decoded, "\\n{3,}", "\n\n").Trim();
    }

    // ─────────────────────────────────────────────────────────────── attach & detach ──

    private async Task PickAndAttachFileAsync(TodoTask task)
    {
        try
        {
            // With no main window there is nothing to own the picker, and the attach quietly ends.
            if (App.Window is not { } window) return;
            var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(window.AppWindow.Id)
            {
                FileTypeFilter = { "*" },
            };
            var file = await picker.PickSingleFileAsync();
            // A cancelled pick gives null, and an item with no path is also ignored.
            if (file == null || string.IsNullOrEmpty(file.Path)) return;
            var info = new System.IO.FileInfo(file.Path);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. It is checked from file info
            // before anything is read.
            if (info.Length > 10L * 1024 * 1024)
            {
                await PageKit.FailedAsync(XamlRoot, "File Too Large", "Task attachments can be up to 10 MB.");
                return;
            }
            var bytes = await System.IO.File.ReadAllBytesAsync(file.Path);
            // The file's name and full contents go to the store in one call.
            await _store.AttachFileAsync(task.Id, System.IO.Path.GetFileName(file.Path), bytes);
        }
        catch (Exception e)
        {
            // Any failure, from the picker through the upload, ends in a single dialog showing the
            // exception's message.
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Attach File", e.Message);
        }
    }

    private async Task PromptAttachLinkAsync(TodoTask task)
    {
        var urlBox = new TextBox { PlaceholderText = "https://example.com/doc" };
        var titleBox = new TextBox { PlaceholderText = "Title (optional)" };
        var panel = new StackPanel { Spacing = 8, MinWidth = 340 };
        panel.Children.Add(urlBox);
        panel.Children.Add(titleBox);
        var dialog = new ContentDialog
        {
            Title = "Attach Link",
            Content = panel,
            PrimaryButtonText = "Attach",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        urlBox.TextChanged += (_, _) =>
        {
            // Only a valid link can be attached.
            dialog.IsPrimaryButtonEnabled = TodoMade.ValidLinkUrl(urlBox.Text) != null;
        };
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
        // The trimmed URL text is what gets sent. A blank title is sent as an empty string.
        await _store.AttachLinkAsync(task.Id, titleBox.Text.Trim(), urlBox.Text.Trim());
    }

    private async Task ConfirmDetachAsync(string taskId, TodoMade item)
    {
        // The confirmation quotes the title when there is one, and says "this attachment"
        // otherwise.
        var what = string.IsNullOrWhiteSpace(item.Title) ? "this attachment" : "“" + item.Title + "”";
        var ok = await PageKit.ConfirmAsync(XamlRoot, "Remove Attachment?",
            "Remove " + what + " from this task?", "Remove");
        if (!ok) return;
        // Detaching is by the attachment's id, after the user confirms.
        await _store.DetachMadeAsync(taskId, item.Id);
    }

    // ─────────────────────────────────────────────────────────────── metadata lines ──

    /// <summary>One metadata field: a fixed glyph column — rows never shift as values change — and
    /// the value beside it.</summary>
    private static FrameworkElement Line(string glyph, FrameworkElement value)
    {
        // The 20-pixel first column keeps every value starting at the same spot, whatever glyph
        // sits beside it.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 14,
            Foreground = PageKit.Secondary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        value.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    private FrameworkElement DueButton(TodoTask task, DateTimeOffset now)
    {
        // A task whose due value does not parse counts as having no date. It shows "No date",
        // dimmed, and gets no clear entry.
        var due = TodoDates.Due(task.Due, Zone);
        var words = due == null ? "No date" : TodoWords.DueTile(task, now, Zone);
        var menu = new MenuFlyout();
        // The quick picks are offsets from the render's "now" and are sent without a time: today,
        // plus one day, plus seven days.
        menu.Items.Add(MenuItem("Today", () => SetDue(now, false)));
        menu.Items.Add(MenuItem("Tomorrow", () => SetDue(now.AddDays(1), false)));
        menu.Items.Add(MenuItem("Next Week", () => SetDue(now.AddDays(7), false)));
        // Choose Date starts from the parsed due value, or from tomorrow when there is none.
        menu.Items.Add(MenuItem("Choose Date…", () => _ = ChooseDateAsync(due)));
        if (due != null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var none = MenuItem("No Due Date", () => SetDue(null, false));
            none.Foreground = PageKit.Critical;
            menu.Items.Add(none);
        }
        var button = new DropDownButton { Content = words, Flyout = menu };
        if (due == null) button.Foreground = PageKit.Tertiary;
        AutomationProperties.SetName(button, "Due: " + words + ". Change");
        return button;

        void SetDue(DateTimeOffset? date, bool hasTime)
            => _ = Patch(new JsonObject { ["due"] = date != null ? TodoDates.Wire(date.Value, hasTime, Zone) : null });
    }

    private FrameworkElement WhoButton(TodoTask task)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (task.Helper is { } faceBot) panel.Children.Add(PageKit.Face(faceBot));
        panel.Children.Add(PageKit.Text(TodoViews.Who(task, PageKit.BotName), 14));
        // "Watched by" appears only when Watch is non-empty and the task has a helper to name.
        if (task.Watch.Length > 0 && task.Helper is { } watcher)
            panel.Children.Add(PageKit.Text("· watched by " + PageKit.BotName(watcher), 14, color: PageKit.Secondary));
        // The bot state, when there is one, is coloured by its tone, with blue for anything not
        // green or red.
        if (TodoViews.BotState(task) is (var botState, var botStateTone))
        {
            var bots = botStateTone switch { TodoTone.Ready => PageKit.Green, TodoTone.Overdue => PageKit.Red, _ => PageKit.Blue };
            panel.Children.Add(PageKit.Text("· " + botState, 14, color: ThemeService.Ink(bots)));
        }
        // Only an unassigned task says "assign" — a task someone is already on reads plainly.
        if (task.WhoKind == TodoWho.Me) panel.Children.Add(PageKit.Text("  Assign", 13, color: PageKit.Secondary));

        var menu = new MenuFlyout();
        // Just Me clears the bot and moves every step to "me" in the same patch. The record copy
        // with "with" leaves the task's own steps untouched.
        menu.Items.Add(new ToggleMenuFlyoutItem { Text = "Just Me", IsChecked = task.WhoKind == TodoWho.Me, Command = new Do(() => _ = Patch(new JsonObject { ["who"] = "me", ["bot"] = null, ["steps"] = TodoWire.Steps(task.Steps.Select(s => s with { Who = "me" })) })) });
        var withSub = new MenuFlyoutSubItem { Text = "With Me" };
        var aloneSub = new MenuFlyoutSubItem { Text = "By Itself" };
        // Each bot gets an entry in both submenus. Its entry is ticked where the task's current
        // kind and helper match.
        foreach (var bot in PageKit.Bots)
        {
            var name = bot.Name;
            withSub.Items.Add(new ToggleMenuFlyoutItem { Text = bot.DisplayName, IsChecked = task.WhoKind == TodoWho.Together && task.Helper == name, Command = new Do(() => _ = Patch(new JsonObject { ["who"] = "together", ["bot"] = name })) });
            aloneSub.Items.Add(new ToggleMenuFlyoutItem { Text = bot.DisplayName, IsChecked = task.WhoKind == TodoWho.Bot && task.Helper == name, Command = new Do(() => _ = Patch(new JsonObject { ["who"] = "bot", ["bot"] = name })) });
        }
        // The two submenus are added only when at least one bot exists. Otherwise the menu offers
        // Just Me alone.
        if (withSub.Items.Count > 0)
        {
            menu.Items.Add(withSub);
            menu.Items.Add(aloneSub);
        }
        var button = new DropDownButton { Content = panel, Flyout = menu };
        AutomationProperties.SetName(button, "Who: " + TodoViews.Who(task, PageKit.BotName) + ". Change");
        return button;
    }

    private FrameworkElement RepeatButton(TodoTask task, string words)
    {
        var menu = new MenuFlyout();
        // Each built-in rule is ticked when it equals the task's current rule. Choosing one
        // patches "repeat" with it.
        foreach (var rule in TodoWords.RepeatRules)
        {
            var embedded = rule;
            menu.Items.Add(new ToggleMenuFlyoutItem { Text = TodoWords.RepeatLabel(embedded), IsChecked = task.RepeatRule == embedded, Command = new Do(() => _ = Patch(new JsonObject { ["repeat"] = embedded })) });
        }
        // Custom presets appear after a separator, only when the gateway supports custom repeats.
        if (_store.CustomRepeatSupported)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var preset in TodoWords.CustomRepeatPresets)
            {
                var embedded = preset;
                menu.Items.Add(new ToggleMenuFlyoutItem
                {
                    Text = TodoWords.RepeatLabel(embedded),
                    IsChecked = task.RepeatRule == embedded,
                    Command = new Do(() => _ = Patch(new JsonObject { ["repeat"] = embedded })),
                });
            }
        }
        // Don't Repeat appears only for a task that repeats, and clears the rule with a JSON null.
        if (task.RepeatRule != null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var none = MenuItem("Don’t Repeat", () => _ = Patch(new JsonObject { ["repeat"] = null }));
            none.Foreground = PageKit.Critical;
            menu.Items.Add(none);
        }
        var button = new Button { Content = words, Flyout = menu, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(button, task.RepeatRule == null ? "Repeat" : "Repeats: " + words + ". Change");
        return button;
    }

    private FrameworkElement PriorityButton(TodoTask task, string words)
    {
        var menu = new MenuFlyout();
        // The levels offered are 1 to 3. Priority 0 means none, which is why "+ Priority" appears
        // at 0.
        foreach (var level in new[] { 1, 2, 3 })
        {
            var embedded = level;
            menu.Items.Add(new ToggleMenuFlyoutItem { Text = TodoViews.PriorityWord(embedded), IsChecked = task.Priority == embedded, Command = new Do(() => _ = Patch(new JsonObject { ["priority"] = embedded })) });
        }
        if (task.Priority > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // Clearing sends 0, not null, which matches the Priority > 0 checks used elsewhere.
            var none = MenuItem("No Priority", () => _ = Patch(new JsonObject { ["priority"] = 0 }));
            none.Foreground = PageKit.Critical;
            menu.Items.Add(none);
        }
        var button = new Button { Content = words, Flyout = menu, Style = PageKit.Style("QuietButtonStyle") };
        // The priority words take the colour of their level.
        if (TasksPage.PriorityColor(task.Priority) is { } color) button.Foreground = ThemeService.Ink(color);
        AutomationProperties.SetName(button, task.Priority > 0 ? words + " priority. Change" : "Priority");
        return button;
    }

    /// <summary>The Goal menu on a button: the choices offered for this task, including "No Goal"
    /// to take it out.</summary>
    private FrameworkElement GoalButton(TodoTask task, string words)
    {
        var menu = new MenuFlyout();
        // A null from GoalChoices.Menu leaves the flyout empty.
        var choices = GoalChoices.Menu(task, _store.Goals, _store.GoalsSupported);
        if (choices != null)
        {
            foreach (var choice in choices)
                menu.Items.Add(BuildGoalChoice(choice));
        }
        var button = new Button { Content = words, Flyout = menu, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(button, task.Goal == null ? "Add to Goal" : "Goal: " + words + ". Change");
        return button;
    }

    /// <summary>One entry of the goal menu: a choice with children nests them under it, a goal entry
    /// opens that goal, "No Goal" takes the task out, and any other entry files the task into its
    /// goal and milestone.</summary>
    private MenuFlyoutItemBase BuildGoalChoice(GoalChoice choice)
    {
        // Choices with children become submenus, built recursively, so nesting follows the choice
        // tree to any depth.
        if (choice.Children.Count > 0)
        {
            var sub = new MenuFlyoutSubItem { Text = choice.Title };
            foreach (var child in choice.Children)
                sub.Items.Add(BuildGoalChoice(child));
            return sub;
        }
        if (choice.Kind == GoalChoiceKind.Goal && choice.Goal is { } gid)
            return MenuItem(choice.Title, () => _page.OpenGoal(gid));
        if (choice.Kind == GoalChoiceKind.NoGoal)
            return MenuItem(choice.Title, () => _ = _store.SetGoalAsync(_id, null, null));
        var leaf = new ToggleMenuFlyoutItem { Text = choice.Title, IsChecked = choice.Ticked };
        // A leaf files the task into the choice's goal and milestone, either of which may be null.
        leaf.Click += (_, _) => _ = _store.SetGoalAsync(_id, choice.Goal, choice.Milestone);
        return leaf;
    }

    private async Task EditTagsAsync(TodoTask task)
    {
        var chosen = await TaskTagPickerDialog.PresentAsync(
            XamlRoot, task.Tags, TodoViews.AllTags(_store.Tasks));
        // Null means the tag dialog was cancelled. Otherwise the chosen list replaces the whole
        // tags array.
        if (chosen == null) return;
        await Patch(new JsonObject
        {
            ["tags"] = new JsonArray(chosen.Select(t => (JsonNode)t).ToArray()),
        });
    }

    /// <summary>
    /// Wraps a plain action as a menu item run on Click, for menus that do not need a command
    /// object.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Start date: the same menu pattern as Due — Today, Tomorrow, Next Week, a calendar for
    /// another day, Clear — so clicking the row reads as one flyout, not a one-way button.</summary>
    private FrameworkElement StartDateButton(TodoTask task, string words)
    {
        // "now" is read when the button is built, so the quick picks count from the last render.
        var now = DateTimeOffset.Now;
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem("Today", () => SetStart(now)));
        menu.Items.Add(MenuItem("Tomorrow", () => SetStart(now.AddDays(1))));
        menu.Items.Add(MenuItem("Next Week", () => SetStart(now.AddDays(7))));
        menu.Items.Add(MenuItem("Choose Date…", () => _ = ChooseStartDateAsync(task)));
        if (task.Starts != null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var none = MenuItem("Clear Start Date", () => SetStart(null));
            none.Foreground = PageKit.Critical;
            menu.Items.Add(none);
        }
        var button = new Button { Content = words, Flyout = menu, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(button, task.Starts == null ? "Add Start Date" : "Start Date: " + words + ". Change");
        return button;

        // Start dates are always sent without a time. Null clears the start date with a JSON null.
        void SetStart(DateTimeOffset? date)
            => _ = Patch(new JsonObject { ["starts"] = date != null ? TodoDates.Wire(date.Value, false, Zone) : null });
    }

    private async Task ChooseStartDateAsync(TodoTask task)
    {
        // The stored start is parsed from its first ten characters, and only when it has at least
        // ten. Otherwise the picker opens on tomorrow.
        var current = task.Starts is { Length: >= 10 } s ? TodoDates.Day(s[..10], Zone) : null;
        var picker = new CalendarDatePicker { Date = current ?? DateTimeOffset.Now.AddDays(1), HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Start Date",
            Content = picker,
            PrimaryButtonText = "Set",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or Set with no date chosen, leaves the start date unchanged.
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary || picker.Date is not { } date) return;
        await Patch(new JsonObject { ["starts"] = TodoDates.Wire(date, false, Zone) });
    }

    /// <summary>Picks the due date, all-day unless a time is ticked.</summary>
    private async Task ChooseDateAsync(TodoDue? due)
    {
        var current = due?.Date ?? DateTimeOffset.Now.AddDays(1);
        var date = new CalendarDatePicker { Date = current, HorizontalAlignment = HorizontalAlignment.Stretch };
        var hasTime = new CheckBox { Content = "Time", IsChecked = due is { HasTime: true } };
        // An existing timed due date shows its local time. Otherwise the time picker starts at
        // 9:00.
        var time = new TimePicker { Time = due is { HasTime: true } ? System.TimeZoneInfo.ConvertTime(current, Zone).TimeOfDay : new TimeSpan(9, 0, 0) };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(date);
        panel.Children.Add(hasTime);
        panel.Children.Add(time);
        var dialog = new ContentDialog
        {
            Title = "Date",
            Content = panel,
            PrimaryButtonText = "Set",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or Set with no date chosen, leaves the due date unchanged.
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary || date.Date is not { } day) return;
        var day0 = day.Date;
        // The picked day is cut to midnight. With Time ticked and 14:30 picked, the result is that
        // day at 14:30; unticked, it stays at midnight.
        var when = hasTime.IsChecked == true ? day0 + time.Time : day0;
        // The offset is taken from the local zone for that exact moment, so a day on the other
        // side of a clock change gets its own offset.
        var moment = new DateTimeOffset(when, Zone.GetUtcOffset(when));
        await Patch(new JsonObject { ["due"] = TodoDates.Wire(moment, hasTime.IsChecked == true, Zone) });
    }
}
