/*
 * Scripted automation walks drive the chat Find bar and the group-room Activity flows, and check
 * each visible state before naming a screenshot through the caller's shot callback.
 * FindReflowAsync first validates the pane with FindPaneFor. It then narrows the pane with a
 * MaxWidth cap, restores it, reopens Find and retypes the query, asserting after each phase that
 * match state, focus, selection and text scale held. LargeTextFindAsync opens Find itself and
 * hands off to that walk. GroupActivityAsync walks an empty room and a busy room, polling dialog
 * and typing-row state before each shot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.ChatFind;
using IxdaZo.Features.Groups;
using IxdaZo.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GroupActivityWalkProof = Taltedex.Core.Shell.GroupActivityWalkProof;
using TextScaleWalkProof = Taltedex.Core.Shell.TextScaleWalkProof;

namespace IxdaZo.Services;

/// <summary>
/// The proof walks: each drives one visible flow for the automation server
/// and names the caller's shots. Every gate waits on the thing it names.
/// </summary>
internal static partial class ProofWalks
{
    /// <summary>A walk's pane must be the active chat or room page's own
    /// body column: a fixture anywhere else can't speak for its transcript.</summary>
    private static Grid FindPaneFor(
        string tag, Control transcript, FrameworkElement bar, TextBox field)
    {
        // True only when the element fills exactly one grid cell in the given row and column 0,
        // with no spans; a transcript spanning rows 1 and 2 would fail.
        static bool InCell(FrameworkElement k, int row) =>
            Grid.GetRow(k) == row && Grid.GetRowSpan(k) == 1 &&
            Grid.GetColumn(k) == 0 && Grid.GetColumnSpan(k) == 1;

        // Both chat tags resolve to the current chat page. Any other unknown tag leaves page null,
        // which fails the first check below.
        Page? page = tag switch
        {
            "chat-find" or "text-scale-chat-find" => ChatPage.Current,
            "group-room-find" => GroupRoomPage.Current,
            _ => null,
        };
        // Every element must share the app root's XamlRoot. The transcript, bar and field must be
        // the very instances found by automation id inside the page, so a duplicate fixture
        // elsewhere is refused. The transcript and bar must also share one parent Grid and both
        // sit in its row 1, column 0.
        if (page is not { IsLoaded: true } || Root.XamlRoot is not { } root ||
            !ReferenceEquals(page.XamlRoot, root) ||
            !Within(page, Root) ||
            !ReferenceEquals(transcript.XamlRoot, root) ||
            !ReferenceEquals(bar.XamlRoot, root) ||
            !ReferenceEquals(field.XamlRoot, root) ||
            !ReferenceEquals(FindIn(page, "chat.transcript"), transcript) ||
            !ReferenceEquals(FindIn(page, "chatfind.bar"), bar) ||
            !ReferenceEquals(FindIn(bar, "chatfind.field"), field) ||
            VisualTreeHelper.GetParent(transcript) is not Grid cell ||
            !ReferenceEquals(VisualTreeHelper.GetParent(bar), cell) ||
            !InCell(transcript, 1) || !InCell(bar, 1))
            throw new InvalidOperationException(
                $"{tag}: missing the installed Find and transcript in the same active pane cell");
        // On the chat page, the cell must be the parent of the Messages list, sit directly in the
        // page's root Grid, and fill row 0, column 0 there.
        if (page is ChatPage chat &&
            transcript is ListView && ReferenceEquals(chat.FindName("Messages"), transcript) &&
            chat.Content is Grid body && ReferenceEquals(VisualTreeHelper.GetParent(cell), body) &&
            InCell(cell, 0))
            return cell;
        // On the room page, the shared cell must be the page's Content itself.
        if (page is GroupRoomPage room &&
            transcript is ScrollViewer && ReferenceEquals(room.Content, cell))
            return cell;
        throw new InvalidOperationException(
            $"{tag}: missing the chat content column or room root");
    }

    // The pane proves its own accessible-text handling: the installed Find
    // stays usable, its query selection survives the reflow, and reopening
    // the bar shows the bar's own attached search.
    private static async Task FindReflowAsync(
        Control transcript, Thickness original, FrameworkElement bar, TextBox field,
        Func<string, Task> shot, string tag = "chat-find")
    {
        // Validation runs first, so every later width reading comes from the checked cell.
        var pane = FindPaneFor(tag, transcript, bar, field);
        var root = pane.XamlRoot;
        // Requires the Find attached to this same transcript, already open; this walk doesn't open
        // it before this point.
        if (ChatFindBar.ForTranscript(transcript) is not { IsOpen: true } finder)
            throw new InvalidOperationException($"{tag}: missing this transcript's open Find");
        // The text-scale chat tag falls through to "example", the same search LargeTextFindAsync
        // starts.
        var query = tag switch
        {
            "group-room-find" => "noted",
            "chat-find" => "food",
            _ => "example",
        };
        // The fixture must already hold the query and keep keyboard focus in this field.
        if (field.Text != query || FocusedIn() is not { } focused || !ReferenceEquals(focused, field))
            throw new InvalidOperationException($"{tag}: missing the focused fixture query");

        // Baselines: each phase must show the same match count, count text and Earlier presence as
        // here.
        var matches = finder.MatchCount;
        var count = finder.CountText;
        var hadEarlier = FindIn(bar, "chatfind.earlier") is not null;
        // The scale is read once; Assert rereads TextScaleFactor from this same UISettings object
        // and fails if it or its accessibility classification changed.
        var settings = new Windows.UI.ViewManagement.UISettings();
        var scale = settings.TextScaleFactor;
        var wideStacked = Taltedex.Core.Bots.UndoPillClock.AccessibilityTextScale(scale);
        var priorSelection = (field.SelectionStart, field.SelectionLength);
        // Selects the query minus one character at each end. For "food" that is start 1, length 2;
        // for "example" it is start 1, length 5. A reflow that resets it to a caret or select-all
        // shows up.
        var selection = (1, query.Length - 2);
        bool disturbed = false;
        // Layout is forced before measuring, so ActualWidth reflects the current state.
        pane.UpdateLayout();
        var wide = Pane();
        // The narrow target derives from the bar's side margins. The start must have a bar of at
        // least 420 and be strictly wider than that target, or no reflow would happen.
        var narrow = FindPaneEvidence.Widths.Narrow(bar.Margin.Left, bar.Margin.Right);
        if (wide.Bar < 420 || !wide.WiderThan(narrow))
            throw new InvalidOperationException($"{tag}: missing a wide starting pane: {wide}");
        var dp = FrameworkElement.MaxWidthProperty;
        // The limit touches only the pane's local MaxWidth value, through the three local
        // functions below.
        var limit = new FindPaneLimit(DependencyProperty.UnsetValue, ReadLimit, SetLimit, ClearLimit);

        try
        {
            field.Select(selection.Item1, selection.Item2);
            // The handlers attach after the selection is made. From here, any focus loss, or a
            // selection change away from the chosen range, sets disturbed, which Assert reports.
            field.LostFocus += LostFocus;
            field.SelectionChanged += SelectionChanged;
            // Passing stacked as false makes Settle also require the field to still be installed
            // in the bar.
            await Settle("wide", wide, false);
            // wideStacked lets Assert compare the current scale classification with the starting
            // one. selectionKept as true demands the inner selection with no disturbance.
            Assert("wide", wide, wideStacked, true);
            // Capping MaxWidth at the narrow bar width plus the bar's side margins makes the bar
            // itself reach the narrow width; the limit clears it again before the restored check.
            await limit.UseAsync(narrow.Bar + bar.Margin.Left + bar.Margin.Right, async () =>
            {
                // Waits until the pane is no longer wider than the narrow target before checking.
                await Relayout(NarrowPane);
                // The wide evidence is used here only for its bar width; the match, focus,
                // selection and padding checks are what must hold while narrowed.
                Assert("expanded", wide, wideStacked, true);
                await shot(tag + "-expanded");
            }, () => Relayout(WidenPane));
            // Restoring the width must not have detached the transcript or moved it out of the
            // root.
            if (!ReferenceEquals(transcript.XamlRoot, root) || !Within(transcript, Root))
                throw new InvalidOperationException($"{tag}: the restored fixture is no longer attached");
            // Reopening the already open bar must bring focus back to the same installed field
            // instance within 15 seconds.
            finder.Open();
            await Until<TextBox>(Refocused, $"{tag} reopened Find to focus the same field", 15);
            // Select-all followed by assigning SelectedText replaces the whole text with the
            // query. A binding on Text is refused before that assignment.
            SelectQuery();
            if (field.GetBindingExpression(TextBox.TextProperty) is not null)
                throw new InvalidOperationException($"{tag}: fixture query is bound; reopened search missing");
            field.SelectedText = query;
            // Searched requires the same match count as the baseline, with the field still
            // focused.
            await Until<TextBox>(Searched, $"{tag} reopened query to finish searching", 15);
            await Settle("reopened", wide, false);
            // selectionKept is false because the assignment replaced the inner selection.
            Assert("reopened", wide, wideStacked, false);
        }
        finally
        {
            // The handlers are detached even when a check throws, so later edits can't set this
            // walk's flag.
            field.LostFocus -= LostFocus;
            field.SelectionChanged -= SelectionChanged;
            // The earlier selection is put back only while the text is still the query, so its
            // indexes still fit.
            if (field.Text == query) field.Select(priorSelection.SelectionStart, priorSelection.SelectionLength);
        }

        void LostFocus(object sender, RoutedEventArgs e) => disturbed = true;
        void SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Only a range that differs from the chosen one counts; an event reporting the same
            // range doesn't.
            if (field.SelectionStart != selection.Item1 || field.SelectionLength != selection.Item2) disturbed = true;
        }

        FindPaneEvidence.Widths Pane()
        {
            // Each read forces layout first. The three widths form one Widths value, so Equals
            // needs all three to match.
            pane.UpdateLayout();
            return new FindPaneEvidence.Widths(pane.ActualWidth, transcript.ActualWidth, bar.ActualWidth);
        }

        // Yields the bar once Find is open and all three widths equal the evidence. With stacked
        // false, the bar must also still contain this exact field.
        async Task Settle(string phase, FindPaneEvidence.Widths evidence, bool stacked) =>
            await Until<FrameworkElement>(
                () => finder.IsOpen && Pane().Equals(evidence) &&
                    (stacked || ReferenceEquals(FindIn(bar, "chatfind.field"), field)) ? bar : null,
                $"{tag}: {phase} Find to settle", 15);

        void Assert(string phase, FindPaneEvidence.Widths evidence, bool stacked, bool selectionKept)
        {
            // Checks run in order: focus, match state, Earlier, selection, scale, padding, width.
            // The first one that fails names the phase in its message.
            if (!finder.IsOpen || field.Text != query || !ReferenceEquals(FocusedIn(), field))
                throw new InvalidOperationException($"{tag}: {phase} lost the open Find's focused query");
            if (finder.MatchCount != matches || finder.CountText != count)
                throw new InvalidOperationException($"{tag}: {phase} the visible match state didn't survive");
            if ((FindIn(bar, "chatfind.earlier") is not null) != hadEarlier)
                throw new InvalidOperationException($"{tag}: {phase} changed whether Earlier is shown");
            if (selectionKept &&
                (disturbed || field.SelectionStart != selection.Item1 || field.SelectionLength != selection.Item2))
                throw new InvalidOperationException($"{tag}: {phase} the query selection didn't survive");
            if (settings.TextScaleFactor != scale ||
                Taltedex.Core.Bots.UndoPillClock.AccessibilityTextScale(settings.TextScaleFactor) != stacked)
                throw new InvalidOperationException($"{tag}: {phase} the text scale changed during the walk");
            // Top padding may grow but must not drop below its pre-walk value while Find is open.
            if (transcript.Padding.Top < original.Top)
                throw new InvalidOperationException($"{tag}: {phase} the transcript slid under the open Find");
            // Only the evidence's bar width is checked, as a guard that every phase compares
            // against the wide baseline.
            if (evidence.Bar < 420)
                throw new InvalidOperationException($"{tag}: {phase} compared against a narrow pane: {evidence}");
        }

        object ReadLimit() => pane.ReadLocalValue(dp);
        void SetLimit(double width) => pane.SetValue(dp, width);
        void ClearLimit() => pane.ClearValue(dp);

        // The change awaits its own gate, then layout is forced again so the next reading is
        // current.
        async Task Relayout(Func<Task> change)
        {
            await change();
            pane.UpdateLayout();
        }

        async Task NarrowPane()
        {
            // Narrowing counts as done once the pane is no longer wider than the target, by
            // WiderThan's measure.
            await Until<Grid>(() => Pane().WiderThan(narrow) ? null : pane, $"{tag}: the narrowed pane", 15);
        }

        async Task WidenPane()
        {
            // Restoring waits for an exact match of pane, transcript and bar widths with the
            // starting reading.
            await Until<Grid>(() => Pane().Equals(wide) ? pane : null, $"{tag}: the restored pane", 15);
        }

        // The bar's field must be this same TextBox instance and hold focus.
        TextBox? Refocused() =>
            FindIn(bar, "chatfind.field") is TextBox installed && ReferenceEquals(installed, field) &&
            ReferenceEquals(FocusedIn(), installed) ? installed : null;

        void SelectQuery() => field.SelectAll();

        TextBox? Searched() =>
            field.Text == query && finder.IsOpen && finder.MatchCount == matches &&
            ReferenceEquals(FocusedIn(), field) ? field : null;
    }

    private static async Task LargeTextFindAsync(ChatPage page, Control transcript, Func<string, Task> shot)
    {
        // The scale proof returns a problem message when the current text scale doesn't suit this
        // walk, and null otherwise.
        if (TextScaleWalkProof.Scale(new Windows.UI.ViewManagement.UISettings().TextScaleFactor) is { } problem)
            throw new InvalidOperationException(problem);
        var finder = ChatFindBar.ForTranscript(transcript)
            ?? throw new InvalidOperationException("no Find installed on the fixture chat");
        // Find must start closed, so its open state afterwards comes from this walk's own call.
        if (finder.IsOpen)
            throw new InvalidOperationException("the fixture Find was already open");
        // Padding is captured before Find opens; both the reflow's floor and the final restore
        // check use this value.
        var original = transcript.Padding;
        try
        {
            finder.AutomationFind("example");
            // The field is found fresh in the page and must hold focus before the reflow walk
            // starts.
            var field = await Until<TextBox>(
                () => FindIn(page, "chatfind.field") is TextBox found && ReferenceEquals(FocusedIn(), found) ? found : null,
                "large-text Find to focus its field", 15);
            await FindReflowAsync(transcript, original, Need(page, "chatfind.bar"), field, shot, "text-scale-chat-find");
        }
        finally
        {
            // Find is closed even when the walk fails.
            finder.Close();
        }
        // After closing, the padding must equal the original exactly, not just keep its top at
        // least as large.
        if (!transcript.Padding.Equals(original))
            throw new InvalidOperationException("large-text Find did not restore the transcript");
    }

    private static void RegisterGoalsWalks()
    {
        // The indexer replaces any existing walk under this name.
        Automation.NamedWalks["tasks-goals"] = WalkTasksGoals;
    }

    private static void ClickGoals(FrameworkElement element)
    {
        try
        {
            // Only an InvalidOperationException falls back to invoking the element, after logging
            // its id and the reason; other exceptions propagate.
            Mouse.Click(element);
        }
        catch (InvalidOperationException ex)
        {
            AppLog.Note("automation", $"walk tasks-goals: {Id(element)} wasn't clicked ({ex.Message}); invoking it");
            Invoke(element);
        }
    }

    private static void RegisterGroupActivityWalks()
    {
        Automation.NamedWalks["group-room-activity"] = GroupActivityAsync;
    }

    private static async Task GroupActivityAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null)
            throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        // Waits for the sidebar, then calls FoldAsync with false only when shell.tools isn't a
        // Grid.
        await Until(() => Find("shell.tools"), "the sidebar", 15);
        if (Find("shell.tools") is not Grid)
            await FoldAsync(shell, false);
        // Both fixture rooms must appear in the hub within 30 seconds before either is opened.
        await Until<ListsHub>(
            () => ListsHub.Current is { } hub &&
                hub.Groups.Room("id:rfixture-quiet") is not null &&
                hub.Groups.Room("id:rfixture-launch") is not null ? hub : null,
            "Quiet Room and Launch Room in the group chats", 30);

        var quiet = await OpenRoom("id:rfixture-quiet");
        // Once the empty view shows, the EmptyRoom proof checks its name, members and hint; a
        // non-null result is the failure message.
        await Until<GroupRoomPage>(() => quiet.EmptyShown ? quiet : null, "Quiet Room's empty view", 10);
        if (GroupActivityWalkProof.EmptyRoom(quiet.EmptyShown, quiet.EmptyName, quiet.EmptyMembers, quiet.EmptyHint) is { } emptyRoom)
            throw new InvalidOperationException(emptyRoom);
        await Task.Delay(500);
        await shot("group-room-empty");
        await OpenActivity(quiet, false);
        // Polls the proof every 100 ms for up to 10 seconds, then runs it once more, so a lasting
        // problem throws its message.
        var emptyBy = DateTime.UtcNow.AddSeconds(10);
        while (GroupActivityWalkProof.EmptyActivity(GroupActivityDialog.ShownTitle, DialogRows(), GroupActivityDialog.ShownEmpty) is not null &&
            DateTime.UtcNow < emptyBy)
            await Task.Delay(100);
        if (GroupActivityWalkProof.EmptyActivity(GroupActivityDialog.ShownTitle, DialogRows(), GroupActivityDialog.ShownEmpty) is { } emptyActivity)
            throw new InvalidOperationException(emptyActivity);
        await Task.Delay(500);
        await shot("group-room-activity-empty");
        await CloseActivity();

        var launch = await OpenRoom("id:rfixture-launch");
        AppLog.Note("automation", "walk group-room-activity: sending the walk's line as Enter does (the group-room walk proves the keys)");
        launch.AutomationSend("Who has the launch checklist?");
        // The typing row must appear while the sent round runs. Two readings 300 ms apart supply
        // the dot samples compared below.
        await Until<GroupRoomPage>(() => launch.DotsShown > 0 ? launch : null, "a typing row while the round runs", 15);
        var first = launch.DotsNow();
        await Task.Delay(300);
        var second = launch.DotsNow();
        var perRow = 3;
        // At least one full row of three dots must show.
        if (launch.DotsShown < perRow)
            throw new InvalidOperationException($"the typing row shows {launch.DotsShown} dots");
        // DotsMoving gets the first reading's flag, the second reading's per-dot flags, and both
        // sets of times, each padded to one row. It returns a message when they fail its check.
        if (GroupActivityWalkProof.DotsMoving(first.Item1, Row(second.Item2, false), Row(first.Item3, 0d), Row(second.Item3, 0d)) is { } still)
            throw new InvalidOperationException(still);
        // When the first flag is set, the log pairs each dot's first and second times, as in
        // "0.10→0.40s".
        AppLog.Note("automation", first.Item1
            ? "walk group-room-activity: the typing dots move (" + string.Join(", ",
                first.Item3.Take(perRow).Zip(second.Item3.Take(perRow))
                    .Select(p => $"{p.First:0.00}→{p.Second:0.00}s")) + ")"
            : "walk group-room-activity: Windows' animations are off on this desktop: the typing dots stand still at 60 %");
        // Polls every 250 ms for up to 60 seconds for the round to stop.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (launch.RoomRunning && DateTime.UtcNow < until)
            await Task.Delay(250);
        if (launch.RoomRunning)
            throw new InvalidOperationException("the round didn't settle");
        // The room's More menu ids go through the Menu proof before Activity opens.
        if (GroupActivityWalkProof.Menu(launch.MoreIds()) is { } menu)
            throw new InvalidOperationException(menu);
        await OpenActivity(launch, true);
        var rowsBy = DateTime.UtcNow.AddSeconds(10);
        // Uses the same poll-then-recheck as the empty case, but passes only whether an empty
        // message is shown.
        while (GroupActivityWalkProof.Activity(GroupActivityDialog.ShownTitle, DialogRows(), GroupActivityDialog.ShownEmpty != null) is not null &&
            DateTime.UtcNow < rowsBy)
            await Task.Delay(100);
        if (GroupActivityWalkProof.Activity(GroupActivityDialog.ShownTitle, DialogRows(), GroupActivityDialog.ShownEmpty != null) is { } activity)
            throw new InvalidOperationException(activity);
        AppLog.Note("automation", $"walk group-room-activity: Activity shows {GroupActivityDialog.ShownRows.Count} rows, newest first");
        await Task.Delay(500);
        await shot("group-room-activity");
        await CloseActivity();

        // Pads with fill or cuts to perRow items; two times [0.2, 0.5] become [0.2, 0.5, 0].
        IReadOnlyList<T> Row<T>(IReadOnlyList<T> values, T fill) =>
            Enumerable.Range(0, perRow).Select(i => i < values.Count ? values[i] : fill).ToList();

        async Task OpenActivity(GroupRoomPage room, bool withRows)
        {
            // The dialog counts as open once it reports a title.
            room.AutomationActivity();
            await Until(() => GroupActivityDialog.ShownTitle,
                withRows ? "the room's Activity" : "the empty room's Activity", 15);
        }

        async Task CloseActivity()
        {
            GroupActivityDialog.Close();
            // Waits for the title to clear; shell is returned only as the non-null signal that
            // ends the wait.
            await Until<ShellPage>(() => GroupActivityDialog.ShownTitle is null ? shell : null,
                "the Activity dialog to close", 10);
        }
    }

    private static void RegisterGroupManageWalks()
    {
        Automation.NamedWalks["group-manage"] = GroupManageAsync;
    }
}
