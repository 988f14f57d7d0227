/*
 * Shows one managed app from the hosted catalog: a header, at most one action card, an enable
 * switch, its linked accounts and a filterable tool list. Each Build reads all app state afresh
 * from the shared model, so a slug that has left the catalog yields a short message instead of
 * failing. Shown and Hidden add and remove Render on the model's Changed event, so they must stay
 * paired or a hidden screen keeps redrawing. The tool list is fetched on the first Shown and again
 * on Refresh, and its result or error waits in fields that Build reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The slug is the only key used to find the app, and it stays fixed for the screen's life.
/// </summary>
internal sealed class ManagedAppScreen(CapabilitiesModel model, string slug) : Screen
{
    private CapabilitiesModel _m = model;
    private string _slug = slug;
    /// <summary>
    /// ReadTools replaces this only on success, so after a failed refresh the old list stays on
    /// screen and the error goes unseen, because Tools checks this field first.
    /// </summary>
    private ConnectorToolsResult? _tools;
    private string? _toolsError;
    /// <summary>
    /// Set before the await, so a second Shown during a read starts no other read. It stays false
    /// when the model had no managed data yet, so the next Shown tries again.
    /// </summary>
    private bool _toolsRead;
    /// <summary>
    /// Kept in a field because every Render rebuilds the search box and seeds it with this text.
    /// </summary>
    private string _search = "";

    /// <summary>
    /// Falls back to a title made from the slug once the app is gone from the catalog.
    /// </summary>
    public override string Title => App?.Name ?? ManagedWire.Title(_slug);
    private ManagedApp? App => _m.Managed?.App(_slug);

    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        // Reloads the model and forces a fresh tool read. The task is discarded, but ReadTools
        // catches its own errors.
        yield return Kit.Item("Refresh", "\uE72C", () => { _m.ReloadManaged(); _ = ReadTools(true); });
        // The pattern captures the app when the menu is built, so Disconnect acts on that
        // instance.
        if (App is { Connected: true } managedApp && !_m.ReadOnly)
        {
            yield return Kit.Item("Disconnect…", "\uE8D8", () => Disconnect(managedApp));
        }
    }

    public override void Shown()
    {
        _m.Changed += Render;
        if (!_toolsRead)
        {
            _ = ReadTools(false);
        }
    }

    public override void Hidden() => _m.Changed -= Render;

    /// <summary>
    /// Does nothing while the model has no managed data. Otherwise it fetches the list for this
    /// slug and profile, with refresh asking for a fresh read.
    /// </summary>
    private async Task ReadTools(bool refresh)
    {
        var managed = _m.Managed;
        if (managed is null)
        {
            return;
        }
        _toolsRead = true;
        try
        {
            _tools = await managed.Api.ToolsAsync(_slug, refresh, managed.Profile);
            _toolsError = null;
        }
        catch (Exception e)
        {
            // The text passed to Words is the fallback sentence used when the failure carries none
            // of its own.
            _toolsError = ConnectorFailure.From(e).Words("Tool list unavailable.");
        }
        // Runs after success and failure alike, so the busy row is always replaced.
        Render();
    }

    /// <summary>
    /// Asks for confirmation, then removes every linked account one after another. Nothing is
    /// removed if the dialog is declined.
    /// </summary>
    private async void Disconnect(ManagedApp app)
    {
        if (!await Kit.Confirm(Root, $"Disconnect {app.Name}?", "Taltedex stops acting as this account. You can connect again at any time.", "Disconnect", destructive: true))
        {
            return;
        }
        // Loops over a copy, so the set of accounts stays fixed across the awaits.
        foreach (var account in app.Accounts.ToList())
        {
            await _m.ManagedRemove(account);
        }
    }

    public override void Build(StackPanel page)
    {
        if (App is null)
        {
            page.Children.Add(Kit.Plain("This app is no longer in the catalog.", secondary: true));
            return;
        }
        // App looks the slug up on each read, so one captured instance keeps the rest of the build
        // consistent.
        var app = App;
        var waiting = _m.Managed?.Waiting(_slug) ?? false;
        page.Children.Add(Kit.Header(app.Name,
            Kit.Logo(app.LogoUrl, app.Name),
            (waiting ? "Connecting" : app.StateWord, app.Tone(waiting)),
            "Managed by Quavavan",
            app.Description));

        // At most one of the next three cards is shown, in this order: waiting for the browser, a
        // failed or expired sign-in, then the app's own verb button.
        var connect = _m.Managed?.OperationFor(_slug);
        var starting = _m.ManagedBusy.Contains(_slug);
        var cards = new List<UIElement>();
        if (waiting && connect is not null)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(Kit.Text("Finish the sign-in in your browser.", 14));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A reopen button appears only when the operation still carries a link.
            if (connect.Link is { } linkAgain)
            {
                row.Children.Add(Kit.Button("Open the Link Again", () => _m.OpenManagedLink(linkAgain, _slug)));
            }
            row.Children.Add(Kit.Button("Stop Waiting", () => _m.ManagedStopWaiting(_slug)));
            panel.Children.Add(row);
            cards.Add(Kit.Pad(panel));
        }
        else if (connect?.Target(_slug) is { State: ConnectionTargetState.Failed or ConnectionTargetState.Expired } target
                 && connect.Settled
                 // Once the connector says the app is active, a stale sentence
                 // must not stand above the switch and say the opposite.
                 && app.State != ManagedState.Connected)
        {
            // Reached only when this slug's target failed or expired, the operation has settled,
            // and the app is not Active.
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Kit.Text(
                target.State == ConnectionTargetState.Expired ? "The sign-in link expired." : "The sign-in did not finish.",
                14, bold: true));
            // The connector's own words say what happened, so the screen must
            // show them rather than a sentence it made up. An empty detail
            // still says something: a failed connection still says that
            // nothing was connected.
            panel.Children.Add(Kit.Text(
                target.Detail.Length == 0
                    ? target.State switch
                    {
                        ConnectionTargetState.Failed => "Nothing was connected.",
                        _ => "Links stay open for a short while. Start again to get a new one.",
                    }
                    : target.Detail,
                13, secondary: true));
            // While the slug is in ManagedBusy the button reads "Starting…" and is disabled, so a
            // second connect cannot begin.
            panel.Children.Add(Kit.Also(
                Kit.Button(starting ? "Starting…" : "Try Again", () => _m.ManagedConnect(_slug), enabled: !starting),
                b => b.HorizontalAlignment = HorizontalAlignment.Left));
            cards.Add(Kit.Pad(panel));
        }
        else if (app.Verb is { } verb && !_m.ReadOnly && !waiting)
        {
            // Shown only when the app has a verb, the model is writable and no sign-in is pending.
            // The app's reason sits above the button.
            if (app.Reason is { } reason)
            {
                cards.Add(Kit.Plain(reason, secondary: true));
            }
            // The label becomes "Opening sign-in…" only for a Connect already starting. Any busy
            // verb disables the button.
            var button = new Button
            {
                Content = Kit.Text(starting && verb == ManagedVerb.Connect ? "Opening sign-in…" : ManagedApp.VerbTitle(verb), 14, bold: true),
                Style = Kit.Res<Style>("AccentButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = !starting,
            };
            button.Click += (_, _) =>
            {
                // Uses the verb captured at build time. Every model change rebuilds the button, so
                // it follows the current state.
                switch (verb)
                {
                    case ManagedVerb.StopWaiting:
                        _m.ManagedStopWaiting(_slug);
                        break;
                    case ManagedVerb.TurnBackOn:
                        _m.ManagedSetEnabled(_slug, true);
                        break;
                    default:
                        // Any other verb goes through ManagedConnect. The second argument is false
                        // for Connect and true otherwise, and the first account's ConnectionId is
                        // passed, or null when there are no accounts.
                        _m.ManagedConnect(_slug, verb != ManagedVerb.Connect, connectionId: app.Accounts.FirstOrDefault()?.ConnectionId);
                        break;
                }
            };
            cards.Add(Kit.Pad(button));
        }
        var policyFailure = _m.Managed?.PolicyFailure;
        // GetValueOrDefault gives null when this slug has no notice, and then no notice card is
        // added.
        var notice = _m.ManagedNotices.GetValueOrDefault(_slug);
        if (notice is not null)
        {
            cards.Add(Kit.Notice(notice, "\uE7BA", tint: Kit.Caution));
        }
        // The card section is added only when some card exists, so an idle app shows no empty
        // section.
        if (cards.Count > 0)
        {
            page.Children.Add(Kit.Section(null, cards));
        }
        // The switch also appears for an app paused by its owner that has no connection.
        if (app.Connected || app.State == ManagedState.Off)
        {
            // An organisation lock forces the switch to show off, whatever Enabled says.
            var on = app.Enabled && !app.OrgLocked;
            // The switch can be changed only on a writable model with no lock, no policy failure
            // and a known member revision, and never while this slug is starting.
            var lockedSwitch = !_m.ReadOnly && !app.OrgLocked && policyFailure is null && _m.Managed?.Policy.MemberRevision is not null;
            // Footer priority: organisation lock, then policy failure, then read-only, then the
            // default sentence.
            var footer = app.OrgLocked
                ? "Your organisation turned " + app.Name + " off."
                : policyFailure is { } failure ? failure.Words("Rules cannot be changed right now.")
                : _m.ReadOnly
                    ? "This gateway is read-only."
                    : $"Follows the Quavavan account {_m.BotName} is signed in with. Bots on the same account share it.";
            page.Children.Add(Kit.Section(null,
                [Kit.SwitchRow("Taltedex can use " + app.Name, on, v => _m.ManagedSetEnabled(_slug, v),
                    enabled: lockedSwitch && !starting)],
                footer: footer));
        }
        if (app.Accounts.Count > 0)
        {
            var rows = app.Accounts.Select(a =>
            {
                // Status words win. Otherwise the label shows only when it differs from the name,
                // so a label equal to the name is not repeated.
                string? accessory = a.StatusWords ?? (a.Label != a.Name ? a.Label : null);
                // Read-only models give rows with no remove button.
                UIElement? remove = _m.ReadOnly ? null : Kit.Also(
                    Kit.Button("Disconnect", async () =>
                    {
                        if (await Kit.Confirm(Root, AccountWords.RemoveTitle(app.Name, a.Name), "Taltedex stops acting as this account. Your other accounts stay connected.", "Remove", destructive: true))
                        {
                            await _m.ManagedRemove(a);
                        }
                    }),
                    button => button.Foreground = Kit.Critical);
                // Accounts that need reconnecting get the caution colour.
                return (UIElement)Kit.Row(a.Name, accessory, trailing: remove, subtitleColor: a.NeedsReconnect ? Kit.Caution : null);
            }).ToList();
            page.Children.Add(Kit.Section(app.Accounts.Count == 1 ? "Account" : "Accounts", rows));
        }
        Tools(page, app);
    }

    private void Tools(StackPanel page, ManagedApp app)
    {
        var panel = new List<UIElement>();
        // This section has three states: the list, the fetch error, or a busy row while no result
        // exists yet.
        if (_tools is { } result)
        {
            // A host replaces its children on every filter change; the
            // search box stays the same instance.
            var rowsHost = new StackPanel();
            var off = app.DisabledTools.ToHashSet();
            // Empty when the model has no managed data, and then no lock row appears and no tool
            // shows as locked.
            var locked = _m.Managed?.Policy.OrgLockedTools(_slug, result.Tools) ?? [];
            if (locked.Count > 0)
            {
                panel.Add(Kit.Row($"Your organisation turned {locked.Count} tool{(locked.Count == 1 ? "" : "s")} off.",
                    trailing: Kit.Button("Open the Connectors Admin", () => Kit.Open("https://portal.example/connectors"))));
            }
            // Only lists of more than eight tools get a search box. With eight, show still runs
            // with whatever _search holds.
            if (result.Tools.Count > 8)
            {
                var box = new Microsoft.UI.Xaml.Controls.TextBox
                {
                    PlaceholderText = $"Search {result.Tools.Count} tools",
                    Text = _search,
                };
                // Rebuilds only when the text really differs from _search, and only the rows host,
                // not the page.
                box.TextChanged += (_, _) =>
                {
                    if (_search != box.Text)
                    {
                        _search = box.Text;
                        show();
                    }
                };
                panel.Add(Kit.Pad(box, 8));
            }
            // show is a local function declared below. C# allows the call here, and it fills
            // rowsHost before the host joins the panel.
            show();
            panel.Add(rowsHost);

            void show()
            {
                rowsHost.Children.Clear();
                // Deprecated tools are always dropped. A trimmed empty filter keeps the rest, and
                // any other filter must appear in the name or the description, ignoring case, so "
                // mail " matches "Send Mail".
                var filter = _search.Trim();
                // Keep the list to the tools people use today.
                var tools = result.Tools.Where(t => !t.Deprecated && (filter.Length == 0 || t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))).ToList();
                if (tools.Count == 0)
                {
                    // "brings no tools" only when the fetched list is empty. Any other empty
                    // result reads as a filter miss.
                    rowsHost.Children.Add(Kit.Plain(result.Tools.Count == 0 ? app.Name + " brings no tools." : "No tool matches these filters.", secondary: true));
                }
                foreach (var tool in tools)
                {
                    // A colour alone leaves the word invisible on a screen
                    // that cannot show colour; the tooltip carries the long
                    // form for anyone who wants to know what "write" covers.
                    var chip = Kit.Text(ManagedToolWords.Facet(tool.Facet), 11, bold: true, wrap: false, color: tool.Facet == "destructive" ? Kit.Critical : Kit.Secondary);
                    ToolTipService.SetToolTip(chip, ManagedToolWords.FacetLong(tool.Facet));
                    var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    right.Children.Add(chip);
                    // "Off" marks a tool the user disabled or one the organisation locked.
                    if (off.Contains(tool.Slug) || locked.Contains(tool.Slug))
                    {
                        right.Children.Add(Kit.Text("Off", 13, secondary: true));
                    }
                    rowsHost.Children.Add(Kit.Row(tool.Name, tool.Description, trailing: right));
                }
            }
        }
        else if (_toolsError is { } failure)
        {
            panel.Add(Kit.Plain(failure, secondary: true));
        }
        else
        {
            panel.Add(Kit.Busy("Reading the tool list"));
        }
        // Footer priority: a connected app paused by its owner, then a stale list, then the
        // default sentence.
        var footer = app.State == ManagedState.Off && app.Connected
            ? "Turn " + app.Name + " on to change its tools."
            : _tools?.Stale == true ? "Sign in to read the latest tool list."
            : "Quavavan apps follow your account, not the bot.";
        // The heading changes with Connected, and the same list shows before and after connecting.
        page.Children.Add(Kit.Section(app.Connected ? "What Taltedex May Do with " + app.Name : "What Taltedex Could Do Once You Connect", panel, footer));
    }
}
