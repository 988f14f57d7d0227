using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

// A connector and its tool rules. Refresh reads the live tool list and rereads the connector, so
// exclude rules and the switch show what is saved. Tool toggles stage until Save or Leave, which
// confirms first because they would otherwise disappear without warning.
internal sealed class ConnectorScreen : Screen
{
    /// <summary>
    /// Unknown covers a connector that is missing from the gateway and any status string not
    /// matched.
    /// </summary>
    enum Status { Ok, Probing, Off, NeedsAuth, Error, Unknown }
    enum ToolsState { Idle, Reading, Failed, Loaded }

    CapabilitiesModel model;
    McpServer seed;
    readonly string _profile;

    // The connector's configuration entry, where the per-tool rules live.
    public JsonNode? Entry { get; private set; }

    // The entry as it was before a save that took the connector off and could not put it back.
    public JsonNode? LostEntry { get; private set; }

    ToolsState _tools = ToolsState.Idle;
    List<McpTool> _list = [];
    bool _redacted;
    bool _saving, _checking, _signingIn;

    // Set after a probe that needed a sign-in, and cleared by one that needed none.
    bool _needsAuthProbe;
    string? _probeError;

    // The rules the gateway holds and which tools are switched off on screen, equal once saved.
    HashSet<string> _savedOff = [];
    HashSet<string> _draftOff = [];
    string _search = "";
    CancellationTokenSource? _signIn;

    public string Name => seed.Name;
    public string Profile => _profile;
    public CapabilitiesModel Model => model;

    public ConnectorScreen(CapabilitiesModel model, McpServer server)
    {
        this.model = model;
        seed = server;
        _profile = model.Profile;
    }

    /// <summary>
    /// Once the server is gone, the title falls back to the one the screen was opened with.
    /// </summary>
    public override string Title => Server is { } now ? model.TitleOf(now) : model.TitleOf(seed);

    // The connector as the gateway holds it this moment, or null while it is not in it or once
    // the profile has changed.
    public McpServer? Server => model.Profile != _profile
        ? null
        : model.Servers?.FirstOrDefault(s => s.Name == seed.Name);

    public bool IsPlugin => Server?.Source == "plugin";

    // Whether the tool rules can be changed here: not a plugin's connector, not a read-only
    // gateway, and an entry that could be read in full.
    bool CanEditTools => !IsPlugin && !model.ReadOnly && !_redacted && Entry != null;

    bool Dirty => !_draftOff.SetEquals(_savedOff);

    Status State
    {
        get
        {
            var s = Server;
            if (s == null) return Status.Unknown;
            if (!s.Enabled) return Status.Off;
            // A probe that asked for a sign-in keeps the connector needing one until a later probe
            // needs none.
            return _needsAuthProbe || ServerIssues.KindOf(s) == IssueKind.NeedsAuth ? Status.NeedsAuth
                : s.Status switch { "connected" => Status.Ok, "connecting" => Status.Probing, "failed" => Status.Error, _ => Status.Unknown };
        }
    }

    bool CanAuthenticate
    {
        get
        {
            var s = Server;
            if (s == null || IsPlugin || model.ReadOnly) return false;
            // && binds tighter than ||. Sign-in is refused when the server has neither a URL nor
            // the http transport, and also whenever it has headers.
            if (s.Url == null && s.Transport != "http" || s.HasHeaders) return false;
            // An OAuth connector may sign in again after a plain failure, not only when asked.
            if (s.Auth == "oauth") return State is Status.Error or Status.NeedsAuth;
            // With no auth configured, only once the server has asked for a sign-in.
            return string.IsNullOrEmpty(s.Auth) && State == Status.NeedsAuth;
        }
    }

    // The line under the status chip and above the actions, naming what is off and why.
    string? Reason
    {
        get
        {
            var s = Server;
            if (s == null) return null;
            return State switch
            {
                Status.Off => "Turn it on to read the tools it brings.",
                Status.NeedsAuth => "Sign in to let this server answer.",
                // The gateway's last error, worded for how the gateway reaches the server.
                Status.Error => ConnectorTitle.FailureDetail(_probeError ?? "",
                    s.Command != null || s.Transport == "stdio", s.Url != null || s.Transport == "http"),
                _ => null,
            };
        }
    }

    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        yield return Kit.Item("Refresh Tools", "\uE72C", Check);
    }

    public override async void Shown()
    {
        // Paired with the unsubscribe in Hidden, so a hidden screen does not redraw on model
        // changes.
        model.Changed += Render;
        await ReadEntry();
        // Read the tools only if nothing has read them yet.
        if (_tools == ToolsState.Idle) await ReadTools();
    }

    public override void Hidden()
    {
        model.Changed -= Render;
        _signIn?.Cancel();
    }

    // Staged tool rules are discarded only after asking.
    public override async Task<bool> LeaveAsync()
    {
        // Leaving is refused while a save is in flight.
        if (_saving) return false;
        // Staged switches that can no longer be saved are dropped without asking.
        if (!Dirty || !CanEditTools) return true;
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?",
            Content = Kit.Text("Your changes to " + Name + "’s tools haven’t been saved."),
            PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await Kit.Show(Root, dialog) != ContentDialogResult.Primary) return false;
        // Resetting the draft keeps Dirty false if this screen is shown again.
        _draftOff = [.. _savedOff];
        return true;
    }

    async Task ReadEntry()
    {
        // A plugin's connector has no entry read, so Entry stays null and its tools cannot be
        // edited.
        if (model.Api is not { } api || IsPlugin) return;
        try
        {
            Entry = await api.McpEntryAsync(Name, _profile);
            _redacted = Entry != null && McpToolFilter.LooksRedacted(Entry);
            ApplyRules();
        }
        catch (Exception ex)
        {
            Kit.Fail(Root, "Couldn’t Read " + Name, McpEntryMask.Phone.Text(CapabilitiesWords.Detail(ex)));
        }
        Render();
    }

    // A tool is off when the entry's rules leave it out. Staged switches are kept when the saved
    // rules change underneath them.
    void ApplyRules()
    {
        // Saved rules are recomputed over the current tool list only, so a rule naming a tool the
        // server no longer lists is not counted as off. Dirtiness is taken before the saved set is
        // replaced, so staged switches survive a reread.
        var live = _list.Select(t => t.Name).Where(n => !McpToolFilter.IsEnabled(Entry, n)).ToHashSet();
        var wasDirty = Dirty;
        _savedOff = live;
        if (wasDirty) return;
        _draftOff = [.. live];
    }

    async Task ReadTools()
    {
        // Nothing is probed while the connector is off, missing, or waiting for a sign-in.
        if (model.Api is not { } api || Server is not { Enabled: true } ||
            State == Status.NeedsAuth) return;
        _tools = ToolsState.Reading;
        Render();
        try
        {
            var result = await api.McpTestAsync(Name, _profile);
            // Going back to Idle lets the next Shown probe again. Meanwhile State reads NeedsAuth,
            // so the tools section asks for a sign-in instead.
            if (result.OauthNeeded)
            {
                _needsAuthProbe = true;
                _tools = ToolsState.Idle;
                Render();
                return;
            }
            // Any probe that did not ask for a sign-in clears the flag, including one that failed.
            _needsAuthProbe = false;
            if (result.Ok)
            {
                _list = result.Tools.ToList();
                _probeError = null;
                _tools = ToolsState.Loaded;
                ApplyRules();
                // A reported issue is cleared only by a probe that succeeded.
                CapabilitiesServices.Issues.Clear(_profile, Name);
            }
            else
            {
                // Keep the gateway's own message so the reason names what is wrong.
                _probeError = result.Error;
                _tools = ToolsState.Failed;
            }
        }
        catch (Exception ex)
        {
            _probeError = CapabilitiesWords.Detail(ex);
            _tools = ToolsState.Failed;
        }
        Render();
    }

    async void Check()
    {
        // A second Check while one is running does nothing.
        if (_checking) return;
        _checking = true;
        Render();
        await ReadTools();
        // The tools are probed before the server list reloads, so the status chip reflects the
        // probe.
        await model.ReloadServers();
        _checking = false;
        Render();
    }

    // Turning one on reads its tools after a moment; turning it off clears the list and stops
    // probing.
    async void SetEnabled(bool on)
    {
        var s = Server;
        if (s == null) return;
        model.SetMcp(s, on);
        if (on)
        {
            // ReadTools still returns without probing unless Server reports the connector enabled
            // by then.
            await Task.Delay(1000);
            await ReadTools();
        }
        else
        {
            _list = [];
            _tools = ToolsState.Idle;
            // With the flag cleared, State is driven again only by what the gateway reports.
            _needsAuthProbe = false;
            Render();
        }
    }

    async void SignIn()
    {
        if (model.Api is not { } api || _signingIn) return;
        _signingIn = true;
        Render();
        // A new token per attempt. Hidden cancels the one in flight.
        _signIn = new CancellationTokenSource();
        var outcome = await new McpSignIn(api) { AllowLoopbackHttp = CapabilitiesServices.LoopbackGateway }
            .RunAsync(Name, _profile, url => { Kit.Open(url.ToString()); return true; }, _signIn.Token);
        _signingIn = false;
        // The sign-in opens a browser, so the window is brought back once it ends, however it
        // ended.
        App.Window?.BringToFront();
        switch (outcome)
        {
            case McpSignIn.Outcome.SignedIn:
                // The flag is cleared before ReadTools because ReadTools returns without probing
                // while State is NeedsAuth.
                _needsAuthProbe = false;
                CapabilitiesServices.Issues.Clear(_profile, Name);
                // The gateway reloads its connectors first, so the server list read next reflects
                // the new sign-in.
                await api.ReloadMcpAsync();
                await model.ReloadServers();
                await ReadTools();
                break;
            case McpSignIn.Outcome.Failed(var reason):
                Kit.Fail(Root, "Couldn’t Sign In to " + Name, reason);
                break;
        }
        Render();
    }

    async void Save()
    {
        if (model.Api is not { } api || !Dirty || _saving || !CanEditTools) return;
        _saving = true;
        Render();
        // Both lists follow the order of the loaded tools. A staged name that is not in the list
        // is never sent.
        var off = _list.Select(t => t.Name).Where(_draftOff.Contains).ToList();
        var all = _list.Select(t => t.Name).ToList();
        // The entry as read before the save, kept in case the save loses the connector.
        var entry = Entry;
        try
        {
            switch (await api.SaveToolRulesAsync(Name, off, all, _profile))
            {
                case ToolRulesOutcome.Saved:
                case ToolRulesOutcome.Unchanged:
                    // Setting the saved set to the draft first makes the screen clean, so the
                    // ApplyRules inside ReadEntry resets the draft to whatever the reread entry
                    // actually holds.
                    _savedOff = [.. _draftOff];
                    await ReadEntry();
                    await model.ReloadServers();
                    break;
                case ToolRulesOutcome.Gone:
                    // Removed since the screen loaded: there is nothing left to write the rules onto.
                    Kit.Fail(Root, "Couldn’t Save", "This connector is no longer on your gateway.");
                    await model.ReloadServers();
                    // Leave only if this screen is still on top; another may have been opened
                    // during the save.
                    if (Host.Top == this) Pop();
                    break;
                case ToolRulesOutcome.RolledBack(var reason):
                    Kit.Fail(Root, "Couldn’t Save",
                        "Those tool rules were not saved. " + McpEntryMask.Phone.Text(reason));
                    await model.ReloadServers();
                    break;
                case ToolRulesOutcome.Lost:
                    // The entry read before the save, kept so the lost configuration can still be
                    // found.
                    LostEntry = entry;
                    Kit.Fail(Root, "Couldn’t Save",
                        Name + " was taken off " + model.BotName + " while saving and could not be put back. Add it again under Connectors.");
                    await model.ReloadServers();
                    break;
            }
        }
        catch (CapabilityException ex)
        {
            // Remember the read-only reading so the switches do not stay offered for a connector
            // whose tool list cannot be written back.
            if (ex.Reason.Contains("can be changed on the computer running Taltedex")) _redacted = true;
            Kit.Fail(Root, "Couldn’t Save", ex.Reason);
        }
        catch (Exception ex)
        {
            Kit.Fail(Root, "Couldn’t Save", "Those tool rules were not saved. " + McpEntryMask.Phone.Text(CapabilitiesWords.Detail(ex)));
        }
        _saving = false;
        Render();
    }

    public async Task<bool> Remove()
    {
        if (model.Api is not { } api) return false;
        try
        {
            await api.McpRemoveAsync(Name, _profile);
            await api.ReloadMcpAsync();
            CapabilitiesServices.Issues.Clear(_profile, Name);
            await model.ReloadServers();
            return true;
        }
        catch (Exception e)
        {
            Kit.Fail(Root, "Couldn’t Remove " + Name, McpEntryMask.Phone.Text(CapabilitiesWords.Detail(e)));
            return false;
        }
    }

    public override UIElement? Bottom
    {
        get
        {
            if (!Dirty) return null;
            var grid = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(24, 10, 24, 10),
                Background = Kit.Brush("LayerFillColorDefaultBrush"),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // How many tools end up off, and how many saved as off come back on.
            var alsoBackOn = _savedOff.Except(_draftOff).Count();
            grid.Children.Add(Kit.Also(Kit.Text(
                    CapabilitiesWords.Plural(_draftOff.Count, "tool", "tools") + " off, " +
                    (alsoBackOn == 0 ? "none" : alsoBackOn.ToString()) + " back on", 12),
                t => t.VerticalAlignment = VerticalAlignment.Center));

            // Discard copies the saved set, so later toggles never change the saved set itself.
            var discard = Kit.Button("Discard", () => { _draftOff = [.. _savedOff]; Render(); }, false, !_saving);
            Grid.SetColumn(discard, 1);
            grid.Children.Add(discard);

            var save = Kit.Button(_saving ? "Saving…" : "Save", Save, true, !_saving);
            Grid.SetColumn(save, 2);
            grid.Children.Add(save);
            return grid;
        }
    }

    (string Text, ConnectorTone Tone) Words(McpServer s) => State switch
    {
        Status.Ok => ("Connected · " + CapabilitiesWords.Plural(s.Tools ?? _list.Count, "tool", "tools"), ConnectorTone.Good),
        Status.Probing => ("Connecting…", ConnectorTone.Unknown),
        // A connector that is switched off shows as off, not by its health.
        Status.Off => ("Off", ConnectorTone.Off),
        Status.NeedsAuth => ("Needs sign-in", ConnectorTone.Warning),
        Status.Error => ("Couldn’t connect", ConnectorTone.Bad),
        _ => ("Starts when needed", ConnectorTone.Unknown),
    };

    public override void Build(StackPanel page)
    {
        if (Server is not { } s)
        {
            page.Children.Add(Kit.Section(null, [Kit.Plain("This connector is no longer on your gateway.")]));
            return;
        }
        var cat = model.CatalogEntry(s);

        string? via = null;
        if (IsPlugin)
        {
            if (s.Plugin is { } owner) via = "From the " + DisplayName.Title(owner) + " plugin";
        }
        else
        {
            // A remote connector is named by its host.
            if (s.Url is { } remote && Uri.TryCreate(remote, UriKind.Absolute, out var uri)) via = uri.Host;
        }

        page.Children.Add(Kit.Header(model.TitleOf(s), Kit.Logo(null, s.Name, 56), Words(s), via, cat?.Description ?? ""));

        var state = State;
        // Sign-in is offered while the server asks for one, or after a failure a sign-in can mend.
        var signIn = (state == Status.NeedsAuth || state == Status.Error && CanAuthenticate)
            && (CanAuthenticate || state == Status.NeedsAuth) && !model.ReadOnly && !IsPlugin;
        // A way to probe again is offered after a failure or when the status is not known.
        var check = state is Status.Error or Status.Unknown;
        if (Reason != null || signIn || check)
        {
            var actions = new List<UIElement>();
            if (Reason is { } reason) actions.Add(Kit.Plain(reason));
            if (signIn)
                actions.Add(Kit.Row(_signingIn ? "Signing in…" : "Sign In", null, null, null,
                    _signingIn ? null : SignIn, accent: Kit.Accent));
            if (check)
                actions.Add(Kit.Row(_checking ? "Checking…" : (state == Status.Error ? "Try Again" : "Check Now"), null, null, null,
                    _checking ? null : Check));
            page.Children.Add(Kit.Section(null, actions));
        }

        if (!model.ReadOnly && !IsPlugin)
            page.Children.Add(Kit.Section(null, [Kit.SwitchRow("On for " + model.BotName,
                s.Enabled, SetEnabled, enabled: !model.McpToggling.Contains(s.Name))]));

        Tools(page, s);

        // The configuration, and for a plugin's connector the way to its plugin.
        var more = new List<UIElement>
        {
            Kit.Row("Advanced", "The configuration and logs", null, null, () => Push(new ConnectorAdvancedScreen(this)), chevron: true),
        };
        if (IsPlugin) more.Add(Kit.Row("Open Plugins", null, null, null, () => Push(new ListScreen(CapabilitiesTab.Plugins, _profile))));
        page.Children.Add(Kit.Section(null, more, footer: IsPlugin && s.Plugin is { } plugin ? "Provided by the " + plugin + " plugin." : null));
    }

    void Tools(StackPanel page, McpServer s)
    {
        var body = new List<UIElement>();
        var name = model.TitleOf(s);
        if (!s.Enabled)
        {
            // A connector that is off brings no tools.
            var stack = new StackPanel { Spacing = 3 };
            stack.Children.Add(Kit.Text(name + " is off."));
            stack.Children.Add(Kit.Text("Turn it on with the switch above to read the tools it brings.", 13, secondary: true));
            body.Add(Kit.Pad(stack, 9));
        }
        else if (State == Status.NeedsAuth) body.Add(Kit.Plain("Sign in to " + name + " to read its tools."));
        else switch (_tools)
        {
            case ToolsState.Idle:
            case ToolsState.Reading:
                body.Add(Kit.Busy("Reading the tool list"));
                break;
            case ToolsState.Failed:
                body.Add(Kit.Plain("Tool list unavailable."));
                break;
            case ToolsState.Loaded:
            {
                var editable = CanEditTools;
                // The search box appears only for more than eight tools.
                if (_list.Count > 8)
                {
                    var box = new TextBox { PlaceholderText = $"Search {_list.Count} tools", Text = _search };
                    // Render rebuilds the box with the same text, so redrawing only on a real
                    // change keeps that rebuild from redrawing again.
                    box.TextChanged += (_, _) => { if (_search != box.Text) { _search = box.Text; Render(); } };
                    body.Add(Kit.Pad(box, 8));
                }
                // All Tools switches every tool at once, offered only while not searching.
                if (editable && _search.Length == 0 && _list.Count > 0)
                    body.Add(Kit.SwitchRow("All Tools", _draftOff.Count == 0,
                        on => { _draftOff = on ? [] : [.. _list.Select(t => t.Name)]; Render(); },
                        enabled: !_saving, null, true));
                var query = _search.Trim();
                // Matches on name or description, ignoring case. Surrounding spaces in the query
                // are trimmed.
                var shown = query.Length == 0 ? _list
                    : _list.Where(t => t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                    || t.Description.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
                if (shown.Count == 0) body.Add(Kit.Plain(_list.Count == 0 ? "This connector brings no tools." : "No tool matches these filters."));
                foreach (var t in shown)
                {
                    // Rows wrap long descriptions so the control at the end stays in view.
                    UIElement? trailing = editable ? Kit.Switch(!_draftOff.Contains(t.Name), t.Name,
                            on => { if (on) _draftOff.Remove(t.Name); else _draftOff.Add(t.Name); Render(); }, !_saving)
                        : McpToolFilter.IsEnabled(Entry, t.Name) ? null : Kit.Text("Off", 13, secondary: true);
                    body.Add(Kit.Row(t.Name, t.Description, null, suffix: trailing, wrap: true));
                }
                break;
            }
        }
        // The count appears in the heading only once the list is loaded and the connector is on.
        var title = _tools == ToolsState.Loaded && s.Enabled ? CapabilitiesWords.Plural(_list.Count, "Tool", "Tools") : "Tools";
        page.Children.Add(Kit.Section(title, body, footer: _redacted ? "This connector’s tool list can be changed on the computer running Taltedex." : null));
    }
}
