/*
 * Drives the running app through the tasks screen's goal features and throws
 * InvalidOperationException at the first mismatch, passing shot a name at each checkpoint. It
 * opens the tasks screen, checks the Goals pill and Today's goal shelf, folds and reopens the
 * shelf, then moves to the Goals view and opens the Achieved fold. Ticking a card and re-marking a
 * row through Add to Goal are each checked on screen and against the state fetched from
 * /__fixture/state, compared with a rest count taken just before the action. Each step starts from
 * the view the previous one left, so their order matters.
 */
using Taltedex.Core;
using Taltedex.Core.Tasks;
using Taltedex.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using IxdaZo.Shell;
namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>Goals on Today and in the Goals view: the shelf, its folds, a card's tick,
    /// search's Goals group and Add to Goal, each checked on screen and in the stand-in's record.</summary>
    internal static async Task WalkTasksGoals(Func<string, Task> shot)
    {
        // The session address becomes the owner passed with every state fetch below; without a
        // signed-in client the walk stops before touching the UI.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var owner = client.Session.Address.ToString();
        Navigator.Open("tasks", null);
        var goals = await Until(() => Find("tasks.view." + TodoView.Goals.Key) as ToggleButton, "the Goals pill");
        // Goals must be the first child of the pill's parent panel; a pill outside any Panel gets
        // its own error instead of a null dereference.
        if ((goals.Parent as Panel ?? throw new InvalidOperationException("the Goals pill isn't in the views row"))
                .Children.FirstOrDefault() != goals)
            throw new InvalidOperationException("Goals isn't the first pill");
        // The pill's accessible name carries the active goal count, so it is compared with
        // PillName built from the length of ActiveTitles.
        if (AutomationProperties.GetName(goals) != GoalsAddOn.PillName(GoalsWalkProof.ActiveTitles.Length))
            throw new InvalidOperationException(
                $"the Goals pill reads {AutomationProperties.GetName(goals)}");
        // Opening the tasks screen must land on Today, so the walk waits for the Today pill to be
        // checked before looking for the shelf.
        await Until(() => Find("tasks.view." + TodoView.Today.Key) is ToggleButton { IsChecked: true } t ? t : null,
            "Today picked");

        var shelf = await Until(() => Find("goals.shelf"), "Today's Goals shelf");
        // The heading's item status is what the walk reads for fold state; the lambda returns the
        // heading only once it reports one of the two values for three goals, and null otherwise.
        var heading = await Until(() =>
        {
            var head = Find("goals.shelf.heading");
            if (head is null) return null;
            var status = AutomationProperties.GetItemStatus(head);
            return status == GoalShelf.HeadingValue(3, true)
                || status == GoalShelf.HeadingValue(3, false)
                    ? head : null;
        }, "the shelf's heading to say shown or hidden");
        // HeadingValue(3, true) is the folded reading, as the fold check after the first
        // screenshot shows, so a shelf that starts folded is opened first and either starting
        // state reaches the same open shelf.
        if (AutomationProperties.GetItemStatus(heading) == GoalShelf.HeadingValue(3, true))
        {
            ClickGoals(Need("goals.shelf.heading"));
            await Until(() => Find("goals.shelf.cards"), "the shelf opened");
        }
        await Until(() => Shown(shelf).OfType<TextBlock>().Count() >= 3 ? shelf : null,
            "the shelf's three cards");
        // Each card's text comes from its accessible name when that is non-empty and from its Text
        // otherwise, and every ShelfNext title must appear among them.
        var on = Shown(Need("goals.shelf.cards")).OfType<TextBlock>()
            .Select(t => AutomationProperties.GetName(t) is { Length: > 0 } n ? n : t.Text).ToList();
        foreach (var title in GoalsWalkProof.ShelfNext)
            if (!on.Contains(title))
                throw new InvalidOperationException(
                    $"no shelf card says “{title}” ({string.Join(" | ", on)})");
        if (AutomationProperties.GetItemStatus(Need("goals.shelf.heading"))
            != GoalShelf.HeadingValue(3, false))
            throw new InvalidOperationException(
                $"the shelf's heading says {AutomationProperties.GetItemStatus(Need("goals.shelf.heading"))}");
        await shot("tasks-today-goals");

        // Folding and opening again, read off the heading.
        ClickGoals(Need("goals.shelf.heading"));
        // Folding counts only when the cards panel is gone and the heading reports the folded
        // value at the same time.
        await Until(() => Find("goals.shelf.cards") is null
            && Find("goals.shelf.heading") is { } h
            && AutomationProperties.GetItemStatus(h) == GoalShelf.HeadingValue(3, true)
                ? h : null,
            "the shelf folded");
        ClickGoals(Need("goals.shelf.heading"));
        await Until(() => Find("goals.shelf.cards"), "the shelf open again");

        // The shelf's all link must lead to the Goals view, so the walk waits for the Goals pill
        // to become checked.
        ClickGoals(Need("goals.shelf.all"));
        goals = await Until(() => Find("tasks.view." + TodoView.Goals.Key) as ToggleButton
            is { IsChecked: true } gt ? gt : null, "the Goals view");
        string[] folded = [..GoalsWalkProof.ActiveTitles, ..GoalsWalkProof.SomedayTitles];
        // Someday's heading, the new-goal row and an Achieved fold offering Show must all be
        // present before the view counts as loaded.
        await Until(() => Shown(shelf).OfType<TextBlock>().Count() >= 3
            && Find(TodoViews.SectionAutomationId("Someday")) is not null
            && Find("goals.new") is not null
            && Need(GoalViews.FoldId(GoalGroupKey.Achieved)) is HyperlinkButton { Content: "Show" }
            ? shelf : null, "active and Someday cards, Achieved folded");
        if (Find(TodoViews.SectionAutomationId("Someday")) is null)
            throw new InvalidOperationException("no Someday heading");
        if (Find("goals.new") is null)
            throw new InvalidOperationException("no + New Goal row");
        // The cast throws if the fold is not a HyperlinkButton; Show as its content means Achieved
        // starts folded.
        var fold = (HyperlinkButton)Need(GoalViews.FoldId(GoalGroupKey.Achieved));
        if (fold.Content as string != "Show")
            throw new InvalidOperationException($"Achieved's fold reads {fold.Content}");
        ClickGoals(fold);
        string[] all = [..folded, ..GoalsWalkProof.AchievedTitles];
        // After the click the fold's item status must turn to Hide, and its Content is then
        // checked to read Hide as well.
        await Until(() => AutomationProperties.GetItemStatus(
                Need(GoalViews.FoldId(GoalGroupKey.Achieved))) == "Hide" ? fold : null,
            "Achieved opened");
        if ((Need(GoalViews.FoldId(GoalGroupKey.Achieved)) as HyperlinkButton)?.Content as string
            != "Hide") throw new InvalidOperationException("Achieved's fold doesn't say Hide");
        await shot("tasks-goals");

        // A card's tick, checked in the record itself.
        var card = Need("goal-card-" + GoalsWalkProof.ActiveTitles[2]);
        // The tick is searched inside this card only, so another card's tick cannot match.
        var mark = Need(card, "goal.card.tick");
        if (AutomationProperties.GetName(mark) != GoalsCopy.MarkDone("Book the aquarium tickets"))
            throw new InvalidOperationException(
                $"the trip card's tick is named {AutomationProperties.GetName(mark)}");
        // The rest count is taken just before the click so TickRecorded can judge the state
        // fetched afterward against it for t_g_tickets.
        var before = WalkProof.RestCount(await StandIn(owner, "/__fixture/state"));
        ClickGoals(mark);
        // The card is found again after the click and must show Make the packing list as its next
        // task; this wait is given 20 seconds.
        await Until(() => Find("goal-card-" + GoalsWalkProof.ActiveTitles[2]) is { } after
            && Shown(after).OfType<TextBlock>().Any(t => t.Text == "Make the packing list") ? after : null,
            "the trip card's next task moved on", seconds: 20);
        var error = GoalsWalkProof.TickRecorded(
            await StandIn(owner, "/__fixture/state"), before, "t_g_tickets");
        if (error is not null) throw new InvalidOperationException(error);

        // The same record on the search surface, and the task's own rows wear the mark.
        if (AutomationProperties.GetName(Need("tasks.new")) != GoalsAddOn.AddLabel(TodoView.Goals, false))
            throw new InvalidOperationException(
                $"the bar's + reads {AutomationProperties.GetName(Need("tasks.new"))} in Goals");
        var search = (TextBox)Need(TasksSearchId);
        // Typing coast should bring up the Active goals group, the SearchCards cards and the task
        // t_g_pack, which the wait label says is found through its goal's name.
        search.Text = "coast";
        await Until(() => Find(TodoViews.SectionAutomationId(GoalViews.GroupTitle(GoalGroupKey.Active))),
            "the search's Goals group");
        // CardsShown is given the ids of everything shown under Root, the SearchCards list and the
        // goal-card- prefix, and the wait ends only when it returns null.
        await Until(() => GoalsWalkProof.CardsShown(
                [.. Shown(Root).Select(Id)], GoalsWalkProof.SearchCards, "goal-card-") is null
            ? Root : null, "the trip's card found");
        var row = await Until(() => Find("tasks.row.t_g_pack"),
            "the trip's task found by its goal's name");
        // The row must hold a goal-mark child, and RowMarked, which yields an error string or
        // null, checks the row's accessible name against the trip goal's title.
        if (FindIn(row, "tasks.goal-mark") is null)
            throw new InvalidOperationException("the found row has no goal mark");
        var wrong = GoalsWalkProof.RowMarked(AutomationProperties.GetName(row),
            "Family trip to the coast");
        if (wrong is not null) throw new InvalidOperationException(wrong);
        await shot("tasks-goals-search");
        // Clearing the search restores the unfiltered list before Today is picked.
        search.Text = "";

        ClickGoals(Need("tasks.view." + TodoView.Today.Key));
        // t_g_notes starts under the 1,000 public testers goal, so its mark names that goal before
        // it is moved.
        var today = await Until(() => Find("tasks.row.t_g_notes"), "Today's goal task");
        if (FindIn(today, "tasks.goal-mark") is null)
            throw new InvalidOperationException("Today's goal task has no goal mark");
        var that = GoalsWalkProof.RowMarked(
            AutomationProperties.GetName(today), "1,000 public testers");
        if (that is not null) throw new InvalidOperationException(that);
        // Add to Goal lives in the row's context flyout as a submenu; a missing flyout or one that
        // is not a MenuFlyout ends in the same missing-item error.
        var trait = today.ContextFlyout as MenuFlyout;
        var pick = trait?.Items.OfType<MenuFlyoutSubItem>()
            .FirstOrDefault(i => Id(i) == "tasks.add-to-goal");
        if (pick is null) throw new InvalidOperationException("the row's menu has no Add to Goal");
        var sub = pick;
        if (sub.Text != "Add to Goal")
            throw new InvalidOperationException($"Add to Goal reads {sub.Text}");
        // Each submenu entry becomes text in order, and anything that is neither item nor submenu,
        // such as a separator, becomes an empty string, so MarkChoices must hold those blanks in
        // place; ToggleMenuFlyoutItem derives from MenuFlyoutItem and takes the first arm.
        var titles = sub.Items.OfType<MenuFlyoutItemBase>().Select(i => i switch
        {
            MenuFlyoutItem add => add.Text,
            MenuFlyoutSubItem box => box.Text,
            _ => "",
        }).ToList();
        if (!titles.SequenceEqual(GoalsWalkProof.MarkChoices))
            throw new InvalidOperationException($"Add to Goal lists {string.Join(" | ", titles)}");
        // First throws if no toggle item carries the trip's title, ending the walk there.
        var choice = sub.Items.OfType<ToggleMenuFlyoutItem>()
            .First(i => i.Text == "Family trip to the coast");
        before = WalkProof.RestCount(await StandIn(owner, "/__fixture/state"));
        // The choice is picked through its automation peer, trying the invoke pattern first and
        // the toggle pattern second.
        var mp = FrameworkElementAutomationPeer.CreatePeerForElement(choice);
        if (mp is IInvokeProvider ip) ip.Invoke();
        else if (mp is IToggleProvider tp) tp.Toggle();
        else throw new InvalidOperationException("Add to Goal's trip can't be picked");
        // The row's accessible name must switch to the trip goal within 20 seconds.
        await Until(() => Find("tasks.row.t_g_notes") is { } g
            && GoalsWalkProof.RowMarked(AutomationProperties.GetName(g), "Family trip to the coast") is null
                ? g : null, "the row's mark moved to the trip", seconds: 20);
        // GoalRecorded is given the fresh state, the count taken before the pick, t_g_notes,
        // g_trip and null, and returns an error string or null.
        error = GoalsWalkProof.GoalRecorded(await StandIn(owner, "/__fixture/state"), before, "t_g_notes",
            "g_trip", null);
        if (error is not null) throw new InvalidOperationException(error);
        await shot("tasks-goal-mark");

        // The note is written only after every check above has passed, since each failure throws
        // first.
        AppLog.Note("automation", "walk tasks-goals: shelf, folds, Goals view, a card's tick, search's Goals and Add to Goal checked");
    }
}
