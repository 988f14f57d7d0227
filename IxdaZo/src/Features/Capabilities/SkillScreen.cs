/*
 * Shows one skill for the bot that the model had when the screen opened: an on/off switch, the
 * skill's text loaded through the API, and an uninstall button for skills that came from the hub.
 * Loading starts the first time the screen is shown and redraws both before and after the request,
 * and model changes redraw it while it is visible. The switch and uninstall go through the shared
 * model, whose Toggling, Running and ReadOnly state decide what can be used.
 */
using IxdaZo.Controls;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using H = Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

// One skill (skill detail). Its toggle turns the skill on or off for the bot.
// SkillInfo is a snapshot: while the right bot is showing, "is it on" is read
// off the model's current list instead.
//
// The body is the skill's file, with its front matter separated off.
internal sealed class SkillScreen : Screen
{
    private readonly CapabilitiesModel _model;
    private readonly SkillInfo _skill;
    private readonly string _profile;

    private string? _content;
    private string? _error;

    public SkillScreen(CapabilitiesModel model, SkillInfo skill)
    {
        _model = model;
        _skill = skill;
        // The profile is captured once, so if the model later moves to another bot, this screen
        // still loads text for the first bot and hides its switch.
        _profile = _model.Profile;
    }

    public override string Title => DisplayName.Title(_skill.Name);

    /// <summary>
    /// Null when the model has moved to another bot, or when its Skills list is null or lacks this
    /// skill; the switch and uninstall button are then both hidden.
    /// </summary>
    private SkillInfo? Skill =>
        _model.Profile == _profile
            ? _model.Skills?.FirstOrDefault(s => s.Name == _skill.Name)
            : null;

    public override void Shown()
    {
        _model.Changed += Render;
        // Loaded content is kept when the screen is shown again, while a failed load leaves it
        // null, so showing the screen again retries.
        if (_content is null) Load();
    }

    public override void Hidden() => _model.Changed -= Render;

    private async void Load()
    {
        var api = _model.Api;
        // With no API nothing is requested and the screen keeps its state, which is the loading
        // indicator on a first visit.
        if (api is null) return;

        // Clearing the error first makes a retry show the busy indicator instead of the old
        // message.
        _error = null;
        Render();

        try
        {
            var content = await api.SkillContentAsync(_skill.Name, _profile);
            _content = StripFrontMatter(content);
        }
        catch (Exception e)
        {
            _error = CapabilitiesWords.Detail(e);
        }

        Render();
    }

    // The document leads with its own metadata between two fences. The detail
    // is the text to read, not the file it was read out of.
    public static string StripFrontMatter(string text)
    {
        var lines = text.Split('\n');
        // Splitting on '\n' leaves '\r' at the end of Windows-style lines, and Trim absorbs it
        // here and in the search for the closing fence.
        if (lines.Length == 0 || lines[0].Trim() != "---") return text;

        var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
        return close < 0
            ? text
            : string.Join("\n", lines.Skip(close + 1)).Trim();
    }

    public override void Build(StackPanel page)
    {
        if (Skill is { } skill)
        {
            page.Children.Add(Kit.Section(null, [
                Kit.SwitchRow("Turned On", skill.Enabled,
                    on => _model.SetSkill(skill, on),
                    enabled: !_model.Toggling.Contains(skill.Name) && !_model.ReadOnly)
            ]));
        }

        UIElement body;
        if (_content is { } content)
        {
            var panel = new StackPanel { Spacing = 6 };
            MarkdownRenderer.Render(content, panel);
            body = Kit.Pad(panel);
        }
        else if (_error is { } error)
        {
            body = Kit.Pad(new StackPanel { Spacing = 8, Children =
            {
                Kit.Text("Couldn’t load this skill", 15, bold: true, wrap: true),
                Kit.Text(error, 13, secondary: true, wrap: true),
                Kit.Also(Kit.Button("Try Again", Load), b => b.HorizontalAlignment = HorizontalAlignment.Left)
            }});
        }
        else
        {
            body = Kit.Busy("Loading skill…");
        }

        page.Children.Add(Kit.Section(null, [body]));

        if (Skill is { Provenance: "hub" } && !_model.ReadOnly)
        {
            // While the model is uninstalling this skill, a busy indicator replaces the button.
            UIElement control = _model.Running.Contains(_skill.Name)
                ? Kit.Busy("Uninstalling…")
                : Kit.Pad(Kit.Also(Kit.Button("Uninstall", Uninstall), b => b.Foreground = Kit.Critical), 9);

            page.Children.Add(control);
        }
    }

    private async void Uninstall()
    {
        if (!await Kit.Confirm(Root, $"Uninstall {DisplayName.Title(_skill.Name)}?", "",
                action: "Uninstall", destructive: true))
            return;

        // Pops only when the uninstall succeeds and this screen is still on top, so a screen
        // pushed in the meantime is not popped in its place.
        if (await _model.Uninstall(_skill.Name) && Host.Top == this)
            Pop(); // it is gone now; this page has nowhere left to live
    }
}
