/*
 * Hosts the capabilities area as a stack of screens: every visit builds a fresh hub, puts it alone
 * in a StackHost and, if a tab was requested, pushes that tab's list screen above it. The hub
 * draws one row per capability tab, an app-connections row when no bot is locked and the pages
 * that plugins offer. It subscribes to issue, update and plugin-page change events in Shown and
 * removes them in Hidden, so it redraws only while it is the visible screen. BotRow builds the
 * shared row that shows which bot a screen is for and calls back with a newly chosen profile name.
 */
using IxdaZo.Controls;
using IxdaZo.Features.ConnectApps;
using IxdaZo.Shell;
using Taltedex.Core.Capabilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using H = Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

// Manage Capabilities: a stack of screens rooted at the hub. The navigation
// argument may name a bot, lock the page to it, and open one tab directly.
public sealed partial class CapabilitiesPage : Page
{
    /// <summary>
    /// _host holds the screen stack and is the page's whole content, set once in the constructor.
    /// </summary>
    private readonly StackHost _host = new();

    public CapabilitiesPage()
    {
        Content = _host;
        // Disabled caching gives each navigation a new page instance, so no stack survives from an
        // earlier visit.
        NavigationCacheMode = NavigationCacheMode.Disabled;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // A parameter that is not PlaceArgs, or whose Argument is not a CapabilitiesTarget, gives
        // null: an unlocked hub with no profile named.
        var target = (e.Parameter as PlaceArgs)?.Argument as CapabilitiesTarget;

        // Every visit starts again at the hub, for the bot the target names.
        var root = new HubScreen(target?.Profile, target?.BotLocked ?? false);
        // Reset leaves the hub as the only screen, so the tab opened next is pushed above it.
        _host.Reset(root);

        if (target?.Tab is { } tab)
            root.Open(tab, target.Focus);
    }

    // The screen on top stops listening once the page is left.
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _host.Top?.Hidden();
    }
}

// The Hub. One row per capabilities tab, then Connect Apps (Composio) when no
// bot is locked, then the pages that installed plugins offer.
internal sealed class HubScreen : Screen
{
    /// <summary>
    /// May be null when no bot was named; Title then falls back to "default".
    /// </summary>
    private readonly string? _profile;
    private readonly bool _botLocked;

    public HubScreen(string? profile, bool botLocked)
    {
        _profile = profile;
        _botLocked = botLocked;
    }

    /// <summary>
    /// For example, locked with a null profile, the title is BotName("default") followed by "’s
    /// Capabilities".
    /// </summary>
    public override string Title =>
        _botLocked ? $"{CapabilitiesServices.BotName(_profile ?? "default")}’s Capabilities" : "Capabilities";

    // Redraws when server issues, plugin updates or plugin pages change.
    public override void Shown()
    {
        // The same method is added here and removed in Hidden, so each -= takes off exactly what
        // Shown put on.
        CapabilitiesServices.Issues.Changed += Redraw;
        PluginUpdateReminder.Changed += Redraw;
        PluginPagesService.Changed += Redraw;
        // Registration and the refresh run after subscribing, so a Changed event raised while they
        // run already triggers a redraw.
        PluginPagesService.Register();
        ConnectAppsFeature.Register();
        PluginPagesService.Refresh(true);
    }

    public override void Hidden()
    {
        CapabilitiesServices.Issues.Changed -= Redraw;
        PluginUpdateReminder.Changed -= Redraw;
        PluginPagesService.Changed -= Redraw;
    }

    /// <summary>
    /// One named method is used for both += and -=; a new lambda each time would never be removed.
    /// </summary>
    private void Redraw() => Render();

    public static string GlyphOf(H.CapabilitiesTab tab) => tab switch
    {
        H.CapabilitiesTab.Skills     => "\uE945", // Lightning bolt
        H.CapabilitiesTab.Tools      => "\uE90F", // Repair
        H.CapabilitiesTab.Connectors => "\uE71B", // Link
        _                            => "\uEA86"  // Puzzle
    };

    /// <summary>
    /// Pushes a ListScreen for the tab, carrying the lock and the focus value through unchanged.
    /// </summary>
    public void Open(H.CapabilitiesTab tab, string? focus = null)
    {
        var issues = CapabilitiesServices.Issues;

        // With no bot locked, MCP opens on the first server that has an issue,
        // under the bot that server belongs to.
        if (tab == H.CapabilitiesTab.Connectors && !_botLocked && focus is null &&
            issues.Issues.FirstOrDefault() is { } only)
        {
            // Only the first issue in list order is used: with failing servers on bots A and B, in
            // that order, A's server opens under A's profile.
            Push(new ListScreen(tab, only.Profile, _botLocked, only.Name));
            return;
        }

        // Otherwise the list opens for the hub's own profile, which may be null.
        Push(new ListScreen(tab, _profile, _botLocked, focus));
    }

    public override void Build(StackPanel page)
    {
        var issues = CapabilitiesServices.Issues;

        // MCP shows its issue text, Plugins its update badge.
        var tabs = H.CapabilitiesTabs.All.Select(tab =>
        {
            // trailing is null for tabs with nothing to report, and also for MCP or Plugins when
            // their text is null.
            UIElement? trailing = tab switch
            {
                H.CapabilitiesTab.Connectors     when issues.RowText is { } r => Kit.Text(r, 14, false, false, false, Kit.Critical),
                H.CapabilitiesTab.Plugins when PluginUpdateReminder.BadgeLabel is { } r => Kit.Text(r, 14, false, false, false, Kit.Accent),
                _ => null
            };

            var row = Kit.Row(H.CapabilitiesTabs.Title(tab), null, Kit.Tile(GlyphOf(tab)),
                trailing: trailing,
                click: () => Open(tab));

            // The fuller summary goes into accessibility help text, apart from the shorter visible
            // RowText.
            if (tab == H.CapabilitiesTab.Connectors && issues.Summary is { } summary)
                AutomationProperties.SetHelpText(row, summary);

            if (tab == H.CapabilitiesTab.Plugins && PluginUpdateReminder.Spoken is { } spoken)
                AutomationProperties.SetHelpText(row, spoken);

            // The id comes from the tab's Id, not its visible title, so it stays the same if the
            // title text changes.
            AutomationProperties.SetAutomationId(row, $"capabilities.row.{H.CapabilitiesTabs.Id(tab)}");
            return row;
        });

        page.Children.Add(Kit.Section(null, tabs,
            "Each bot has its own. Choose the bot at the top of each page."));

        // Composio is shared by bots, so it is left out when one bot is locked.
        if (!_botLocked)
        {
            var apps = Kit.Row("Connect Apps", "Composio",
                Kit.Tile("\uE703"), click: () =>
                {
                    // Register runs again just before the connect-apps route is opened, so this
                    // click works whether or not Shown has already run.
                    ConnectAppsFeature.Register();
                    Navigator.Open("connect-apps", null);
                });
            AutomationProperties.SetAutomationId(apps, "capabilities.row.composio");
            page.Children.Add(Kit.Section(null, [apps], "Apps through your own Composio API key, shared by the bots you choose."));
        }

        // Listed returns each plugin page together with the profiles that offer it.
        var entries = PluginPagesService.Listed();

        // A locked bot sees only the plugin pages its own profile offers.
        if (_botLocked && !string.IsNullOrEmpty(_profile))
            entries = [.. entries.Where(item => item.Profiles.Contains(_profile))];

        if (entries.Count > 0)
        {
            // Which bots a page belongs to only matters when there are several.
            var manyBots = !_botLocked && CapabilitiesServices.Bots().Count > 1;

            var rows = entries.Select(item =>
            {
                UIElement? trailing = manyBots
                    ? Kit.Text(item.Profiles.Count == 1 ? CapabilitiesServices.BotName(item.Profiles[0]) : $"{item.Profiles.Count} Bots", 13, secondary: true)
                    : null;

                var row = Kit.Row(item.Page.Label, null, PluginPageTile(item.Page.Glyph),
                    trailing: trailing,
                    click: () =>
                    {
                        PluginPagesService.Register();
                        // A locked hub opens the page directly for its own bot; otherwise the
                        // plugin-page route gets the page alone, with no profile.
                        if (_botLocked && !string.IsNullOrEmpty(_profile))
                            PluginPagesService.Open(item.Page, _profile);
                        else
                            Navigator.Open("plugin-page", item.Page);
                    });

                AutomationProperties.SetAutomationId(row, $"capabilities.row.plugin-page.{item.Page.Name}");
                return row;
            });

            page.Children.Add(Kit.Section("Plugin Pages", rows));
        }
    }

    // Plugin pages all share one teal tile with a white glyph.
    private static UIElement PluginPageTile(string glyph)
    {
        const uint FallbackArgb = 0x00C7BE; // #00C7BE

        // The 24-bit RGB value is split into red, green and blue bytes by shifting and masking,
        // and alpha is fixed at 255 for full opacity.
        var c = Windows.UI.Color.FromArgb(255,
            (byte)((FallbackArgb >> 16) & 0xFF), (byte)((FallbackArgb >> 8) & 0xFF),
            (byte)(FallbackArgb & 0xFF));

        return new Border
        {
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(c),
            Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 13,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }
}

// The row that shows which bot a screen is for and, unless locked, lets the
// user pick another one.
internal static class BotRow
{
    /// <summary>
    /// profile is the bot the screen shows now; pick receives a profile name only when the user
    /// chooses a different bot.
    /// </summary>
    public static UIElement Make(string profile, bool locked, Action<string> pick)
    {
        var bots = CapabilitiesServices.Bots();

        // A bot that is not in the list still gets a head, by its name.
        var bot = bots.FirstOrDefault(b => b.Name == profile);
        BotHead head = new() { Width = 24, Height = 24 };
        if (bot is not null)
            head.Bot = bot;
        else
            head.DisplayName = CapabilitiesServices.BotName(profile);

        UIElement choice;

        // When locked, or when no bots are known, the name is shown as plain text and pick is
        // never called.
        if (locked || bots.Count == 0)
        {
            choice = Kit.Text(CapabilitiesServices.BotName(profile), 14, secondary: true);
        }
        else
        {
            var box = new ComboBox { MinWidth = 160 };
            // names runs in step with the box items, so index i of names is the profile for item
            // i; that is why a missing profile goes in at index 0 of both.
            var names = bots.Select(b => b.Name).ToList();

            // Usually the screen opened for a bot that has since gone away.
            if (!names.Contains(profile))
            {
                names.Insert(0, profile);
                box.Items.Add(CapabilitiesServices.BotName(profile));
            }

            foreach (var b in bots)
                box.Items.Add(b.DisplayName);

            // profile is always in names by this point, so the starting selection is never -1.
            box.SelectedIndex = names.IndexOf(profile);
            AutomationProperties.SetName(box, "Bot");

            box.SelectionChanged += (_, _) =>
            {
                // A cleared selection (-1) and choosing the current bot again are both ignored.
                if (box.SelectedIndex >= 0 && names[box.SelectedIndex] != profile)
                    pick(names[box.SelectedIndex]);
            };

            choice = box;
        }

        return Kit.Section(null, [Kit.Row("Bot", null, head, choice, null, false)]);
    }
}
