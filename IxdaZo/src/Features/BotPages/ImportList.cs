/*
 * Lists past conversations from other sources, kept in a ForeignSessionsStore, and lets the user
 * open one in ImportPreview to import it. The store is created on the first Shown, using the bot
 * choice remembered for this row and account. After that, the search box, the source toggles, the
 * bot picker and the load-more link each change the store. The store's Changed event triggers
 * Redraw, and Build rebuilds the whole page from the store's current state. Each row pushes an
 * ImportPreview that receives this list, so both screens share one Store.
 */
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.UI;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// Finds past conversations from other sources and brings one into Taltedex
/// to pick up where it left off.
/// </summary>
internal sealed class ImportList : Screen
{
    public override string Title => "Import Sessions";

    /// <summary>
    /// Serves as the key for the remembered bot choice and as the prefix of every automation id
    /// here and in ImportPreview.
    /// </summary>
    internal const string Row = "import-sessions";

    private readonly PageSearchBox _search = new("Search Loaded Sessions", 240);
    /// <summary>
    /// Stays null until the first Shown. Build checks for null to show a loading view, and Shown
    /// uses null to mean it has not run yet.
    /// </summary>
    internal ForeignSessionsStore Store { get; private set; } = null!;

    public ImportList()
    {
        // The store does the filtering. Redraw then rebuilds the list from Store.Visible under the
        // new query.
        _search.QueryChanged += q =>
        {
            Store.Query = q;
            Redraw();
        };
    }

    public override IEnumerable<UIElement>? Bar() => [_search];

    public override void Shown()
    {
        // A later Shown returns early, so coming back to this screen keeps the loaded rows, query
        // and source instead of reloading.
        if (Store != null)
        {
            return;
        }

        _search.FocusOn(Host);
        // The names of the bots the host offers are passed along with the row and account key.
        var remembered = PageHost.Choices.Read(Row, Host.Account,
            [.. Host.BotChoices.Select(b => b.Name)]);
        Store = new ForeignSessionsStore(Host.Gateway, remembered);
        // Store notifications go through Host.Ui before Redraw, the same way ImportPreview applies
        // its async results.
        Store.Changed += () => Host.Ui(Redraw);
        Store.Reload();
    }

    /// <summary>
    /// Only a manual refresh passes keeping: true, so the rows stay while they are re-read. The
    /// first load in Shown uses the default.
    /// </summary>
    public override void Refresh() => Store.Reload(keeping: true);

    /// <summary>
    /// The choice is saved before the profile is switched, so the next first Shown starts with this
    /// bot.
    /// </summary>
    private void ChooseBot(string profile)
    {
        PageHost.Choices.Save(Row, Host.Account, profile);
        Store.SetProfile(profile);
    }

    public override UIElement Build()
    {
        if (Store == null)
        {
            return Kit.Loading("Finding Conversations…");
        }
        var scroll = Kit.Column(out var stack, 680);
        // With one bot or none there is nothing to pick, so the picker card is left out.
        if (Host.BotChoices.Count > 1)
        {
            stack.Children.Add(Kit.Card(Kit.BotPicker(
                "Import Into", Host.BotChoices, Store.Profile, ChooseBot)));
        }

        var hero = new StackPanel { Spacing = 6, Margin = new Thickness(12, 12, 12, 10) };
        hero.Children.Add(Kit.Text("Bring a conversation into Taltedex and pick up where you left off.", 13, null, false, wrap: true));
        var source = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        source.Children.Add(new FontIcon { Glyph = "\uE7F4", FontSize = 12, Foreground = Kit.Secondary });
        var host = Kit.Text(ForeignWords.ReadingFrom(Store.Host), 12, Kit.Secondary, false, wrap: true);
        AutomationProperties.SetAutomationId(host, $"{Row}.host");
        source.Children.Add(host);
        hero.Children.Add(source);
        stack.Children.Add(hero);

        var grid = new Grid { ColumnSpacing = 2, Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(grid, "Source");
        AutomationProperties.SetAutomationId(grid, $"{Row}.source");
        // Each enum value gets one equal star column, and the column index is the child count
        // before adding. For example, the third toggle goes to column 2.
        foreach (ForeignSessionsStore.SourceKind kind in Enum.GetValues<ForeignSessionsStore.SourceKind>())
        {
            var seg = new ToggleButton { Content = ForeignSessionsStore.SourceTitle(kind), IsChecked = Store.Source == kind,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            seg.Click += (_, _) =>
            {
                // Setting IsChecked again keeps a click on the already selected toggle from
                // unchecking it. The other toggles are not cleared here; their state comes from
                // Store.Source on the next Build.
                seg.IsChecked = true;
                Store.SetSource(kind);
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(seg, grid.Children.Count);
            grid.Children.Add(seg);
        }
        stack.Children.Add(grid);

        // Loading and Failed return early, without rows, empty state or load-more. Every other
        // phase falls through to the list below.
        switch (Store.Current)
        {
            case ForeignSessionsStore.Phase.Loading:
                stack.Children.Add(Kit.Loading("Finding Conversations…", () => Store.Reload()));
                return scroll;
            case ForeignSessionsStore.Phase.Failed failed:
                var error = Kit.Error("Couldn’t Find Sessions", failed.Help, () => Store.Reload(), "Import Sessions");
                // Help is shown on screen, and the more technical Reason is exposed only as
                // automation help text.
                AutomationProperties.SetHelpText(error, failed.Reason);
                stack.Children.Add(error);
                return scroll;
        }

        var visible = Store.Visible;
        if (visible.Count == 0)
        {
            // Store.Searching picks the icon and wording, so an empty search result reads
            // differently from an empty source.
            stack.Children.Add(Kit.State(Store.Searching ? "\uE721" : "\uE7B8",
                Store.Searching ? "No Matching Conversations" : "No Conversations Found",
                Store.Searching ? "Try another title or folder, or load more sessions."
                                : ForeignWords.EmptyText));
        }
        else
        {
            stack.Children.Add(Kit.Card([.. visible.Select(RowView)]));
            // This footer appears only when there are visible rows.
            if (Store.Unreadable > 0)
            {
                stack.Children.Add(Kit.Footer("Some logs were empty, unreadable, or too large to preview."));
            }
        }
        // The footers count Store.Rows, not Visible. With 50 rows loaded and 3 matching the query,
        // the footer still reports 50.
        if (Store.HasMore)
        {
            stack.Children.Add(new Border { Height = 12 });
            var more = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            more.Children.Add(Kit.Text("Load More Sessions", 14, Kit.Accent, false));
            if (Store.LoadingMore)
            {
                more.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            }
            var link = Kit.LinkRow(more, () => Store.LoadMore());
            // The link is disabled during a load-more so a second load cannot start. A ring is
            // shown beside its label instead.
            link.IsEnabled = !Store.LoadingMore;
            AutomationProperties.SetAutomationId(link, $"{Row}.more");
            stack.Children.Add(Kit.Card(link));
            // A load-more error replaces the loaded-count footer and is shown in red.
            stack.Children.Add(Store.MoreError is { } moreError
                ? Kit.Footer(ForeignWords.MoreFailed(moreError), Kit.Red)
                : Kit.Footer(ForeignWords.LoadedCount(Store.Rows.Count)));
        }
        else if (Store.Rows.Count > 0)
        {
            stack.Children.Add(Kit.Footer(ForeignWords.Count(Store.Rows.Count)));
        }
        return scroll;
    }

    private UIElement RowView(ForeignSession s)
    {
        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(Kit.Text(ForeignWords.Title(s), 15, null, true, maxLines: 3));
        // The current time is passed in so relative times are worked out at Build time.
        var detail = ForeignWords.Detail(s, DateTimeOffset.UtcNow);
        // The label prefix is added only for the All source, where the rows mix agents, and only
        // when the label is non-empty.
        if (Store.Source == ForeignSessionsStore.SourceKind.All && s.Label.Length > 0)
        {
            detail = $"{s.Label} · {detail}";
        }
        content.Children.Add(Kit.Text(detail, 13, Kit.Secondary));
        if (ForeignWords.Excerpt(s) is { } excerpt)
        {
            content.Children.Add(Kit.Text(excerpt, 12, Kit.Secondary, false, maxLines: 2));
        }
        // The spoken name gives screen readers a full description of the row, and each row's
        // automation id ends with the session id.
        var link = Kit.LinkRow(content, () => Host.Push(new ImportPreview(this, s)), chevron: true,
            name: ForeignWords.Spoken(s, DateTimeOffset.UtcNow));
        AutomationProperties.SetAutomationId(link, $"{Row}.row.{s.Id}");
        return link;
    }
}
