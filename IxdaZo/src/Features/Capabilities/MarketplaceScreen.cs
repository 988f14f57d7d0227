/*
 * Builds the marketplace page from two shared catalogs, plugins and skills, plus the agent's
 * capabilities model, and rebuilds it from scratch on every Render. The mode in the state object
 * (which kind, categories, tiers, sort, query and row limit) picks one of two pages. The browsing
 * page shows featured picks, shelves and static sections. The results page shows a header, tier
 * chips and a paged list. Shown subscribes to model changes and host resizes, starts any catalog
 * loads still needed, and renders before and after they finish. Hidden must undo those
 * subscriptions. Clicks change the state and call Render, which runs Build again.
 */
namespace IxdaZo.Features.Capabilities;

using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>The Marketplace: one place to browse and install what Taltedex can do.</summary>
internal sealed class MarketplaceScreen : Screen
{
    /// <summary>
    /// The shared capabilities model, which supplies the profile, the bot name, the installed sets
    /// and the install calls. Its Changed event triggers a full re-render while the screen is
    /// shown.
    /// </summary>
    private readonly CapabilitiesModel _m;
    /// <summary>
    /// Holds every filter and paging choice for this screen instance. Build reads it, and every
    /// click handler writes it before calling Render.
    /// </summary>
    private readonly MarketplaceState _state;

    /// <summary>The width bucket last rendered, so a resize re-renders only when the layout can change.</summary>
    private int _layoutBucket = -1;

    /// <summary>
    /// The starting query goes both to the state and to the screen's Query, so the search box and
    /// the filters agree before the first Build.
    /// </summary>
    public MarketplaceScreen(CapabilitiesModel model, MarketplaceKind kind, string query = "")
    {
        _m = model;
        _state = new MarketplaceState(kind, query);
        Query = query;
    }

    public override string Title => "Marketplace";
    public override string SearchPrompt => "Search Marketplace";

    // No width cap: the page uses the whole view.
    public override double? MaxContentWidth => null;

    /// <summary>
    /// Each sort choice resets Limit to 24, so the list pages again from its first 24 rows under
    /// the new order instead of keeping a longer expanded list.
    /// </summary>
    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        var sort = new MenuFlyoutSubItem { Text = "Sort By", Icon = new FontIcon { Glyph = "\uE8CB" } };
        foreach (var m in Enum.GetValues<MarketplaceSort>())
        {
            sort.Items.Add(Kit.CheckItem(MarketplaceWords.Title(m), _state.Sort == m, () =>
            {
                _state.Sort = m;
                _state.Limit = 24;
                Render();
            }, enabled: true));
        }
        yield return sort;
        // The refresh runs fire-and-forget; RefreshAsync renders on its own once both catalogs
        // finish.
        yield return Kit.Item("Refresh", "\uE72C", () => _ = RefreshAsync(), enabled: true);
    }

    /// <summary>
    /// Both catalogs reload in parallel with refresh: true. The page is rebuilt only after both
    /// tasks complete, so one slow catalog delays the whole update.
    /// </summary>
    public override async Task RefreshAsync()
    {
        await Task.WhenAll(CapabilitiesServices.PluginCatalog.LoadAsync(force: true),
            CapabilitiesServices.SkillCatalog.LoadAsync(force: true));
        Render();
    }

    /// <summary>
    /// The order matters here. The dialog root and the event hooks are set first, and the bucket is
    /// recorded so the first resize compares against the real width. Catalog loads use refresh:
    /// false, so catalogs already loaded are not fetched again. The model's own plugin and skill
    /// lists reload only when they are still null. The first Render shows loading placeholders at
    /// once, and the second runs after every load has finished.
    /// </summary>
    public override async void Shown()
    {
        // Dialogs raised by the model open on this screen's root.
        _m.RootSource = () => Root;
        _m.Changed += Render;
        Host.SizeChanged += OnHostSizeChanged;
        _layoutBucket = LayoutBucket(Host.ActualWidth);
        var loads = new List<Task>
        {
            CapabilitiesServices.PluginCatalog.LoadAsync(force: false),
            CapabilitiesServices.SkillCatalog.LoadAsync(force: false)
        };
        if (_m.Plugins is null)
        {
            loads.Add(_m.ReloadPlugins());
        }
        if (_m.Skills is null)
        {
            loads.Add(_m.ReloadSkills());
        }
        Render();
        await Task.WhenAll(loads);
        Render();
    }

    /// <summary>
    /// Removes exactly the two handlers Shown added. Without this, a hidden screen would keep
    /// re-rendering on model changes and resizes.
    /// </summary>
    public override void Hidden()
    {
        _m.Changed -= Render;
        Host.SizeChanged -= OnHostSizeChanged;
    }

    /// <summary>Re-renders only when the width crosses a bucket boundary; see LayoutBucket.</summary>
    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a width change from 850 to 910 moves the bucket from 2 to 3 and re-renders; 910
        // to 950 stays in bucket 3 and does nothing.
        var bucket = LayoutBucket(e.NewSize.Width);
        if (bucket == _layoutBucket)
        {
            return;
        }
        _layoutBucket = bucket;
        Render();
    }

    /// <summary>
    /// The bucket edges match the widths the layout tests against: 900 is the sidebar switch in
    /// Build, and the others group widths into bands. Any width below 420 maps to 0, and 960 or
    /// more maps to 4.
    /// </summary>
    private static int LayoutBucket(double width) => width >= 960 ? 4 : width >= 900 ? 3 : width >= 720 ? 2 : width >= 420 ? 1 : 0;

    /// <summary>
    /// An unloaded catalog reads as an empty list here. Callers that must tell "loading" from
    /// "empty" check Entries directly instead.
    /// </summary>
    private IReadOnlyList<PluginCatalogEntry> Plugins => CapabilitiesServices.PluginCatalog.Entries ?? [];

    /// <summary>
    /// Same empty-list fallback as Plugins, for the skill catalog.
    /// </summary>
    private IReadOnlyList<MarketSkill> Skills => CapabilitiesServices.SkillCatalog.Entries ?? [];

    /// <summary>Installed when the hub lists it or a local skill of this profile has the same name.</summary>
    private bool SkillInstalled(MarketSkill s) =>
        _m.HubInstalled.Contains(s.InstallIdentifier) || (_m.Skills ?? []).Any(k => k.Name == s.Name);

    /// <summary>
    /// The category is added only after _state.Choose has run, so whatever Choose does to the
    /// category set happens first, and the new category is kept.
    /// </summary>
    private void Choose(MarketplaceKind kind, string? category = null)
    {
        _state.Choose(kind);
        if (category is not null)
        {
            _state.Categories.Add(category);
        }
        Render();
    }

    /// <summary>Cuts the list down to whole rows of cards for the given width, so the grid's last row is full.
    /// Without a known width (0 before the first layout), or when not <paramref name="wide"/>, the list is left
    /// alone.</summary>
    internal static List<T> WholeRows<T>(IReadOnlyList<T> items, double contentWidth, double cardWidth = 250, bool wide = true)
    {
        // A width of 0 (no layout yet) or a narrow layout returns a copy of the whole list
        // untouched.
        if (!wide || contentWidth <= 0)
        {
            return [.. items];
        }
        // Each card takes its width plus a 12-pixel gap, and the extra 12 added to the content
        // width allows for the last card having no gap after it. Example: width 1000 and card 250
        // give 1012 / 262 = 3.86, so three cards per row. Max keeps at least one per row.
        var perRow = Math.Max(1, (int)((contentWidth + 12) / (cardWidth + 12)));
        // A list that fits in one row is kept whole. Otherwise the remainder is dropped: 10 items
        // at 3 per row keep 10 − 10 % 3 = 9.
        return items.Count <= perRow ? [.. items] : [.. items.Take(items.Count - items.Count % perRow)];
    }

    /// <summary>Sets the resting fill and swaps to the hover fill while the pointer is over the button.</summary>
    private static void AttachHover(Button button, Microsoft.UI.Xaml.Media.Brush rest, Microsoft.UI.Xaml.Media.Brush hover)
    {
        // The two handlers capture both brushes. Pages are rebuilt on every Render, so each new
        // button gets its own pair.
        button.Background = rest;
        button.PointerEntered += (_, _) => button.Background = hover;
        button.PointerExited += (_, _) => button.Background = rest;
    }

    public override void Build(StackPanel page)
    {
        // Copies the search text into the state first, so Filter and Trimmed below see the current
        // query.
        _state.Query = Query;
        var pageWidth = Host.ActualWidth;
        var wide = pageWidth >= 900;
        // Wide layout: the content width is the page width minus 48, minus the 200 sidebar column
        // and the 24 column spacing, with a floor of 300. For example, 1200 gives 928. Narrow
        // layout: the width minus 48, with a floor of 260. Before the first layout (width 0) it
        // uses 680, which is exactly the split-hero threshold in Discover.
        var contentWidth = wide ? Math.Max(300, pageWidth - 48 - 224) : Math.Max(260, pageWidth > 0 ? pageWidth - 48 : 680);
        var main = new StackPanel();
        if (wide)
        {
            var grid = new Grid { ColumnSpacing = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(Side());
            // Only the main panel needs a column set; the sidebar stays in column 0 by default.
            Grid.SetColumn(main, 1);
            grid.Children.Add(main);
            page.Children.Add(grid);
        }
        else
        {
            page.Children.Add(CompactBar());
            page.Children.Add(main);
        }
        // Browsing mode gets the curated page and returns; otherwise the filtered results list is
        // built.
        if (_state.Browsing)
        {
            Discover(main, wide, contentWidth);
            return;
        }
        Results(main, contentWidth);
    }

    private UIElement CompactBar()
    {
        // Three columns: segments on the left, a star spacer, and the bot picker pinned to the
        // right in column 2.
        var bar = new Grid { Margin = new Thickness(0, 0, 0, 12), ColumnSpacing = 12 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var segs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        void Seg(string label, bool on, Action pick)
        {
            var b = new Button { Content = label, Padding = new Thickness(12, 5, 12, 5), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Background = on ? Kit.Accent : Kit.Brush("SubtleFillColorSecondaryBrush"), Foreground = on ? Kit.Brush("TextOnAccentFillColorPrimaryBrush") : Kit.Brush("TextFillColorPrimaryBrush"), BorderBrush = on ? Kit.Accent : Kit.Brush("ControlStrokeColorDefaultBrush") };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, label);
            b.Click += (_, _) => pick();
            segs.Children.Add(b);
        }
        // "All" also clears the tier filters, which Choose does not do here. The Plugins and
        // Skills segments go through Choose without a category.
        Seg("All", _state.Kind == MarketplaceKind.All, () => { _state.Choose(MarketplaceKind.All); _state.Tiers.Clear(); Render(); });
        Seg("Plugins", _state.Kind == MarketplaceKind.Plugins, () => Choose(MarketplaceKind.Plugins));
        Seg("Skills", _state.Kind == MarketplaceKind.Skills, () => Choose(MarketplaceKind.Skills));
        bar.Children.Add(segs);

        var bots = CapabilitiesServices.Bots();
        // The compact bar shows the bot picker only when there is more than one bot, while the
        // sidebar always shows it.
        if (bots.Count > 1)
        {
            var box = new ComboBox { MinWidth = 120 };
            var names = bots.Select(b => b.Name).ToList();
            // The names list and the combo items must stay index-aligned. When the current profile
            // is not among the bots, it is put first in both. Example: bots a and b with profile c
            // give names [c, a, b], items [BotName, a's display name, b's display name], and
            // selected index 0.
            if (!names.Contains(_m.Profile))
            {
                names.Insert(0, _m.Profile);
                box.Items.Add(_m.BotName);
            }
            foreach (var bot in bots)
            {
                box.Items.Add(bot.DisplayName);
            }
            box.SelectedIndex = names.IndexOf(_m.Profile);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, "Install To");
            box.SelectionChanged += (_, _) =>
            {
                // Index −1 (cleared selection) and re-picking the current profile are ignored, so
                // the initial SelectedIndex assignment does not reload anything.
                if (box.SelectedIndex < 0 || names[box.SelectedIndex] == _m.Profile)
                {
                    return;
                }
                _m.SetProfile(names[box.SelectedIndex]);
                // Skills are reloaded for the new profile fire-and-forget; a redraw comes through
                // the model's Changed event if the model raises it.
                _ = _m.ReloadSkills();
            };
            Grid.SetColumn(box, 2);
            bar.Children.Add(box);
        }
        return bar;
    }

    private UIElement Side()
    {
        var side = new StackPanel { Spacing = 2 };

        // Rows are transparent at rest, tinted on hover, and keep the subtle fill while selected.
        var transparent = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var subtle = Kit.Brush("SubtleFillColorSecondaryBrush");
        var hover = Kit.Brush("SubtleFillColorTertiaryBrush");
        // Builds one sidebar row: a glyph, a title, and an optional right-aligned count. A
        // selected row is bold with an accent glyph, and uses the subtle fill both at rest and on
        // hover. A null count leaves the third column empty and keeps the count out of the
        // automation name.
        UIElement Row(string title, string glyph, int? count, bool on, Action pick)
        {
            var inner = new Grid { ColumnSpacing = 8 };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(Kit.Glyph(glyph, 13, on ? Kit.Accent : Kit.Secondary));
            var t = Kit.Text(title, 13, selectable: false, bold: on);
            Grid.SetColumn(t, 1);
            inner.Children.Add(t);
            if (count is int n)
            {
                var c = Kit.Text(n.ToString("N0"), 12, secondary: true, selectable: false);
                Grid.SetColumn(c, 2);
                inner.Children.Add(c);
            }
            var b = new Button { Content = inner, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 5, 8, 5), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6) };
            AttachHover(b, on ? subtle : transparent, on ? subtle : hover);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, count is int c2 ? $"{title}, {c2}" : title);
            b.Click += (_, _) => pick();
            return b;
        }

        // Discover resets the kind, tiers, sort and query together, then re-renders through the
        // host rather than Render, so the cleared Query reaches the search box too.
        side.Children.Add(Row("Discover", "\uE734", null, _state.Browsing, () =>
        {
            _state.Choose(MarketplaceKind.All);
            _state.Tiers.Clear();
            _state.Sort = MarketplaceSort.Stars;
            Query = "";
            Host.Render(this);
            ClearSearch();
        }));
        side.Children.Add(Kit.Also(Kit.Text("Plugins", 12, bold: true, color: Kit.Secondary), t => t.Margin = new Thickness(8, 12, 0, 4)));
        // The count is null while the catalog is still loading, so no number is shown instead of a
        // misleading zero.
        side.Children.Add(Row("All Plugins", "\uEA86", CapabilitiesServices.PluginCatalog.Entries?.Count, _state.Kind == MarketplaceKind.Plugins && _state.Categories.Count == 0, () => Choose(MarketplaceKind.Plugins)));
        // Plugin categories follow the fixed order of PluginCatalogCategories.All. Categories with
        // no entries are left out. Selection compares against the Raw form, the same form Choose
        // stores.
        foreach (var cat in PluginCatalogCategories.All)
        {
            var count = Plugins.Count(p => p.Category == cat);
            if (count is not 0)
            {
                side.Children.Add(Row(PluginCatalogCategories.Title(cat), "\uE8FD", count, _state.Kind == MarketplaceKind.Plugins && _state.Categories.Contains(PluginCatalogCategories.Raw(cat)), () => Choose(MarketplaceKind.Plugins, PluginCatalogCategories.Raw(cat))));
            }
        }
        side.Children.Add(Kit.Also(Kit.Text("Skills", 12, bold: true, color: Kit.Secondary), t => t.Margin = new Thickness(8, 12, 0, 4)));
        side.Children.Add(Row("All Skills", "\uE945", CapabilitiesServices.SkillCatalog.Entries?.Count, _state.Kind == MarketplaceKind.Skills && _state.Categories.Count == 0, () => Choose(MarketplaceKind.Skills)));
        // Skill categories come from the data itself. The "other" group sorts last, and the rest
        // sort by label, case-insensitively in the current culture. Each group's label comes from
        // its first entry.
        foreach (var group in Skills.GroupBy(s => s.Category).OrderBy(g => g.Key == "other" ? 1 : 0).ThenBy(g => g.First().CategoryLabel, StringComparer.CurrentCultureIgnoreCase))
        {
            side.Children.Add(Row(group.First().CategoryLabel, "\uE8FD", group.Count(), _state.Kind == MarketplaceKind.Skills && _state.Categories.Contains(group.Key), () => Choose(MarketplaceKind.Skills, group.Key)));
        }
        side.Children.Add(Kit.Also(Kit.Text("Install To", 12, secondary: true), t => t.Margin = new Thickness(8, 16, 0, 4)));
        var bots = CapabilitiesServices.Bots();
        // Same index-aligned names and items scheme as the compact bar, but this picker is always
        // shown in the wide layout, even for a single bot.
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(8, 0, 0, 0) };
        var names = bots.Select(b => b.Name).ToList();
        if (!names.Contains(_m.Profile))
        {
            names.Insert(0, _m.Profile);
            box.Items.Add(_m.BotName);
        }
        foreach (var bot in bots)
        {
            box.Items.Add(bot.DisplayName);
        }
        box.SelectedIndex = names.IndexOf(_m.Profile);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, "Install To");
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex < 0 || names[box.SelectedIndex] == _m.Profile)
            {
                return;
            }
            _m.SetProfile(names[box.SelectedIndex]);
            _ = _m.ReloadSkills();
        };
        side.Children.Add(box);

        return side;
    }

    /// <summary>
    /// Clearing the search also goes through Host.Render, so the host rebuilds the page with the
    /// emptied Query.
    /// </summary>
    private void ClearSearch() => Host.Render(this);

    private void Discover(StackPanel main, bool wide, double contentWidth)
    {
        var plugins = CapabilitiesServices.PluginCatalog;
        var skills = CapabilitiesServices.SkillCatalog;
        // Everything plugin-based on this page needs loaded entries; otherwise a loading or error
        // block takes the place of all plugin shelves.
        if (plugins.Entries is { } entries)
        {
            var picks = MarketplaceFeatured.Picks(entries);
            // One pick gets a hero card, with its side banner only from 480 pixels up. Two or more
            // picks get the split hero from 680 pixels, or the carousel below that. No picks show
            // no hero at all.
            if (picks.Count == 1)
            {
                main.Children.Add(HeroCard(picks[0], showSideBanner: contentWidth >= 480));
            }
            else if (picks.Count > 1)
            {
                if (contentWidth >= 680)
                {
                    main.Children.Add(SplitStoreHero(picks));
                }
                else
                {
                    main.Children.Add(FeaturedCarousel(picks));
                }
            }

            var complete = MarketplaceFeatured.QualityOfLife(entries);
            if (complete.Count > 0)
            {
                main.Children.Add(Shelf("Quality of Life Improvements", "The most-starred desktop and tool plugins in the catalog.", complete.Select(PluginCard), ((string, Action)?)("See All", () =>
                {
                    // The shelf holds tool and desktop plugins, so See All chooses both categories.
                    Choose(MarketplaceKind.Plugins, PluginCatalogCategories.Raw(PluginCatalogCategory.Tools));
                    _state.Categories.Add(PluginCatalogCategories.Raw(PluginCatalogCategory.Desktop));
                    Render();
                })));
            }

            var spotlight = MarketplaceFeatured.Spotlight(entries);
            // Spotlight yields a maker and their plugins, or nothing. The shelf's See All switches
            // to plugins and searches by the maker's name instead of filtering by a category.
            if (spotlight is var (maker, pluginsFrom))
            {
                main.Children.Add(Shelf($"Spotlight: {maker}", $"{pluginsFrom.Count} picks from the community maintainer with the most plugins in the catalog.", pluginsFrom.Select(PluginCard), ((string, Action)?)("See All", () =>
                {
                    _state.Choose(MarketplaceKind.Plugins);
                    Query = maker;
                    Host.Render(this);
                })));
            }
        }
        else
        {
            Loading(main, "plugins", plugins.Error, () => plugins.LoadAsync(force: true));
        }

        if (skills.Entries is { } marketSkills)
        {
            // At most six official skills are shown. With none official, the shelf is left out
            // while the catalog still counts as loaded.
            var from = marketSkills.Where(s => s.IsOfficial).Take(6).ToList();
            if (from.Count > 0)
            {
                // The nullable tuple cast is needed for a tuple literal to bind to Shelf's
                // optional See All parameter.
                main.Children.Add(Shelf("Skills from Vantor", "Ready-made know-how your bots load when a task needs it.", from.Select(SkillCard), ((string, Action)?)($"See All {marketSkills.Count:N0} Skills", () => Choose(MarketplaceKind.Skills))));
            }
        }
        else
        {
            Loading(main, "skills", skills.Error, () => skills.LoadAsync(force: true));
        }

        main.Children.Add(Kit.Section("Talk to Taltedex Anywhere", MarketplaceFeatured.Anywhere.Select(a => Kit.Row(a.Item1, a.Item2, Kit.Tile("\uE8BD", 34), null, () => IxdaZo.Shell.Navigator.Open("messaging"), chevron: true)), "Chat where you already are. Set each one up in Messaging, or add more chat apps with a plugin."));

        main.Children.Add(Kit.Section("More", [Kit.Row("Connectors", "Connect Taltedex to the apps you already use, with one sign-in each.", Kit.Tile("\uE71B", 34), null, () => Push(new ListScreen(CapabilitiesTab.Connectors, _m.Profile, false)), chevron: true), Kit.Row("Make a Taltedex Plugin", "Build a plugin or a skill for Taltedex and send it to Vantor to be listed.", Kit.Tile("\uE943", 34), Kit.Glyph("\uE8A7", 12, Kit.Tertiary), () => Kit.Open("https://taltedex-agent.example/docs/developer-guide/plugins")), Kit.Row("Open the Marketplace Website", "Everything in the Marketplace, in your browser.", Kit.Tile("\uE774", 34), Kit.Glyph("\uE8A7", 12, Kit.Tertiary), () => Kit.Open("https://taltedex-agent.example/marketplace"))]));
    }

    private void Loading(StackPanel main, string what, string? error, Func<Task> retry)
    {
        // An error shows the message with a Try Again button. The button renders after the retry
        // whether or not it succeeded, so a new error or the loaded content appears. With no
        // error, the catalog is taken to be still loading.
        if (error is not null)
        {
            main.Children.Add(Kit.Section(null, [Kit.Plain("The Marketplace’s " + what + " didn’t load. " + error), Kit.Pad(Kit.Button("Try Again", async () => { await retry(); Render(); }), 9)]));
        }
        else
        {
            main.Children.Add(Kit.Section(null, [Kit.Busy("Loading " + what + "…")]));
        }
    }

    private UIElement SplitStoreHero(IReadOnlyList<PluginCatalogEntry> picks)
    {
        var root = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 18) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        // The featured card takes three fifths of the width and the side list two fifths, clamped
        // to 220–340 pixels.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 220, MaxWidth = 340 });
        // A bottom margin of 0, because the surrounding grid already carries the 18-pixel gap
        // below the hero.
        var first = HeroCard(picks[0], showSideBanner: false, bottomMargin: 0);
        root.Children.Add(first);
        var side = new StackPanel { Spacing = 8 };
        // Only picks two to four appear beside the first; any further picks are not shown in this
        // layout.
        foreach (var pick in picks.Skip(1).Take(3))
        {
            side.Children.Add(SidePickCard(pick));
        }
        Grid.SetColumn(side, 1);
        root.Children.Add(side);
        return root;
    }

    private UIElement SidePickCard(PluginCatalogEntry entry)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The banner falls back to a glyph when there is no https image, so every side card has a
        // visual.
        grid.Children.Add(BannerVisual(entry.Image, entry.Title, "\uEA86", width: 84, height: 68, radius: 8));
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(entry.Title, 13, bold: true, selectable: false));
        text.Children.Add(Kit.Also(Kit.Text(entry.Summary, 11, secondary: true), t =>
        {
            t.MaxLines = 2;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
        }));
        if (entry.Maintainer.Length > 0)
        {
            text.Children.Add(Kit.Text("by " + entry.Maintainer, 11, secondary: true, selectable: false));
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var card = new Button { Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 8, 10, 8), BorderBrush = Kit.Brush("HQSoftCardStrokeBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        AttachHover(card, Kit.Brush("HQSoftCardBrush"), Kit.Brush("CardBackgroundFillColorSecondaryBrush"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(card, "Featured pick: " + entry.Title + ", by " + entry.Maintainer);
        card.Click += (_, _) => Push(new PluginCatalogEntryScreen(_m, entry));
        return card;
    }

    private UIElement FeaturedCarousel(IReadOnlyList<PluginCatalogEntry> picks)
    {
        // The right padding lets the last card scroll fully clear of the edge.
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Padding = new Thickness(0, 0, 12, 4)
        };
        foreach (var pick in picks)
        {
            strip.Children.Add(CarouselBannerCard(pick, 310));
        }
        var scroll = new ScrollViewer
        {
            Content = strip,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        Button MakeArrow(string glyph, string label)
        {
            var b = new Button
            {
                Content = Kit.Glyph(glyph, 13, Kit.Primary),
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(17),
                BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            AttachHover(b, Kit.Brush("CardBackgroundFillColorDefaultBrush"), Kit.Brush("CardBackgroundFillColorSecondaryBrush"));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, label);
            ToolTipService.SetToolTip(b, label);
            return b;
        }

        var prev = MakeArrow("\uE76B", "Previous");
        prev.HorizontalAlignment = HorizontalAlignment.Left;
        prev.Margin = new Thickness(6, 0, 0, 0);

        var next = MakeArrow("\uE76C", "Next");
        next.HorizontalAlignment = HorizontalAlignment.Right;
        next.Margin = new Thickness(0, 0, 6, 0);

        void Update()
        {
            var canBack = scroll.HorizontalOffset > 2;
            // A 2-pixel tolerance absorbs fractional offsets. When the content is no wider than
            // the view (ScrollableWidth ≤ 2), both arrows stay hidden.
            var canForward = scroll.ScrollableWidth > 2 && scroll.HorizontalOffset < scroll.ScrollableWidth - 2;
            prev.IsEnabled = canBack;
            // The arrows are hidden by opacity and also disabled, so an invisible arrow cannot be
            // clicked.
            prev.Opacity = canBack ? 1 : 0;
            next.IsEnabled = canForward;
            next.Opacity = canForward ? 1 : 0;
        }
        // 322 is one 310-pixel card plus the 12-pixel spacing, so each click moves exactly one
        // card. The offset is clamped to the scrollable range.
        prev.Click += (_, _) => scroll.ChangeView(Math.Max(0, scroll.HorizontalOffset - 322), null, null);
        next.Click += (_, _) => scroll.ChangeView(Math.Min(scroll.ScrollableWidth, scroll.HorizontalOffset + 322), null, null);
        scroll.ViewChanged += (_, _) => Update();
        // Offsets are only known after layout, so the arrows are refreshed on load, on resize and
        // on every scroll.
        scroll.Loaded += (_, _) => Update();
        scroll.SizeChanged += (_, _) => Update();

        // The scroller and both arrows share one grid cell, so the arrows float over the card
        // edges through their alignment.
        return new Grid
        {
            Margin = new Thickness(0, 0, 0, 18),
            Children = { scroll, prev, next }
        };
    }

    private UIElement CarouselBannerCard(PluginCatalogEntry entry, double width)
    {
        var inner = new StackPanel { Spacing = 0 };
        // The banner is two pixels narrower than the card to fit inside the card's one-pixel
        // border on each side: 310 gives 308.
        inner.Children.Add(BannerVisual(entry.Image, entry.Title, "\uEA86", width: width - 2, height: 132, radius: 0));

        var text = new StackPanel { Spacing = 6, Padding = new Thickness(14, 12, 14, 12) };
        var tags = new Tasks.TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 4 };
        // The tier badge tone depends on verification; the tag row is added only when it holds a
        // badge or a maintainer.
        if (entry.TierWord is { } t)
        {
            tags.Children.Add(Kit.Badge(t, entry.IsVerified ? ConnectorTone.Good : ConnectorTone.Quiet));
        }
        if (entry.Maintainer.Length > 0)
        {
            tags.Children.Add(Kit.Text("by " + entry.Maintainer, 12, secondary: true, selectable: false));
        }
        if (tags.Children.Count > 0)
        {
            text.Children.Add(tags);
        }
        text.Children.Add(Kit.Text(entry.Title, 16, bold: true, selectable: false));
        text.Children.Add(Kit.Also(Kit.Text(entry.Summary, 12, secondary: true), t =>
        {
            t.MaxLines = 2;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
        }));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        // An installed plugin shows a tick instead of Install. Install asks for confirmation first
        // through AskPlugin.
        if (_m.InstalledPlugin(entry) is not null)
        {
            actions.Children.Add(Kit.Also(Kit.Text("✓ Installed", 12, bold: true, color: Kit.Success), t => t.VerticalAlignment = VerticalAlignment.Center));
        }
        else
        {
            actions.Children.Add(Kit.Button("Install", () => _ = AskPlugin(entry), accent: true, name: "Install " + entry.Title));
        }
        actions.Children.Add(Kit.Button("Details", () => Push(new PluginCatalogEntryScreen(_m, entry)), name: null));
        text.Children.Add(actions);
        inner.Children.Add(text);

        return new Border
        {
            Width = width,
            Child = inner,
            CornerRadius = new CornerRadius(10),
            Background = Kit.Brush("HQSoftCardBrush"),
            BorderBrush = Kit.Brush("HQSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1)
        };
    }

    private UIElement HeroCard(PluginCatalogEntry entry, bool showSideBanner = true, double bottomMargin = 18)
    {
        var text = new StackPanel { Spacing = 8 };
        text.Children.Add(Kit.Text("FEATURED THIS WEEK", 11, bold: true, color: Kit.Accent));
        text.Children.Add(Kit.Text(entry.Title, 20, bold: true));
        var tags = new Tasks.TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 4 };
        if (entry.TierWord is { } t)
        {
            tags.Children.Add(Kit.Badge(t, entry.IsVerified ? ConnectorTone.Good : ConnectorTone.Quiet));
        }
        if (entry.Maintainer.Length > 0)
        {
            tags.Children.Add(Kit.Text("by " + entry.Maintainer, 13, secondary: true, selectable: false));
        }
        if (tags.Children.Count > 0)
        {
            text.Children.Add(tags);
        }
        text.Children.Add(Kit.Also(Kit.Text(entry.Summary, 13, secondary: true), t =>
        {
            t.MaxLines = 3;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
        }));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        if (_m.InstalledPlugin(entry) is not null)
        {
            actions.Children.Add(Kit.Also(Kit.Text("✓ Installed", 13, bold: true, color: Kit.Success), t => t.VerticalAlignment = VerticalAlignment.Center));
        }
        else
        {
            actions.Children.Add(Kit.Button("Install", () => _ = AskPlugin(entry), accent: true, name: "Install " + entry.Title));
        }
        actions.Children.Add(Kit.Button("Details", () => Push(new PluginCatalogEntryScreen(_m, entry)), name: null));
        text.Children.Add(actions);

        UIElement content;
        // Three layouts: text beside the banner in a 3:2 split, the banner stretched full width
        // above the text (NaN width), or text alone when there is no image.
        if (showSideBanner && entry.Image is not null)
        {
            var row = new Grid { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            row.Children.Add(text);
            var banner = BannerVisual(entry.Image, entry.Title, "\uEA86", width: 200, height: 148, radius: 8);
            banner.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(banner, 1);
            row.Children.Add(banner);
            content = row;
        }
        else if (entry.Image is not null)
        {
            content = new StackPanel { Spacing = 12, Children = { BannerVisual(entry.Image, entry.Title, "\uEA86", width: double.NaN, height: 128, radius: 8), text } };
        }
        else
        {
            content = text;
        }
        // The accessible name is set on the text panel, the part a screen reader reaches first.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(text, "Featured: " + entry.Title + ", by " + entry.Maintainer);
        return new Border { Child = content, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), Background = Kit.Brush("HQSoftCardBrush"), BorderBrush = Kit.Brush("HQSoftCardStrokeBrush"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, bottomMargin) };
    }

    private static FrameworkElement BannerVisual(Uri? url, string title, string fallbackGlyph, double width, double height, double radius)
    {
        // The grid keeps a fixed height and a subtle fill, so the space is held while the image
        // loads or when it never arrives.
        var grid = new Grid { Height = height, Background = Kit.Brush("SubtleFillColorSecondaryBrush") };
        if (!double.IsNaN(width))
        {
            grid.Width = width;
        }
        // The glyph scales with the banner height and stops at 32: a 68-pixel banner gives 24.48,
        // and a 132-pixel one gives 32.
        var fallback = Kit.Glyph(fallbackGlyph, Math.Min(32, height * 0.36), Kit.Secondary);
        fallback.HorizontalAlignment = HorizontalAlignment.Center;
        fallback.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(fallback);
        // Only https URIs are loaded; any other URI, or null, leaves just the fallback glyph.
        if (url is { Scheme: "https" })
        {
            var src = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(url);
            if (!double.IsNaN(width) && width > 0)
            {
                // Decodes at twice the layout width, for example 84 gives 168 pixels, instead of
                // the source's full size. A stretched (NaN) banner decodes at full size.
                src.DecodePixelWidth = (int)(width * 2);
            }
            // The image starts fully transparent over the glyph and is shown only once opened. A
            // failed load removes it, which leaves the glyph visible.
            var img = new Image { Source = src, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Opacity = 0 };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(img, title);
            src.ImageOpened += (_, _) => img.Opacity = 1;
            src.ImageFailed += (_, _) => grid.Children.Remove(img);
            grid.Children.Add(img);
        }
        return new Border { Child = grid, CornerRadius = new CornerRadius(radius), HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
    }

    private UIElement Shelf(string title, string about, IEnumerable<UIElement> cards, (string, Action)? seeAll)
    {
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(Kit.Text(title, 16, bold: true));
        titles.Children.Add(Kit.Text(about, 12, secondary: true));
        head.Children.Add(titles);
        // Without a See All pair the header has only the titles, and the right column stays empty.
        if (seeAll is var (label, showAll))
        {
            var all = Kit.Link(label, showAll);
            Grid.SetColumn(all, 1);
            head.Children.Add(all);
        }

        var row = new Tasks.TaskWrapPanel { HorizontalSpacing = 12, VerticalSpacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var card in cards)
        {
            row.Children.Add(card);
        }

        return new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 22), Children = { head, row } };
    }

    private UIElement Card(string title, string by, string summary, string? badge, UIElement action, Action open)
    {
        var text = new StackPanel { Spacing = 4 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(Kit.Text(title, 14, bold: true, selectable: false));
        if (badge is not null)
        {
            titleRow.Children.Add(Kit.Badge(badge, ConnectorTone.Quiet));
        }
        text.Children.Add(titleRow);
        if (by.Length > 0)
        {
            text.Children.Add(Kit.Text(by, 12, secondary: true, selectable: false));
        }
        // The number of description lines follows the compact density setting.
        text.Children.Add(Kit.Also(Kit.Text(summary, 12, secondary: true), t => t.MaxLines = Taltedex.Core.Settings.DensitySizes.DescriptionLines(IxdaZo.Features.Settings.ThemeService.State.Compact)));
        // The text takes the remaining height and the action row sits below it, in the same place on every card.
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetRow((FrameworkElement)action, 1);
        grid.Children.Add(action);
        // The fixed size keeps every card the same in a shelf's wrap panel, whatever the text
        // length.
        var card = new Button
        {
            Content = grid,
            Width = 240,
            Height = 112,
            Padding = new Thickness(12, 10, 12, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        AttachHover(card, Kit.Brush("CardBackgroundFillColorDefaultBrush"), Kit.Brush("CardBackgroundFillColorSecondaryBrush"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(card, title);
        card.Click += (_, _) => open();
        return card;
    }

    private UIElement PluginCard(PluginCatalogEntry e)
    {
        // Install goes through AskPlugin's confirmation and never installs directly from the card.
        UIElement action = _m.InstalledPlugin(e) is null ? Kit.Also(Kit.Link("Install", () => _ = AskPlugin(e)), l => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(l, "Install " + e.Title)) : Kit.Text("✓ Installed", 12, bold: true, color: Kit.Success);
        // Joins the maintainer and the star count, dropping whichever is empty: no maintainer and
        // 1500 stars leave only the star part, with no leading separator.
        var trust = string.Join(" · ", new[] { e.Maintainer, e.Stars is { } s ? "★ " + Toolset.Compact(s) : "" }.Where(x => x.Length > 0));
        return Card(e.Title, trust, e.Summary, e.TierWord, action, () => Push(new PluginCatalogEntryScreen(_m, e)));
    }

    private UIElement SkillCard(MarketSkill s)
    {
        // Three states in order: installed wins, then an install in progress shows a spinner, else
        // an Install link. Skills install straight through the model, with no confirmation step.
        UIElement action = SkillInstalled(s) ? Kit.Text("✓ Installed", 12, bold: true, color: Kit.Success) : _m.Running.Contains(s.InstallIdentifier) ? Kit.Spinner(16) : Kit.Also(Kit.Link("Install", () => _m.Install(s)), l => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(l, "Install " + s.Name));
        // A skill card opens its web page only when it has one; otherwise a click does nothing.
        return Card(s.Name, s.SourceWord, s.Description, s.Badge, action, () => { if (s.PageUrl is { } u) Kit.Open(u.ToString()); });
    }

    /// <summary>
    /// Callers discard this task, so the catch here is the only place its failures surface, and
    /// they are written to the app log. A confirmed install opens the plugin's detail screen with
    /// confirmInstall set, and cancelling does nothing.
    /// </summary>
    private async Task AskPlugin(PluginCatalogEntry e)
    {
        try
        {
            if (await Kit.Confirm(Root, $"Install {e.Title} for {_m.BotName}?", MarketplaceWords.PluginInstallMessage(e), "Install", destructive: false))
            {
                Push(new PluginCatalogEntryScreen(_m, e, autoInstall: true));
            }
        }
        catch (Exception ex)
        {
            IxdaZo.Services.AppLog.Error("capabilities", ex);
        }
    }

    private void Results(StackPanel main, double contentWidth)
    {
        // Items are taken within the current kind here. The tier chips are counted from this set
        // before tier and category filters cut it down.
        var all = _state.Scoped(Plugins, Skills);
        // A title or blurb comes from a category only when exactly one is selected; with none or
        // several, the title falls back to the kind.
        var category = _state.Categories.Count == 1 ? _state.Categories.First() : null;
        var catalogCategory = category is null ? null : PluginCatalogCategories.Parse(category);
        // The title is chosen in order: a search wins, then a plugin category's own title, then a
        // skill category label from its first matching skill (or the raw key if none match), then
        // the kind's name.
        var title = _state.Trimmed.Length > 0
            ? $"Results for “{_state.Trimmed}”"
            : catalogCategory is { } named && _state.Kind == MarketplaceKind.Plugins
                ? PluginCatalogCategories.Title(named)
                : category is not null
                ? Skills.FirstOrDefault(s => s.Category == category)?.CategoryLabel ?? category
                : _state.Kind == MarketplaceKind.Plugins ? "All Plugins" : _state.Kind == MarketplaceKind.Skills ? "All Skills" : "Plugins and Skills";
        // A plugin category shows its blurb; the skills overview says what skills are.
        var about = _state.Trimmed.Length == 0
            ? catalogCategory is { } blurbed && _state.Kind == MarketplaceKind.Plugins ? PluginCatalogCategories.Blurb(blurbed) : category is null && _state.Kind == MarketplaceKind.Skills ? "Ready-made know-how your bots load when a task needs it." : null
            : null;
        // Page title stacked above a subline, sort to the trailing side.
        var header = new StackPanel { Spacing = 3 };
        header.Children.Add(Kit.Text(title, 20, bold: true));
        if (about is not null)
        {
            header.Children.Add(Kit.Text(about, 13, secondary: true));
        }
        var sortMenu = new MenuFlyout();
        foreach (var m in Enum.GetValues<MarketplaceSort>())
        {
            // Same sort choices as the screen menu, with the same reset of Limit to 24.
            sortMenu.Items.Add(Kit.CheckItem(MarketplaceWords.Title(m), _state.Sort == m, () => { _state.Sort = m; _state.Limit = 24; Render(); }, enabled: true));
        }
        var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        pill.Children.Add(Kit.Text("Sort", 12, secondary: true, selectable: false));
        pill.Children.Add(Kit.Text(MarketplaceWords.Title(_state.Sort), 12, bold: true, selectable: false));
        pill.Children.Add(Kit.Glyph("\uE70D", 9, Kit.Secondary));
        // An outlined pill that opens the sort menu and takes the solid fill on hover.
        var sortPill = new Button
        {
            Content = pill,
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(6),
            BorderBrush = Kit.Brush("ControlStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            Flyout = sortMenu
        };
        AttachHover(sortPill, Kit.Brush("CardBackgroundFillColorDefaultBrush"), Kit.Brush("CardBackgroundFillColorSecondaryBrush"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(sortPill, "Sort by " + MarketplaceWords.Title(_state.Sort));

        // Below 420 pixels the sort pill moves under the title, left-aligned. An unknown width of
        // 0 keeps the side-by-side row.
        if (contentWidth > 0 && contentWidth < 420)
        {
            var compact = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
            compact.Children.Add(header);
            sortPill.HorizontalAlignment = HorizontalAlignment.Left;
            compact.Children.Add(sortPill);
            main.Children.Add(compact);
        }
        else
        {
            var headRow = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 10) };
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headRow.Children.Add(header);
            sortPill.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(sortPill, 1);
            headRow.Children.Add(sortPill);
            main.Children.Add(headRow);
        }

        // The tier chips, each toggled on and off, with a count per tier.
        var facets = _state.TierRows(all);
        if (facets.Count > 0)
        {
            var chips = new Tasks.TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6, Margin = new Thickness(0, 0, 0, 10) };
            foreach (var (tier, count) in facets)
            {
                var chip = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton { Content = $"{MarketplaceWords.Title(tier)} {count}", IsChecked = _state.Tiers.Contains(tier), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 4) };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(chip, $"{MarketplaceWords.Title(tier)}, {count}");
                // Remove returns false when the tier was off, so one click toggles it on or off.
                // Paging also restarts at 24.
                chip.Click += (_, _) => { if (!_state.Tiers.Remove(tier)) { _state.Tiers.Add(tier); } _state.Limit = 24; Render(); };
                chips.Children.Add(chip);
            }
            main.Children.Add(chips);
        }

        var plugins = CapabilitiesServices.PluginCatalog;
        var skills = CapabilitiesServices.SkillCatalog;
        // Loading blocks appear only for the catalogs the current kind uses; the list below still
        // shows whatever the other catalog holds.
        if (_state.Kind != MarketplaceKind.Skills && plugins.Entries is null)
        {
            Loading(main, "plugins", plugins.Error, () => plugins.LoadAsync(force: true));
        }
        if (_state.Kind != MarketplaceKind.Plugins && skills.Entries is null)
        {
            Loading(main, "skills", skills.Error, () => skills.LoadAsync(force: true));
        }

        // Filtering applies both tiers and categories, and ordering follows the chosen sort.
        var filtered = _state.Ordered(_state.Filter(all));
        // The empty message appears only when at least one catalog has loaded; while both are
        // loading, the placeholders above stand alone.
        if (filtered.Count == 0 && (plugins.Entries!=null || skills.Entries!=null))
        {
            main.Children.Add(Kit.Section(null, [Kit.Plain(_state.Trimmed.Length == 0 ? "Nothing here matches these filters." : MarketplaceWords.NothingFor(_state.Trimmed))]));
            return;
        }

        // Plugins use the list screen's shared row builder; skills use SkillRow. Only the first
        // Limit items are built.
        var cards = filtered.Take(_state.Limit).Select(i => i.Plugin is { } p ? ListScreen.PluginCatalogRow(_m, p, this) : SkillRow(i.Skill!)).ToList();
        // Example: 60 results with Limit 24 give "Show 36 More". One click makes it 48 with 12
        // left, and the next makes 72, which removes the row.
        if (filtered.Count - _state.Limit > 0)
        {
            cards.Add(Kit.BrowseRow($"Show {filtered.Count - _state.Limit:N0} More", null, () => { _state.Limit += 24; Render(); }, $"Show more, {filtered.Count - _state.Limit} left"));
        }
        var note = _state.Kind == MarketplaceKind.Skills ? "Skills from Taltedex, Vantor, NVIDIA, OpenAI, Hugging Face and Anthropic. Search the Skills Hub on the Skills page for community skills." : _state.Kind == MarketplaceKind.Plugins ? "Vantor reviews every plugin before it is listed, and Taltedex installs the exact version it checked." : null;
        main.Children.Add(Kit.Section(null, cards, note));
    }

    /// <summary>A skill as a list row, shown among the plugin rows in the results.</summary>
    private UIElement SkillRow(MarketSkill s)
    {
        // The installed check wins over a running install. A read-only model gets an empty
        // placeholder instead of an Install action.
        UIElement action = SkillInstalled(s)
            ? Kit.Text("Installed", 13, selectable: false, color: Kit.Success)
            : _m.Running.Contains(s.InstallIdentifier)
                ? Kit.Spinner(16)
                : _m.ReadOnly ? (UIElement)Kit.Text("", 1) : Kit.RowAction("Install", () => _m.Install(s), "Install " + s.Name);
        // The subtitle joins badge, category label and description, skipping empty parts. The row
        // opens the skill's page only when a page URL exists.
        return Kit.Row(s.Name, string.Join(" · ", new[] { s.Badge, s.CategoryLabel, s.Description }.Where(x => x.Length > 0)), null, action, s.PageUrl is { } u ? () => Kit.Open(u.ToString()) : null, subtitleLines: Taltedex.Core.Settings.DensitySizes.DescriptionLines(IxdaZo.Features.Settings.ThemeService.State.Compact));
    }
}
