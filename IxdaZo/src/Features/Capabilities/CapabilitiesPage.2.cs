/*
 * Shows a capabilities hub for one bot and lets the user open a tab's list, or view, toggle and
 * uninstall a single skill. Each navigation builds a new HubScreen from the navigation parameter,
 * resets the StackHost to it, then may push the requested tab on top. Screens subscribe to change
 * events in Shown and unsubscribe in Hidden, and leaving the page calls Hidden on the top screen.
 * SkillScreen fetches its markdown once per instance through the model's Api for the bot it was
 * opened for. BotRow builds either a plain bot name or a picker that reports a different choice.
 */
using System;
using System.Linq;
using Taltedex.Core.Capabilities;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// Hosts the capabilities hub and opens the tab the navigation asked for.
/// </summary>
public sealed partial class CapabilitiesPage : Page
{
    private readonly StackHost _host = new();

    public CapabilitiesPage()
    {
        Content = _host;
        // Disabled caching means the page does not reuse a cached instance, so each visit runs the
        // constructor and OnNavigatedTo with a fresh hub.
        NavigationCacheMode = NavigationCacheMode.Disabled;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // If the parameter is not PlaceArgs or its argument is not a CapabilitiesTarget, target is
        // null: the hub gets a null profile, is unlocked, and no tab opens.
        var target = (e.Parameter as PlaceArgs)?.Argument as CapabilitiesTarget;
        var hub = new HubScreen(target?.Profile, target?.BotLocked ?? false);
        _host.Reset(hub);
        // The tab opens only after Reset, so its list is pushed above the new hub.
        if (target?.Tab is { } tab) hub.Open(tab, target.Focus);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Only the top screen is told, which lets it detach its change handler.
        _host.Top?.Hidden();
    }
}

/// <summary>One skill: its description, a toggle, and Uninstall.</summary>
internal sealed class SkillScreen : Screen
{
    private readonly CapabilitiesModel _m;
    private readonly SkillInfo _skill;
    private string? _content;
    private string? _error;

    /// <summary>The bot this screen was opened for.</summary>
    private readonly string _profile;

    public SkillScreen(CapabilitiesModel model, SkillInfo skill)
    {
        _m = model;
        _skill = skill;
        // The profile is captured once, so a later change of the model's bot makes Skill return
        // null and hides the toggle and Uninstall.
        _profile = _m.Profile;
    }

    public override string Title => DisplayName.Title(_skill.Name);
    private SkillInfo? Skill
    {
        get
        {
            if (_m.Profile != _profile) return null;        // another bot's
            var skills = _m.Skills;
            return skills?.FirstOrDefault(s => s.Name == _skill.Name);
        }
    }

    public override void Shown()
    {
        _m.Changed += Render;
        // Content loads once per screen. After a failure _content stays null, so showing the
        // screen again retries.
        if (_content == null) Load();
    }

    public override void Hidden() => _m.Changed -= Render;

    /// <summary>
    /// Fetches the skill's own markdown for the bot this screen was opened for.
    /// </summary>
    private async void Load()
    {
        // Without an Api nothing is fetched, and Build keeps showing the spinner.
        if (_m.Api is not { } api) return;
        // Clearing the error and rendering first swaps a failure message for the spinner while Try
        // Again runs.
        _error = null;
        Render();
        try
        {
            // The captured _profile is used, not the model's current one.
            var text = await api.SkillContentAsync(_skill.Name, _profile);
            _content = StripFrontMatter(text);
        }
        catch (Exception e)
        {
            _error = e.Detail();
        }
        Render();
    }

    /// <summary>Cut the leading <c>--- … ---</c> YAML block before rendering.</summary>
    public static string StripFrontMatter(string text)
    {
        // Example: "---\nname: x\n---\n# Hi" splits into four lines, the closing marker is at
        // index 2, and "# Hi" is returned. Without a closing marker the text comes back unchanged.
        var lines = text.Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---") return text;
        var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
        if (close < 0) return text;
        return string.Join("\n", lines.Skip(close + 1)).Trim();
    }

    public override void Build(StackPanel page)
    {
        var s = Skill;
        if (s is not null)
        {
            // The switch is disabled while a toggle for this skill name is pending or the model is
            // read-only.
            page.Children.Add(Kit.Section(null,
                [Kit.SwitchRow("Turned On", s.Enabled, on => _m.SetSkill(s, on),
                    !_m.Toggling.Contains(s.Name) && !_m.ReadOnly)]));
        }

        UIElement body;
        // Loaded content takes precedence over an error, and either one over the spinner.
        if (_content is not null)
        {
            var panel = new StackPanel { Spacing = 6 };
            Controls.MarkdownRenderer.Render(_content, panel);
            body = Kit.Pad(panel);
        }
        else if (_error is not null)
        {
            body = Kit.Pad(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Kit.Text("Couldn’t load this skill", 15, false, true, true),
                    Kit.Text(_error, 13, true, false, true),
                    Kit.Also(Kit.Button("Try Again", Load), b => b.HorizontalAlignment = HorizontalAlignment.Left),
                },
            });
        }
        else
        {
            body = Kit.Busy("Loading skill…");
        }
        page.Children.Add(Kit.Section(null, [body]));

        // Only what the server reports as from its hub.
        if (Skill?.Provenance == "hub" && !_m.ReadOnly)
        {
            // While the model lists this name as running, a spinner replaces the button.
            var uninstall = _m.Running.Contains(_skill.Name)
                ? (UIElement)Kit.Busy("Uninstalling…")
                : Kit.Pad(Kit.Also(Kit.Button("Uninstall", Uninstall), b => b.Foreground = Kit.Critical),
                    9);
            page.Children.Add(uninstall);
        }
    }

    private async void Uninstall()
    {
        if (!await Kit.Confirm(Root, $"Uninstall {DisplayName.Title(_skill.Name)}?", null, "Uninstall", danger: true))
            return;
        // Pop happens only on success and only if this screen is still on top, so a screen pushed
        // since is not removed.
        if (await _m.Uninstall(_skill.Name) && Host.Top == this) Pop();
    }
}

/// <summary>
/// The bot a capabilities page works on: just its name when locked or when no
/// bots are known, otherwise a picker of the known bots.
/// </summary>
internal static class BotRow
{
    public static UIElement Make(string? profile, bool locked, Action<string> pick)
    {
        var bots = CapabilitiesServices.Bots();
        var bot = bots.FirstOrDefault(b => b.Name == profile);
        var head = new Controls.BotHead { Width = 24, Height = 24 };
        // A known bot supplies its own head. Otherwise only a display name is set.
        if (bot is not null) head.Bot = bot; else head.DisplayName = CapabilitiesServices.BotName(profile);
        UIElement field;
        if (locked || bots.Count == 0)
            field = Kit.Text(CapabilitiesServices.BotName(profile), 14, true);
        else
        {
            var box = new ComboBox { MinWidth = 160 };
            var names = bots.Select(b => b.Name).ToList();
            // An unknown profile is put first in both names and items so indexes stay aligned.
            // With bots A, B and profile c, names is [c, A, B] and index 0 is selected.
            if (!names.Contains(profile))
            {
                names.Insert(0, profile);
                box.Items.Add(CapabilitiesServices.BotName(profile));
            }
            foreach (var b in bots) box.Items.Add(b.DisplayName);
            // The index is set before the handler is attached, so building the box never calls
            // pick.
            box.SelectedIndex = names.IndexOf(profile);
            AutomationProperties.SetName(box, "Bot");
            box.SelectionChanged += (_, _) =>
            {
                // Choosing the current profile again is ignored.
                if (box.SelectedIndex >= 0 && names[box.SelectedIndex] != profile) pick(names[box.SelectedIndex]);
            };
            field = box;
        }
        return Kit.Section(null, [Kit.Row("Bot", null, head, field)]);
    }
}

/// <summary>
/// The top of the capabilities hub: one row per tab, each opening its own list.
/// </summary>
internal sealed class HubScreen(string? profile, bool botLocked) : Screen
{
    /// <summary>
    /// The bot name appears only when locked, and a null profile is shown as "default".
    /// </summary>
    public override string Title => botLocked ? $"{CapabilitiesServices.BotName(profile ?? "default")}’s Capabilities" : "Capabilities";

    public override void Shown() => CapabilitiesServices.Issues.Changed += Redraw;
    public override void Hidden() => CapabilitiesServices.Issues.Changed -= Redraw;
    private void Redraw() => Render();

    public static string GlyphOf(CapabilitiesTab tab) => tab switch
    {
        CapabilitiesTab.Toolsets => "\uE945",
        CapabilitiesTab.Skills => "\uE90F",
        CapabilitiesTab.Servers => "\uE71B",
        _ => "\uEA86",
    };

    /// <summary>A tab, opening straight onto what is in it unless focus names a row.</summary>
    public void Open(CapabilitiesTab tab, string? focus = null)
    {
        var issues = CapabilitiesServices.Issues;
        // An unlocked Servers tab with no focus jumps to the bot of the first reported issue,
        // focused on that issue's name.
        if (tab == CapabilitiesTab.Servers && !botLocked && focus is null
            && issues.Issues.FirstOrDefault() is { } first)
            Push(new ListScreen(tab, first.Profile, botLocked, first.Name));   // a bot with something to fix
        else
            Push(new ListScreen(tab, profile, botLocked, focus));
    }

    public override void Build(StackPanel page)
    {
        var issues = CapabilitiesServices.Issues;
        var tabs = CapabilitiesTabs.All.Select(tab =>
        {
            UIElement? side = null;
            // Only the Servers row shows issue text, and only when issues supply any.
            if (tab == CapabilitiesTab.Servers) side = issues.RowText is { } text ? Kit.Text(text, 14, color: Kit.Critical) : null;
            var row = Kit.Row(CapabilitiesTabs.Title(tab), null, Kit.Tile(GlyphOf(tab), 28), side, () => Open(tab));
            // The whole row is one button, so the summary is read once, with the name.
            if (tab == CapabilitiesTab.Servers && issues.Summary is { } s) AutomationProperties.SetHelpText(row, s);
            // Each row gets a stable id built from its tab's id.
            AutomationProperties.SetAutomationId(row, "capabilities.row." + CapabilitiesTabs.Id(tab));
            return row;
        });
        page.Children.Add(Kit.Section(null, tabs, "Each bot has its own. Choose the bot at the top of each page."));
    }
}
