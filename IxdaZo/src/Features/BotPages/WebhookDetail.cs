/*
 * Shows one webhook read from the model by name. Build looks the route up again on every call and
 * shows a removed state when it is gone. Changes go through the model: SetEnabled for the switch,
 * CopyUrl for the URL, and AskDelete for removal. CanWrite and the model's Busy set decide which
 * controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Taltedex.Core.BotPages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// One webhook. Name, description and URL are settled when it is created,
/// so all of those stay read only here.
/// </summary>
internal sealed class WebhookDetail : Screen
{
    private readonly WebhooksModel Model;
    private readonly string Name;

    public WebhookDetail(WebhooksModel model, string name)
    {
        Model = model;
        Name = name;
    }

    public override string Title => Name;

    public override void Refresh() => Model.Reload();

    public override UIElement Build()
    {
        // Looked up on every Build, so a null route means the name is no longer among the model's
        // routes.
        WebhookRoute route = Model.Route(Name);
        if (route == null)
        {
            return Kit.State("\uE71B", "Webhook Removed",
                "This webhook is no longer on your gateway.");
        }
        ScrollViewer scroller = Kit.Column(out StackPanel column, 680d);

        // The switch is disabled when the model cannot write or when an operation for this name is
        // already in Busy.
        ToggleSwitch on = new()
        {
            IsOn = route.Enabled,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            IsEnabled = Model.CanWrite && !Model.Busy.Contains(Name),
        };
        AutomationProperties.SetName(on, "On");
        AutomationProperties.SetAutomationId(on, "webhooks.detail.on");
        on.Toggled += (_, _) =>
        {
            // Comparing with the route's stored state means a toggle that already matches the
            // route sends nothing; route is the snapshot taken by this Build.
            if (on.IsOn != route.Enabled) Model.SetEnabled(Name, on.IsOn);
        };
        column.Children.Add(Kit.Card(Kit.Row(Kit.Text("On"), on)));
        column.Children.Add(Kit.Footer(Model.CanWrite
            ? "A webhook that is off rejects incoming events."
            : "You can change this once your gateway is back.", null));

        column.Children.Add(Kit.SectionLabel("Webhook URL"));
        // With an empty URL the text reads "Not Known" and copy stays null, so no Copy button is
        // built.
        TextBlock url = Kit.Mono(route.Url.Length == 0 ? "Not Known" : route.Url, 12d);
        AutomationProperties.SetAutomationId(url, "webhooks.detail.url");
        Button copy = route.Url.Length == 0 ? null : Kit.Push(
            "Copy", () => Model.CopyUrl(route), false, false);
        if (copy != null)
        {
            AutomationProperties.SetName(copy, "Copy URL");
            AutomationProperties.SetAutomationId(copy, "webhooks.detail.copy");
        }
        column.Children.Add(Kit.Card(Kit.Row(url, copy)));

        column.Children.Add(new Border { Height = 16 });
        // Facts appear in a fixed order: events, delivery, then payload-only and skills when they
        // apply, then the secret, and the created time when there is one.
        List<UIElement> stats = new()
        {
            Kit.Fact("Events",
                route.EventList.Count == 0 ? "All Events"
                : string.Join(", ", route.EventList)),
            Kit.Fact("Deliver To", WebhookDeliver.Label(route.Deliver)),
        };
        if (route.DeliverOnly) stats.Add(Kit.Fact("Deliver Payload Only", "Yes"));
        if (route.SkillList.Count > 0)
        {
            stats.Add(Kit.Fact("Skills", string.Join(", ", route.SkillList)));
        }
        stats.Add(Kit.Fact("Secret", route.SecretSet ? "Set" : "Not Set"));
        // The time is converted to local time and formatted with the current culture as an
        // abbreviated month, day, year, hour, minute and AM/PM marker.
        if (route.CreatedAt is DateTimeOffset created)
        {
            // Only the date and time: the seconds are precision nobody uses.
            stats.Add(Kit.Fact("Created",
                created.ToLocalTime().ToString("MMM d, yyyy 'at' h:mm tt",
                    CultureInfo.CurrentCulture)));
        }
        column.Children.Add(Kit.Card(stats.ToArray()));

        if (route.Description.Length > 0)
        {
            column.Children.Add(Kit.SectionLabel("Description"));
            column.Children.Add(Kit.Card(
                Kit.Row(Kit.Text(route.Description, 14d))));
        }
        if (route.Prompt.Length > 0)
        {
            column.Children.Add(Kit.SectionLabel("Prompt"));
            TextBlock prompt = Kit.Text(route.Prompt, 14d);
            prompt.IsTextSelectionEnabled = true;
            column.Children.Add(Kit.Card(Kit.Row(prompt)));
        }
        column.Children.Add(new Border { Height = 20 });
        // Busy for this name turns the label into "Deleting…" and disables the button. The
        // callback passed to AskDelete returns the host to the model's screen.
        bool busy = Model.Busy.Contains(Name);
        Button delete = Kit.Push(busy ? "Deleting…" : "Delete Webhook", () =>
            Model.AskDelete(route, () => Host.PopTo(Model)),
            false, destructive: true);
        delete.IsEnabled = Model.CanWrite && !busy;
        AutomationProperties.SetAutomationId(delete, "webhooks.detail.delete");
        column.Children.Add(delete);
        return scroller;
    }
}
