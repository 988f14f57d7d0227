/*
 * Builds one capabilities tab page from a CapabilitiesModel and redraws it through Render whenever
 * the model raises Changed. Shown gives the model a way to reach the page root, passes it the
 * search text and starts it, and Hidden stops it. Build adds the bot picker row and, if the last
 * refresh failed, a retry banner, then hands off to the Skills, Tools, Connectors or Plugins
 * builder for the model's tab. Each builder treats a null list as not loaded yet and shows a load
 * error, a waiting note or skeletons instead. Row actions call model methods or push detail
 * screens, and ReadOnly hides or disables the editing controls.
 */
using IxdaZo.Features.Settings;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Gateways;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// One capabilities tab: its head (refresh, sort, install), its bot picker,
/// and its sections, all built from the observed model.
/// </summary>
sealed class ListScreen : Screen
{
    /// <summary>
    /// Only passed on to the bot picker row together with the current profile.
    /// </summary>
    readonly bool _locked;
    public CapabilitiesModel Model { get; }

    public ListScreen(CapabilitiesTab tab, string profile, bool locked, string focus = null)
    {
        // Focus names a connector to scroll to. ConnectorRow reads it and Connectors clears it
        // once the server list has loaded.
        Model = new CapabilitiesModel(tab, profile) { Focus = focus };
        _locked = locked;
        // Every model change redraws the whole page, so the builders below read model state fresh
        // on each pass and keep none of their own.
        Model.Changed += Render;
    }

    public override string Title => CapabilitiesTabs.Title(Model.Tab);
    public override string SearchPrompt => CapabilitiesTabs.Prompt(Model.Tab);

    public override void Shown()
    {
        // A delegate rather than a value, so the model reads Root each time it needs it and never
        // holds one captured at show time.
        Model.RootSource = () => Root;
        // Query is copied here and again in Build, so the model's Trimmed and Shown* lists filter
        // by the current search text.
        Model.Query = Query;
        Model.Appear();
    }

    public override void Hidden() => Model.Disappear();
    public override Task RefreshAsync() => Model.Refresh();

    /// <summary>
    /// An iterator, so the items are rebuilt every time the menu is enumerated and reflect the
    /// model's state at that moment.
    /// </summary>
    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        var m = Model;
        yield return Kit.Item("Refresh", "\uE72C", () => m.Refresh());
        switch (m.Tab)
        {
            case CapabilitiesTab.Skills:
                yield return Kit.Item("Marketplace", "\uE719",
                    () => Push(new MarketplaceScreen(m, MarketplaceKind.Skills)));
                // Shown only with usage data on an editable bot. It is enabled only when there are
                // unused skills and no disable run is in progress, which is when Disabling is
                // null.
                if (m.HasUsage && !m.ReadOnly)
                    yield return Kit.Item("Disable Unused", "\uE708", m.DisableUnused,
                        m.UnusedSkills.Count > 0 && m.Disabling == null);
                break;
            case CapabilitiesTab.Tools:
                var sort = new MenuFlyoutSubItem
                {
                    Text = "Sort", Icon = new FontIcon { Glyph = "\uE8CB" }
                };
                // The item matching EffectiveSort is checked. Most Used and Least Used stay
                // disabled until ToolUsage has loaded, while A–Z is always enabled; for example,
                // with ToolUsage null only A–Z can be picked.
                foreach (var (value, label) in new[]
                {
                    (ToolSort.Most, "Most Used"), (ToolSort.Least, "Least Used"), (ToolSort.Name, "A–Z")
                })
                    sort.Items.Add(Kit.CheckItem(label, m.EffectiveSort == value, () => m.Sort = value, m.ToolUsage != null || value == ToolSort.Name));
                yield return sort;
                break;
            case CapabilitiesTab.Connectors:
                // A custom connector can only be added to an editable bot.
                if (!m.ReadOnly)
                    yield return Kit.Item("Add Your Own…", "\uE710", AddConnector);
                break;
            case CapabilitiesTab.Plugins:
                yield return Kit.Item("Marketplace", "\uE719",
                    () => Push(new MarketplaceScreen(m, MarketplaceKind.Plugins)));
                // The marketplace entry is always offered. Installing from Git also needs an
                // editable bot and a gateway that supports plugins.
                if (!m.ReadOnly && !m.PluginsUnavailable)
                    yield return Kit.Item("Install from Git…", "\uE710",
                        () => Push(new PluginInstallScreen(m)));
                break;
        }
    }

    /// <summary>
    /// async void so it can serve as a menu and row callback. The dialog yields the new connector's
    /// name, or null on cancel. The connector screen opens only if a server with exactly that name
    /// is already in Model.Servers; otherwise nothing is pushed.
    /// </summary>
    public async void AddConnector()
    {
        var name = await AddConnectorDialog.ShowAsync(Model);
        if (name == null) return;
        var pushed = Model.Servers?.FirstOrDefault(s => s.Name == name);
        if (pushed != null) Push(new ConnectorScreen(Model, pushed));
    }

    public override void Build(StackPanel page)
    {
        Model.Query = Query;
        page.Children.Add(BotRow.Make(Model.Profile, _locked, Model.SetProfile));
        // A failed refresh keeps the previously loaded lists on screen. This banner, text in a
        // star column and the retry button in an auto column, sits above them rather than
        // replacing them.
        if (Model.RefreshFailed)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Kit.Text("Couldn’t refresh. Showing the last list.", 13, secondary: true));
            var retry = Kit.Button("Try Again", () => Model.Refresh());
            Grid.SetColumn(retry, 1);
            grid.Children.Add(retry);
            page.Children.Add(Kit.Section(null, [Kit.Pad(grid)], null));
        }
        // Any tab value other than the first three falls to the default branch and is drawn as
        // Plugins.
        switch (Model.Tab)
        {
            case CapabilitiesTab.Skills: Skills(page); break;
            case CapabilitiesTab.Tools: Tools(page); break;
            case CapabilitiesTab.Connectors: Connectors(page); break;
            default: Plugins(page); break;
        }
    }

    /// <summary>The waiting note while the gateway is not there: nothing else to show yet.</summary>
    bool Waiting(StackPanel page)
    {
        // Returns false while connected, so callers show skeletons instead. When disconnected it
        // adds the note and returns true, so callers add nothing more.
        if (Model.IsConnected) return false;
        page.Children.Add(Kit.Section(null, [Kit.Plain("Waiting for your gateway…")]));
        return true;
    }

    /// <summary>
    /// The system text scale feeds SkillLineLines to choose how many subtitle lines a skill row
    /// gets. If reading it throws, 1.0 is used so rows still build. It is read again for every row.
    /// </summary>
    static double TextScale()
    {
        try { return new Windows.UI.ViewManagement.UISettings().TextScaleFactor; } catch { return 1.0; }
    }

    static UIElement NoResults(string q) => Kit.Section(null, [Kit.Plain($"No Results for “{q}”")]);

    // --- Skills ---

    void Skills(StackPanel page)
    {
        var no = Model;
        var skills = Model.Skills;
        // A null Skills list means not loaded. A recorded error wins and offers a reload;
        // otherwise the waiting note shows when disconnected, or skeletons when connected.
        if (skills == null)
        {
            if (Model.SkillsError is { } error)
                page.Children.Add(Kit.LoadError("Couldn’t Load Skills", error, () => no.ReloadSkills()));
            else if (!Waiting(page)) page.Children.Add(Kit.Skeletons());
            return;
        }
        var shown = Model.ShownSkills;
        var available = Model.Available;
        // Only notices raised for the currently picked profile are shown.
        var notices = Model.Notices.Where(n => n.Profile == Model.Profile).ToList();
        // A search that matches neither installed nor available skills shows the no-results line
        // and still offers the hub search, then returns before any other section or the
        // marketplace block.
        if (Model.Trimmed.Length > 0 && shown.Count == 0 && available.Count == 0)
        {
            page.Children.Add(NoResults(Model.Trimmed));
            Hub(page);
            return;
        }
        var rows = new List<UIElement>();
        if (Model.SkillsNotice is { } note)
            rows.Add(Kit.Notice(note, "\uE73E"));
        // The centered empty state appears only when the bot truly has no skills, not when a
        // search filtered them all away. SkillsEmpty changes its wording when there are available
        // skills to suggest, and its third value is not used here.
        if (skills.Count == 0 && Model.Trimmed.Length == 0)
        {
            var (title, detail, _) = CapabilitiesWords.SkillsEmpty(Model.BotName, available.Count > 0);
            var empty = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(Kit.Glyph("\uE945", 28, Kit.Secondary));
            empty.Children.Add(Kit.Also(Kit.Text(title, 17, bold: true), t => t.HorizontalAlignment = HorizontalAlignment.Center));
            empty.Children.Add(Kit.Also(Kit.Text(detail, 13, secondary: true), t => t.TextAlignment = TextAlignment.Center));
            rows.Add(Kit.Pad(empty, 18));
        }
        foreach (var skill in shown)
        {
            var title = DisplayName.Title(skill.Name);
            var meta = CapabilitiesWords.SkillLine(skill);
            var extra = CapabilitiesWords.SkillTip(skill.Description);
            // The switch is disabled while a toggle for this skill is in flight (its name is in
            // Toggling) and on read-only bots. Tapping the row itself opens the skill's detail
            // screen.
            var row = Kit.Row(title, meta, null,
                Kit.Switch(skill.Enabled, DisplayName.Title(skill.Name), on => Model.SetSkill(skill, on),
                    !Model.Toggling.Contains(skill.Name) && !Model.ReadOnly),
                () => Push(new SkillScreen(Model, skill)), tip: extra,
                subtitleLines: CapabilitiesWords.SkillLineLines(TextScale()));
            // A stable automation id per skill name lets UI automation find each row.
            AutomationProperties.SetAutomationId(row, "skill-row-" + skill.Name);
            rows.Add(row);
        }
        // While a disable run is active, Disabling's pair becomes the footer text. Otherwise the
        // note about new chats appears only when no lower section follows, since that section
        // carries the same note. For example, 3 skills with 0 available and 0 notices get the
        // footer, but 3 skills with 2 available get none here.
        var footer = Model.Disabling is var (dn, dt)
            ? CapabilitiesWords.Disabling(dn, dt)
            : available.Count == 0 && notices.Count == 0 && skills.Count > 0
                ? "Changes apply to new chats." : null;
        // The Installed header is dropped when the empty-state panel stands in for the list.
        page.Children.Add(Kit.Section(skills.Count == 0 && Model.Trimmed.Length == 0 ? null : "Installed", rows, footer));
        // The lower section appears if there is anything available to get or any notice for this
        // profile.
        if (available.Count > 0 || notices.Count > 0)
        {
            var avail = new List<UIElement>();
            foreach (var n in notices)
            {
                var notice = new Grid { ColumnSpacing = 12 };
                notice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { Spacing = 3 };
                left.Children.Add(Kit.Text(n.Title, 14, bold: true));
                left.Children.Add(Kit.Text(n.Message, 13, secondary: true));
                notice.Children.Add(left);
                UIElement trailing = n.Done ? Kit.Glyph("\uE73E", 18, Kit.Success) : Kit.Spinner(18);
                Grid.SetColumn((FrameworkElement)trailing, 1);
                notice.Children.Add(trailing);
                // A finished notice becomes a tappable row with a check that calls Dismiss. A
                // pending one shows its text beside a spinner.
                avail.Add(n.Done
                    ? Kit.Row(n.Title, n.Message, null, Kit.Glyph("\uE73E", 18, Kit.Success),
                        () => Model.Dismiss(n), false, null, true, subtitleLines: 2)
                    : Kit.Pad(notice));
            }
            foreach (var o in available)
            {
                // Trailing control priority: a spinner while this identifier's install is running,
                // then an empty text on read-only bots, else a Get button that calls Install.
                var action = Model.Running.Contains(o.Identifier)
                    ? Kit.Spinner()
                    : Model.ReadOnly
                        ? (UIElement)Kit.Text("", 1)!
                        : Kit.RowAction("Get", () => Model.Install(o), $"Get {o.Name}");
                var title = DisplayName.Title(o.Name);
                var meta = CapabilitiesWords.OfficialLine(o);
                var extra = CapabilitiesWords.SkillTip(o.Description);
                avail.Add(Kit.Row(title, meta, null, action, subtitleLines: CapabilitiesWords.SkillLineLines(TextScale()),
                    tip: extra));
            }
            page.Children.Add(Kit.Section("Available from Taltedex", avail, "Changes apply to new chats."));
        }
        // Hub and marketplace come after the installed and available sections, in that order.
        Hub(page);
        SkillsMarketplace(page);
    }

    /// <summary>The marketplace's bundled skill catalog: the best scored
    /// matches for the current search, each marked installed, installing or
    /// ready to install, and a way into the whole marketplace.</summary>
    void SkillsMarketplace(StackPanel page)
    {
        // With no catalog entries loaded, the marketplace section is left out entirely.
        var catalog = CapabilitiesServices.SkillCatalog.Entries;
        if (catalog == null || catalog.Count == 0) return;
        // Installed names come from the loaded skills. If Skills is null, the set is empty and
        // nothing is marked installed.
        var installed = (Model.Skills ?? new()).Select(s => s.Name).ToHashSet();
        // With no search text the match list is empty, so only the browse row shows. With a
        // search, entries scoring above zero are ordered best first.
        var all = Model.Trimmed.Length == 0
            ? new List<MarketSkill>()
            : catalog.Where(e => e.Score(Model.Trimmed) > 0)
                .OrderByDescending(e => e.Score(Model.Trimmed)).ToList();
        var rows = new List<UIElement>();
        // At most the top five matches get their own rows.
        foreach (var s in all.Take(5))
        {
            var action = installed.Contains(s.Name)
                ? (UIElement)Kit.Text("Installed", 13, secondary: true, wrap: false)
                : Model.Running.Contains(s.InstallIdentifier)
                    ? Kit.Spinner()
                    : Kit.RowAction("Install", () => Model.Install(s), $"Install {s.Name}");
            // The subtitle joins the badge and description with a middle dot and skips whichever
            // is empty.
            rows.Add(Kit.Row(s.Name,
                string.Join(" · ", new[] { s.Badge, s.Description }.Where(x => x.Length > 0)),
                null, action));
        }
        // More than five matches turns the browse row into See All Results, with the match count
        // and the query carried into the marketplace. Otherwise it opens the whole marketplace
        // with the catalog's size and an empty query. For example, 12 matches give "See All
        // Results" with 12; 3 matches give "Open the Marketplace" with the catalog count.
        rows.Add(Kit.BrowseRow(all.Count > 5 ? "See All Results" : "Open the Marketplace",
            all.Count > 5 ? all.Count : catalog.Count,
            () => Push(new MarketplaceScreen(Model, MarketplaceKind.Skills,
                all.Count > 5 ? Model.Trimmed : ""))));
        page.Children.Add(Kit.Section("Taltedex Marketplace", rows,
            "Skills from Taltedex, Quavavan, NVIDIA, OpenAI, Hugging Face and Anthropic, ready to install."));
    }

    /// <summary>The Skills Hub section: a search of the hub the user starts
    /// for the current query, then its results, with skills already
    /// installed marked as such.</summary>
    void Hub(StackPanel page)
    {
        var m = Model;
        var q = m.Trimmed;
        // The hub section needs search text and a gateway that supports the hub; without either it
        // adds nothing.
        if (q.Length == 0 || m.HubUnsupported) return;
        var shown = m.ShownHub;
        var rows = new List<UIElement>();
        string foot;
        // Three states in order: a search is running; results exist (ShownHub non-null); or no
        // search has been run yet, in which case a row offers one.
        if (m.HubSearching)
        {
            rows.Add(Kit.Busy("Searching the Skills Hub…"));
            foot = "This can take a while. Taltedex asks every hub it knows.";
        }
        else if (shown != null)
        {
            if (shown.Count == 0)
                rows.Add(Kit.Plain("No matching skills found in the hub."));
            foreach (var r in shown)
            {
                var origin = new StackPanel
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6
                };
                // The trust word sits in a rounded badge, in caution color for community results.
                origin.Children.Add(new Border
                {
                    Child = Kit.Text(r.TrustWord, 11, bold: true, wrap: false,
                        color: r.IsCommunity ? Kit.Caution : Kit.Secondary),
                    Padding = new Thickness(7, 1, 7, 1), CornerRadius = new CornerRadius(8),
                    Background = Kit.Brush("SubtleFillColorSecondaryBrush")
                });
                // Source and repo are joined with a middle dot. A null repo counts as empty and is
                // skipped.
                origin.Children.Add(Kit.Text(string.Join(" · ",
                    new[] { r.SourceWord, r.Repo ?? "" }.Where(s => s.Length > 0)), 12, secondary: true, wrap: false));
                var body = new StackPanel { Spacing = 2 };
                if (r.Description.Length > 0)
                    body.Children.Add(Kit.Also(Kit.Text(r.Description, 12, secondary: true),
                        t => t.MaxLines = Taltedex.Core.Settings.DensitySizes.DescriptionLines(ThemeService.State.Compact)));
                body.Children.Add(origin);
                // Screen readers hear the Provenance text for the badge-and-source line instead of
                // its separate pieces.
                AutomationProperties.SetName(origin, r.Provenance);
                // Priority: already installed, then install running for this identifier, then
                // read-only (empty text), else Get.
                UIElement action = m.HubIsInstalled(r)
                    ? Kit.Text("Installed", 13, secondary: true, wrap: false)
                    : m.Running.Contains(r.Identifier)
                        ? Kit.Spinner()
                        : m.ReadOnly
                            ? (UIElement)Kit.Text("", 1)!
                            : Kit.RowAction("Get", () => m.Install(r), $"Get {r.Name}");
                rows.Add(Kit.Row(DisplayName.Title(r.Name), null, null, action, subtitleElement: body));
            }
            // The community warning footer appears only if at least one shown result is from the
            // community.
            foot = shown.Any(r => r.IsCommunity)
                ? "Community skills come from outside Quavavan. The gateway checks each one before it is installed."
                : null;
        }
        else
        {
            if (m.HubError is { } error)
                rows.Add(Kit.Pad(Kit.Text(error, 13, color: Kit.Caution), 9));
            // The row calls SearchHub on tap. Any earlier hub error is shown above it so a retry
            // comes with context.
            rows.Add(Kit.Row($"Search the Skills Hub for “{q}”", null, Kit.Glyph("\uE721", 14, Kit.Accent),
                null, m.SearchHub));
            foot = "Find skills beyond Taltedex’s own: the official index, GitHub and community sources.";
        }
        page.Children.Add(Kit.Section("Skills Hub", rows, foot));
    }

    // --- Tools ---

    void Tools(StackPanel page)
    {
        var m = Model;
        var sets = m.Toolsets;
        // A non-null Toolsets list means loaded. The too-old, error and waiting checks below run
        // only when it is null.
        if (sets != null)
        {
            var shown = m.ShownToolsets;
            // No toolsets at all shows the centered empty panel. Toolsets that exist but match no
            // search show the no-results line instead.
            if (sets.Count == 0)
            {
                var empty = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
                empty.Children.Add(Kit.Glyph("\uE90F", 28, Kit.Secondary));
                empty.Children.Add(Kit.Also(Kit.Text("No Tools", 17, bold: true), t => t.HorizontalAlignment = HorizontalAlignment.Center));
                empty.Children.Add(Kit.Text("This gateway has no tools to turn on or off.", 13, secondary: true));
                page.Children.Add(Kit.Pad(empty, 40));
                return;
            }
            if (shown.Count == 0)
            {
                page.Children.Add(NoResults(m.Trimmed));
                return;
            }
            var rows = new List<UIElement>();
            // The All Tools master switch appears only without a search and on editable bots. It
            // is disabled while any single toolset toggle is pending.
            if (m.Trimmed.Length == 0 && !m.ReadOnly)
                rows.Add(Kit.SwitchRow("All Tools", m.AllToolsOn, on => m.SetAllTools(on),
                    enabled: m.ToolToggling.Count == 0));
            foreach (var t in shown)
            {
                // Metadata is built from runs so "Needs keys" can take the caution color while the
                // rest of the line stays secondary.
                var meta = new TextBlock { FontSize = 12, Foreground = Kit.Secondary, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
                meta.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = CapabilitiesWords.ToolMeta(t, m.ToolUsage) });
                if (!t.Configured)
                {
                    meta.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " · " });
                    meta.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Needs keys", Foreground = Kit.Caution });
                }
                var extra = new StackPanel { Spacing = 2 };
                if (t.Description.Length > 0)
                    extra.Children.Add(Kit.Also(Kit.Text(t.Description, 12, secondary: true),
                        x => x.MaxLines = Taltedex.Core.Settings.DensitySizes.DescriptionLines(ThemeService.State.Compact)));
                extra.Children.Add(meta);
                // Read-only bots get no switch. Otherwise a switch is disabled while its own
                // toggle is pending, and tapping the row opens the toolset screen.
                rows.Add(Kit.Row(t.Label, null, null,
                    m.ReadOnly ? null : Kit.Switch(t.Enabled, t.Label, on => m.SetToolset(t, on), !m.ToolToggling.Contains(t.Name)),
                    () => Push(new ToolsetScreen(m, t)), true, subtitleElement: extra));
            }
            page.Children.Add(Kit.Section(null, rows, "Changes apply to new chats."));
            return;
        }
        // Only checked when Toolsets is null, so an old gateway sees the explanation rather than
        // skeletons or an error.
        if (m.ToolsTooOld)
        {
            page.Children.Add(Kit.Section(null, [Kit.Plain(CapabilitiesWords.ToolsTooOld, secondary: false)]));
            return;
        }
        if (m.ToolsError is { } toolsError)
            page.Children.Add(Kit.LoadError("Couldn’t Load Tools", toolsError, () => m.ReloadTools()));
        else if (!Waiting(page)) page.Children.Add(Kit.Skeletons());
    }

    // --- Connectors ---

    void Connectors(StackPanel page)
    {
        var m = Model;
        var q = m.Trimmed;
        // The notice's close button clears ServersNotice and then calls Render directly to redraw
        // without it.
        if (m.ServersNotice is { } note)
            page.Children.Add(Kit.Section(null, [Kit.Notice(note, "\uE73E", close: () => { m.ServersNotice = null; Render(); })]));
        Connected(page);
        // When ManagedSection reports quiet, its section moves to the bottom of the page;
        // otherwise it sits right after Connected.
        var quiet = ManagedSection.IsQuiet(m);
        if (!quiet)
            ManagedSection.Build(this, page);
        // Without search text the Popular tiles show; with search text, matching catalog apps
        // replace them.
        if (q.Length == 0) Popular(page);
        else CatalogMatches(page);
        // Add Your Own shows only without a search, on editable bots, and once servers or the
        // catalog has loaded.
        if (q.Length == 0 && !m.ReadOnly && (m.Servers != null || m.Catalog != null))
            page.Children.Add(Kit.Section("More Ways to Connect", [Kit.Row("Add Your Own", "By web address or command",
                Kit.Tile("\uE710"), null, AddConnector, true)]));
        if (quiet)
            ManagedSection.Build(this, page);
        // Focus is cleared only after servers have loaded, so the scroll target set up in
        // ConnectorRow applies to the first render that actually has the rows.
        if (m.Focus != null && m.Servers != null)
            m.Focus = null;
    }

    void Connected(StackPanel page)
    {
        var m = Model;
        if (m.Servers is { } servers)
        {
            var shown = m.ShownServers;
            // The list shows when servers exist and either some match or there is no search. With
            // a search that matches none, the method falls through and adds nothing, leaving the
            // apps section to report. For example, 4 servers and a search of "git" with 0 matches
            // gives no Connected section.
            if (servers.Count > 0 && (shown.Count > 0 || m.Trimmed.Length <= 0))
            {
                var rows = shown.Select(ConnectorRow).ToList();
                page.Children.Add(Kit.Section("Connected", rows, CapabilitiesWords.ConnectedFooter(m.BotName)));
                return;
            }
            // An empty server list without a search gets a message whose wording depends on
            // ReadOnly, whether catalog apps are available, and the bot name.
            if (servers.Count == 0 && m.Trimmed.Length == 0)
            {
                page.Children.Add(Kit.Section("Connected", [Kit.Plain(CapabilitiesWords.NoConnectors(m.ReadOnly, m.CatalogAvailable.Count > 0, m.BotName))]));
                return;
            }
        }
        else if (m.ServersError is { } error)
        {
            page.Children.Add(Kit.LoadError("Couldn’t Load Connectors", error, () => m.ReloadServers()));
            return;
        }
        else if (!Waiting(page))
            page.Children.Add(Kit.Skeletons(3, "Connected"));
    }

    UIElement ConnectorRow(McpServer s)
    {
        var m = Model;
        // Servers that come from a plugin get no switch even on editable bots.
        var controllable = !m.ReadOnly && s.Source != "plugin";
        var name = m.TitleOf(s);
        var line = Kit.StatusLine(CapabilitiesWords.ShownWords(s), ConnectorTones.Of(s),
            CapabilitiesWords.RowWords(s));
        var row = Kit.Row(name, null, Kit.Logo(null, s.Name),
            controllable ? Kit.Switch(s.Enabled, name, on => m.SetMcp(s, on), !m.McpToggling.Contains(s.Name)) : null,
            () => Push(new ConnectorScreen(m, s)), !controllable, subtitleElement: line);
        // For the focused connector, the row scrolls itself to the vertical middle once it has
        // loaded, since it has no position before layout.
        if (m.Focus == s.Name && row is FrameworkElement fe)
            fe.Loaded += (_, _) => fe.StartBringIntoView(new() { VerticalAlignmentRatio = .5 });
        return row;
    }

    /// <summary>Up to eight catalog apps as a grid of tiles, each opening
    /// its app screen, with a way to see them all.</summary>
    void Popular(StackPanel page)
    {
        var m = Model;
        // While connected and the catalog is still loading, two skeleton rows hold the Popular
        // spot.
        if (m.Catalog == null && m.IsConnected)
        {
            page.Children.Add(Kit.Skeletons(2, "Popular"));
            return;
        }
        var all = m.CatalogAvailable;
        // Up to eight tiles. Each 160×82 button sits in a 168×88 grid cell, which leaves a gap
        // between tiles.
        var picks = all.Take(8).ToList();
        if (picks.Count == 0) return;
        var grid = new Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 168, ItemHeight = 88,
            Margin = new Thickness(8)
        };
        foreach (var entry in picks)
        {
            var stack = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            // The glyph comes from SymbolFor applied to the entry's name.
            stack.Children.Add(Kit.Also(Kit.Tile(Kit.SymbolFor(entry.Name), 40), t => ((FrameworkElement)t).HorizontalAlignment = HorizontalAlignment.Center));
            stack.Children.Add(Kit.Also(Kit.Text(entry.Title, 12, wrap: true), t =>
            {
                t.TextAlignment = TextAlignment.Center;
                t.MaxLines = 2;
                ((FrameworkElement)t).HorizontalAlignment = HorizontalAlignment.Center;
            }));
            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = stack, Width = 160, Height = 82,
                Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0)
            };
            AutomationProperties.SetName(button, entry.Title);
            ToolTipService.SetToolTip(button, entry.ShortDescription);
            button.Click += (_, _) => Push(new CatalogAppScreen(m, entry));
            grid.Children.Add(button);
        }
        var rows = new List<UIElement> { grid };
        // A browse row to the full catalog appears only when more apps exist than the eight shown.
        if (all.Count > picks.Count)
            rows.Add(Kit.BrowseRow("See All Apps", all.Count,
                () => Push(new CatalogBrowseScreen(m)), $"See all {all.Count} apps"));
        page.Children.Add(Kit.Section("Popular", rows));
    }

    void CatalogMatches(StackPanel page)
    {
        var m = Model;
        var all = m.CatalogAvailable;
        // Nothing is added until the catalog has loaded and has at least one available app.
        if (m.Catalog == null || all.Count == 0) return;
        var matches = all.Where(e => e.Matches(m.Trimmed)).ToList();
        var rows = new List<UIElement>();
        // The section stays even with no matches, so the search visibly reports that no app
        // matched.
        if (matches.Count == 0) rows.Add(Kit.Plain($"No app matches “{m.Trimmed}”."));
        rows.AddRange(matches.Select(e => CatalogRow(m, e, this)));
        page.Children.Add(Kit.Section("Apps", rows));
    }

    /// <summary>
    /// Public and static so other screens can build the same row. The detail screen is pushed
    /// through `from`, the screen that shows it.
    /// </summary>
    public static UIElement CatalogRow(CapabilitiesModel m, McpCatalogEntry e, Screen from) =>
        Kit.Row(e.Title, e.ShortDescription, Kit.Tile(Kit.SymbolFor(e.Name)),
            null, () => from.Push(new CatalogAppScreen(m, e)), true);

    // --- Plugins ---

    void Plugins(StackPanel page)
    {
        var m = Model;
        var plugins = m.Plugins;
        // A non-null Plugins list means loaded. The unavailable, error and waiting checks below
        // run only when it is null.
        if (plugins != null)
        {
            var shown = m.ShownPlugins;
            var q = m.Trimmed;
            // No plugins and no pending notice: without a search, an empty-state section with the
            // Git row is shown; with a search it is skipped. Either way the catalog finder
            // follows.
            if (plugins.Count == 0 && m.PluginNotice == null)
            {
                if (q.Length == 0)
                {
                    var nonePlugins = new List<UIElement> { Kit.Plain(m.ReadOnly ? $"{m.BotName} has no plugins." : "None yet. Pick one below to add it.", secondary: false) };
                    if (!m.ReadOnly)
                        nonePlugins.Add(InstallFromGitRow());
                    page.Children.Add(Kit.Section($"Plugins for {m.BotName}", nonePlugins,
                        "Plugins add tools, memory, models and more. Changes take effect after your gateway restarts."));
                }
                FindPlugins(page);
                return;
            }
            // A search matching no installed plugin, with no notice to keep visible, shows only
            // the catalog finder.
            if (shown.Count == 0 && m.PluginNotice == null && q.Length > 0)
            {
                FindPlugins(page);
                return;
            }
            var rows = new List<UIElement>();
            // The notice can carry an Open Keys action when the plugin needs keys. Closing it
            // clears both flags and redraws.
            if (m.PluginNotice is { } notice)
                rows.Add(Kit.Notice(notice, "\uE946", Kit.Accent,
                    m.PluginNeedsKeys ? "Open Keys" : null,
                    m.PluginNeedsKeys ? () => Shell.Navigator.Open("settings", "keys") : null,
                    () => { m.PluginNotice = null; m.PluginNeedsKeys = false; Render(); }));
            // These lines appear only when a notice kept the section open despite an empty or
            // fully filtered list.
            if (plugins.Count == 0)
                rows.Add(Kit.Plain($"No plugins for {m.BotName}."));
            else if (shown.Count == 0)
                rows.Add(Kit.Plain($"No Results for “{q}”"));
            foreach (var p in shown)
                rows.Add(PluginRow(p));
            if (!m.ReadOnly)
                rows.Add(InstallFromGitRow());
            page.Children.Add(Kit.Section($"Plugins for {m.BotName}", rows,
                plugins.Count == 0 && !m.ReadOnly ? "Find one below, or install one from Git."
                    : "Plugin changes take effect after your gateway restarts."));
            FindPlugins(page);
            return;
        }
        if (m.PluginsUnavailable)
        {
            page.Children.Add(Kit.Section(null, [Kit.Plain(CapabilitiesWords.PluginsTooOld, secondary: false)]));
            return;
        }
        if (m.PluginsError is { } error)
            page.Children.Add(Kit.LoadError("Couldn’t Load Plugins", error, () => m.ReloadPlugins()));
        else if (!Waiting(page)) page.Children.Add(Kit.Skeletons());
    }

    UIElement InstallFromGitRow() =>
        Kit.Row("Install from Git…", null, Kit.Glyph("\uE710", 14, Kit.Accent), null,
            () => Push(new PluginInstallScreen(Model)));

    /// <summary>
    /// Built by hand instead of with Kit.Row. A transparent button holds the text column and
    /// chevron and opens the plugin screen. The switch is a sibling in the outer grid, not part of
    /// the button, so using it never triggers the button's Click.
    /// </summary>
    UIElement PluginRow(PluginInfo p)
    {
        var m = Model;
        var stack = new StackPanel { Spacing = 2 };
        var title = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = p.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        if (p.Version.Length > 0)
            title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"  {p.Version}", FontSize = 12, Foreground = Kit.Secondary });
        stack.Children.Add(title);
        if (p.Description.Length > 0)
            stack.Children.Add(Kit.Also(Kit.Text(p.Description, 12, secondary: true),
                t => t.MaxLines = Taltedex.Core.Settings.DensitySizes.DescriptionLines(ThemeService.State.Compact)));
        // Each server's Words, when present, is listed as a caution line.
        foreach (var w in p.Servers.Select(s => s.Words).OfType<string>())
            stack.Children.Add(Kit.Text(w, 12, color: Kit.Caution));
        // Warnings are looked up by plugin name; a missing entry yields none. Each one passes
        // through McpEntryMask.Phone.Text before it is shown.
        foreach (var w in m.PluginWarnings.GetValueOrDefault(p.Name) ?? System.Array.Empty<string>())
            stack.Children.Add(Kit.Text(Taltedex.Core.Capabilities.McpEntryMask.Phone.Text(w), 12, color: Kit.Caution));
        if (p.UpdateAvailable)
            stack.Children.Add(Kit.Text("Update available", 12, color: Kit.Accent));
        // A plugin without a Key cannot be switched from here. This line says so, and no switch is
        // added below.
        if (p.Key == null)
            stack.Children.Add(Kit.Text($"Update Taltedex on {HostWord.UpdateTarget} to turn this plugin on or off here.", 12, secondary: true));
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(stack);
        var chevron = Kit.Glyph("\uE76C", 12, Kit.Tertiary);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        var open = new global::Microsoft.UI.Xaml.Controls.Button
        {
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0), Padding = new Thickness(14, 9, 8, 9)
        };
        AutomationProperties.SetName(open, p.Title);
        open.Click += (_, _) => Push(new PluginScreen(m, p));
        var host = new Grid();
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        host.Children.Add(open);
        // The switch needs both a Key and an editable bot. It is disabled while this plugin's name
        // is in PluginBusy.
        if (p.Key != null && !m.ReadOnly)
        {
            var toggle = Kit.Switch(p.Enabled, p.Title, on => m.SetPlugin(p, on),
                enabled: !m.PluginBusy.Contains(p.Name));
            toggle.VerticalAlignment = VerticalAlignment.Center;
            toggle.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(toggle, 1);
            host.Children.Add(toggle);
        }
        return host;
    }

    void FindPlugins(StackPanel page)
    {
        var m = Model;
        var catalog = CapabilitiesServices.PluginCatalog;
        var q = m.Trimmed;
        // Catalog loaded: without a search, up to five picks from the available entries plus a
        // marketplace row with the full count; with a search, the best eight results and a See All
        // row when there are more.
        if (catalog.Entries is { } all)
        {
            if (q.Length == 0)
            {
                var rows = PluginCatalogEntry.Picks(m.PluginCatalogAvailable, 5)
                    .Select(e => PluginCatalogRow(m, e, this)).ToList();
                rows.Add(Kit.BrowseRow("Open the Marketplace", all.Count,
                    () => Push(new MarketplaceScreen(m, MarketplaceKind.Plugins)),
                    $"Open the Marketplace, {all.Count} plugins"));
                page.Children.Add(Kit.Section("Find Plugins", rows,
                    "Popular plugins from the Taltedex Marketplace. Quavavan reviews every one before it is listed."));
                return;
            }
            var matches = PluginCatalogEntry.Search(all, q);
            var results = new List<UIElement>();
            if (matches.Count == 0) results.Add(Kit.Plain($"No plugin in the Taltedex catalog matches “{q}”."));
            results.AddRange(matches.Take(8).Select(e => PluginCatalogRow(m, e, this)));
            if (matches.Count > 8)
                results.Add(Kit.BrowseRow("See All Results", matches.Count,
                    () => Push(new MarketplaceScreen(m, MarketplaceKind.Plugins, q))));
            page.Children.Add(Kit.Section("Taltedex Marketplace", results));
        }
        else if (catalog.Error is { } error)
            page.Children.Add(Kit.Section("Find Plugins", new UIElement[]
            {
                Kit.Plain(error, secondary: true),
                Kit.Pad(Kit.Button("Try Again", async () => { await catalog.LoadAsync(force: true); Render(); }), 9)
            }));
        else if (q.Length == 0)
            page.Children.Add(Kit.Skeletons(3, "Find Plugins"));
    }

    public static UIElement PluginCatalogRow(CapabilitiesModel m, PluginCatalogEntry e, Screen from)
    {
        // Trailing text: Installed when the model finds a matching installed plugin; otherwise the
        // compact star count if one is known; otherwise nothing.
        var installed = m.InstalledPlugin(e) != null;
        // Tier, maintainer and summary are joined with a middle dot. A null tier counts as empty,
        // and empty parts are skipped.
        var footer = string.Join(" · ", new[] { e.TierWord ?? "", e.Maintainer, e.Summary }.Where(s => s.Length > 0));
        UIElement trailing = installed
            ? Kit.Text("Installed", 13, wrap: false, color: Kit.Success)
            : e.Stars is int s
                ? Kit.Text("★ " + Toolset.Compact(s), 12, secondary: true, wrap: false)
                : null!;
        return Kit.Row(e.Title, footer, null, trailing,
            () => from.Push(new PluginCatalogEntryScreen(m, e)), true,
            subtitleLines: Taltedex.Core.Settings.DensitySizes.DescriptionLines(ThemeService.State.Compact));
    }
}
