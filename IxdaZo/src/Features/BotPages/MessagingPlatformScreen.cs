/*
 * Builds the detail page for one messaging platform by looking it up by id in the shared model on
 * every build. The page stacks a status card, optional setup and restart prompts, an on/off
 * switch, key rows, an Advanced section, a connection test and the list of people allowed to
 * message the bot. Each control reads its state from the model (CanWrite, Busy, Tests, Pairing)
 * and sends actions back to it. The only state the screen keeps is whether Advanced is open, so
 * each build redraws everything else from current model data.
 */
using Taltedex.Core.BotPages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using System.Linq;
using Windows.System;

namespace IxdaZo.Features.BotPages;

/// <summary>One messaging app, opened from the app list.</summary>
sealed class MessagingPlatformScreen(MessagingModel model, string id) : Screen
{
    readonly MessagingModel _model = model;
    readonly string _id = id;

    /// <summary>
    /// If the model no longer has this platform, the title falls back to the raw id instead of
    /// showing nothing.
    /// </summary>
    public override string Title => _model.Platform(_id)?.Name ?? _id;

    public override void Refresh() => _model.Reload();

    public override UIElement Build()
    {
        // A null lookup means the gateway dropped this platform, so a single state panel replaces
        // the whole page.
        var p = _model.Platform(_id);
        if (p is null)
            return Kit.State("\uE8F2", "No Longer Listed",
                "Your gateway no longer lists this messaging app.");

        // Kit.Column hands back the scroll container to return and, through the out parameter, the
        // inner column that every section below is added to.
        var scroll = Kit.Column(out var col, 680);

        var head = new StackPanel { Spacing = 8 };
        if (p.Description.Length > 0)
            head.Children.Add(Kit.Text(p.Description, 13, Kit.Secondary));
        var status = Kit.StatusLine(p.Status.Text, MessagingModel.ToneBrush(p.Status.Kind),
            p.Status.Kind == MessagingStatus.Tone.Bad);
        AutomationProperties.SetAutomationId(status, "messaging.platform.status");
        head.Children.Add(status);
        col.Children.Add(Kit.Card(Kit.Row(head, minHeight: 44)));

        // The guided setup only appears for Telegram while it is not yet configured, and it is
        // disabled whenever the model cannot write.
        if (p.Id == "telegram" && !p.Configured)
        {
            col.Children.Add(new Border { Height = 16 });
            var setup = Kit.Push("Set Up with Telegram", () => TelegramSetupDialog.ShowAsync(_model),
                accent: true);
            setup.IsEnabled = _model.CanWrite;
            AutomationProperties.SetAutomationId(setup, "messaging.telegram.setup");
            col.Children.Add(setup);
            col.Children.Add(Kit.Footer(
                "Taltedex creates the bot and finds your Telegram user ID for you. You confirm it in Telegram."));
        }

        if (_model.ShowsRestartNotice)
        {
            col.Children.Add(new Border { Height = 16 });
            // The notice counts as done only when the last restart run finished with Ok true and
            // the model no longer flags a restart. A run that finished with Ok false keeps it not
            // done.
            var done = _model.Restart.Current is GatewayActionRun.Phase.Finished { Ok: true } && !_model.RestartNeeded;
            col.Children.Add(Kit.RestartNotice("Restart your gateway to use this change.", _model.Restart, _model.CanWrite,
                () => _ = _model.AskRestart(), done));
        }

        col.Children.Add(new Border { Height = 16 });
        // The switch is disabled while Busy holds "platform:<id>" for this platform, as well as
        // when the model cannot write.
        var on = new ToggleSwitch
        {
            IsOn = p.Enabled,
            OnContent = "", OffContent = "", MinWidth = 0,
            IsEnabled = _model.CanWrite && !_model.Busy.Contains($"platform:{p.Id}"),
        };
        AutomationProperties.SetName(on, "On");
        AutomationProperties.SetAutomationId(on, "messaging.platform.on");
        // IsOn is set before this handler is attached. Comparing with the p.Enabled snapshot means
        // SetEnabled is called only when the switch differs from the loaded state.
        on.Toggled += (_, _) =>
        {
            if (on.IsOn != p.Enabled) _model.SetEnabled(p.Id, on.IsOn);
        };
        col.Children.Add(Kit.Card(Kit.Row(Kit.Text("On", 14), on)));
        if (!_model.CanWrite)
            col.Children.Add(Kit.Footer("You can change this once your gateway is back."));

        col.Children.Add(Kit.SectionLabel("Keys"));
        var keys = new List<UIElement>();
        // With no vars at all, the user is told the switch is enough. With vars but no primary
        // keys, the user is pointed to Advanced. The key rows are then appended in every case.
        if (p.Vars.Count == 0)
            keys.Add(Kit.Row(Kit.Text(
                "Nothing to paste for this messaging app. Turn it on with the switch above.", 14, Kit.Secondary)));
        else if (p.Keys.Count == 0)
            keys.Add(Kit.Row(Kit.Text("Every key of this messaging app is under Advanced.",
                14, Kit.Secondary)));
        keys.AddRange(p.Keys.Select(k => KeyRow(k, p)));
        col.Children.Add(Kit.Card(keys.ToArray()));

        if (p.AdvancedKeys.Count > 0)
        {
            col.Children.Add(new Border { Height = 12 });
            var adv = new Expander
            {
                Header = "Advanced",
                IsExpanded = _advancedOpen,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            var stack = new StackPanel();
            foreach (var k in p.AdvancedKeys)
                stack.Children.Add(KeyRow(k, p));
            adv.Content = stack;
            // _advancedOpen lives on the screen instance, so the expander reopens in the same
            // state after a rebuild.
            adv.Expanding += (_, _) => _advancedOpen = true;
            adv.Collapsed += (_, _) => _advancedOpen = false;
            AutomationProperties.SetAutomationId(adv, "messaging.advanced");
            col.Children.Add(adv);
        }

        col.Children.Add(new Border { Height = 16 });
        // An entry in Tests with a null value means a test is in progress. A non-null value is the
        // last result, and no entry means the platform was never tested.
        var testing = _model.Tests.TryGetValue(p.Id, out var t) && t is null;
        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var test = Kit.Push(testing ? "Testing…" : "Test Connection", () => _model.Test(p.Id));
        // The test depends on Host.Online rather than CanWrite, and it is also blocked while one
        // is already running.
        test.IsEnabled = Host.Online && !testing;
        AutomationProperties.SetAutomationId(test, "messaging.test");
        testRow.Children.Add(test);
        if (testing)
            testRow.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        col.Children.Add(testRow);

        // Only a finished test (non-null t) shows a result line, coloured green for Ok and red
        // otherwise.
        if (t is { } result)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
            };
            panel.Children.Add(new FontIcon
            {
                Glyph = result.Ok ? "\uE930" : "\uEA39",
                FontSize = 14,
                Foreground = result.Ok ? Kit.Green : Kit.Red,
            });
            panel.Children.Add(Kit.Text(result.Message, 13, result.Ok ? Kit.Green : Kit.Red));
            AutomationProperties.SetAutomationId(panel, "messaging.test.result");
            col.Children.Add(panel);
        }

        People(col, p);

        if (p.Guide is { } guide)
        {
            col.Children.Add(new Border { Height = 16 });
            var link = new HyperlinkButton { Content = "Setup Guide", NavigateUri = guide };
            AutomationProperties.SetAutomationId(link, "messaging.guide");
            col.Children.Add(Kit.Card(Kit.Row(link)));
        }
        return scroll;
    }

    /// <summary>
    /// Lays the label and optional description in a star column, with the current value in an
    /// auto-sized column on the right. The whole row opens MessagingKeyScreen for this platform and
    /// key, and its accessible name joins label and value.
    /// </summary>
    UIElement KeyRow(MessagingEnvVar key, MessagingPlatform p)
    {
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(Kit.Text(key.Label, 14));
        if (key.Description.Length > 0) text.Children.Add(Kit.Text(key.Description, 12, Kit.Secondary));

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        var value = Kit.Text(key.Value, 13, Kit.Secondary, false, false);
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        var row = Kit.LinkRow(grid, () => Host.Push(new MessagingKeyScreen(_model, p.Id, key.Key)), true,
            $"{key.Label}, {key.Value}");
        AutomationProperties.SetAutomationId(row, $"messaging.key.{key.Key}");
        return row;
    }

    /// <summary>
    /// Remembers whether the Advanced expander was open, since Build recreates it each time.
    /// </summary>
    bool _advancedOpen;

    /// <summary>
    /// Lists pending requests before approved people for this platform, with a placeholder row when
    /// both lists are empty.
    /// </summary>
    void People(StackPanel col, MessagingPlatform p)
    {
        var waiting = _model.Pairing.PendingFor(p.Id);
        var approved = _model.Pairing.ApprovedFor(p.Id);
        col.Children.Add(Kit.SectionLabel("Who Can Message This Bot"));
        var rows = new List<UIElement>();
        if (waiting.Count == 0 && approved.Count == 0)
            rows.Add(Kit.Row(Kit.Text("No one has asked to message this bot here.",
                14, Kit.Secondary)));

        foreach (var person in waiting)
        {
            var who = new StackPanel { Spacing = 3 };
            who.Children.Add(Kit.Text(person.Name, 14));
            // OfType<string> drops a null Age, so the caption reads "Waiting" alone or, for
            // example, "Waiting · 2h".
            who.Children.Add(Kit.Text(string.Join(" · ", new[] { "Waiting", person.Age }.OfType<string>()), 12, Kit.Secondary));
            // Busy is keyed by person.Id, while automation ids use UserId.
            var busy = _model.Busy.Contains($"person:{person.Id}");
            var approve = Kit.Push(busy ? "Approving…" : "Approve", () => _model.Approve(person));
            approve.IsEnabled = _model.CanWrite && !busy;
            AutomationProperties.SetAutomationId(approve, $"messaging.approve.{person.UserId}");
            var row = Kit.Row(who, approve);
            AutomationProperties.SetAutomationId(row, $"messaging.waiting.{person.UserId}");
            rows.Add(row);
        }
        foreach (var person in approved)
        {
            var who = new StackPanel();
            who.Spacing = 3;
            who.Children.Add(Kit.Text(person.Name, 14));
            who.Children.Add(Kit.Text("Approved", 12, Kit.Secondary));
            // An approved person shows a progress ring while busy. Otherwise the row gets no
            // trailing element.
            var row = Kit.Row(who, _model.Busy.Contains($"person:{person.Id}")
                ? new ProgressRing { IsActive = true, Width = 16, Height = 16 }
                : null);
            AutomationProperties.SetAutomationId(row, $"messaging.approved.{person.UserId}");
            // The Remove menu is attached only when the model can write, and it asks the model to
            // confirm removal through AskRemove.
            if (_model.CanWrite)
            {
                var menu = new MenuFlyout();
                var remove = new MenuFlyoutItem { Text = "Remove", Icon = new FontIcon { Glyph = "\uE8F8" } };
                remove.Click += (_, _) => _model.AskRemove(person);
                menu.Items.Add(remove);
                row.ContextFlyout = menu;
            }
            rows.Add(row);
        }
        col.Children.Add(Kit.Card(rows.ToArray()));
        // The hint is shown only when there is at least one approved person and the context menu
        // exists.
        if (approved.Count > 0 && _model.CanWrite)
            col.Children.Add(Kit.Footer("Right‑click a person to remove them."));
    }
}
