/*
 * Drives the settings page for one tool server (connector) under a fixed profile. It reads three
 * things from the gateway: whether per-tool levels are supported, the stored entry and the live
 * tool list. It keeps a saved baseline and an editable draft of per-tool levels, and the save bar,
 * badges and counts are all derived from these two copies. Gateway calls and user actions update
 * fields and then call Render, which rebuilds the page through Build and Tools. The model's
 * Changed event is hooked only between Shown and Hidden, and Shown must run its reads in order so
 * the rules can be applied to a known tool list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;
using IxdaZo.Services;
using H = IxdaZo.Features.Capabilities.Kit;

namespace IxdaZo.Features.Capabilities;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>Tools one connector brings, and the switch for the whole server.</summary>
internal sealed class ConnectorScreen(CapabilitiesModel model, McpServer server) : Screen
{
    /// <summary>
    /// Progress of the tool-list probe: Idle means not yet read, or reset after the server was
    /// turned off or needed sign-in.
    /// </summary>
    enum ToolsState { Idle, Reading, Failed, Loaded }
    /// <summary>
    /// Connection state derived from the server record and the last probe; Unknown also covers a
    /// server that can no longer be found.
    /// </summary>
    enum Status { Ok, Probing, Off, NeedsAuth, Error, Unknown }

    private CapabilitiesModel model = model;
    /// <summary>
    /// The server record passed in; only its Name is relied on, and the live record is looked up
    /// again through Server.
    /// </summary>
    private McpServer original = server;
    /// <summary>
    /// Profile captured at construction, so a later profile switch in the model makes Server null
    /// instead of showing another profile's server.
    /// </summary>
    private readonly string _profile = model.Profile;

    private ToolsState _tools = ToolsState.Idle;
    private List<McpTool> _list = [];
    /// <summary>
    /// _levels says whether the gateway supports Review/Ask levels, and _levelsCanAsk whether it
    /// can actually prompt. _needsAuthProbe is set when the last probe reported that OAuth was
    /// needed.
    /// </summary>
    private bool _redacted, _saving, _checking, _signingIn, _needsAuthProbe, _levels, _levelsCanAsk = true;
    private string? _probeError;
    /// <summary>
    /// The saved pair is the baseline read from the gateway; the draft pair is what the user is
    /// editing, and Dirty compares the two.
    /// </summary>
    private HashSet<string> _savedOff = [];
    private HashSet<string> _draftOff = [];
    private Dictionary<string, McpToolPermission> _savedPermissions = new(StringComparer.Ordinal);
    private Dictionary<string, McpToolPermission> _draftPermissions = new(StringComparer.Ordinal);
    /// <summary>
    /// Remembers each tool's last non-Off level, so switching a tool back on restores it instead of
    /// resetting it to Enabled.
    /// </summary>
    private Dictionary<string, McpToolPermission> _lastEnabledPermission = new(StringComparer.Ordinal);
    private McpToolPermission? _permissionFilter;
    private string _search = "";
    private CancellationTokenSource? _signIn;

    /// <summary>The entry as the gateway sent it, or null.</summary>
    public JsonNode? Entry { get; private set; }
    /// <summary>
    /// Set only when a save removed the entry and it could not be restored; holds the entry as it
    /// was before that save.
    /// </summary>
    public JsonNode? LostEntry { get; private set; }
    public string Name => original.Name;
    public string Profile => _profile;
    public CapabilitiesModel Model => model;
    public override string Title => Server is { } server ? model.TitleOf(server) : model.TitleOf(original);

    /// <summary>
    /// Looked up fresh on every access from the model's current server list; null if the profile
    /// changed or the server was removed.
    /// </summary>
    public McpServer? Server => model.Profile == _profile ? model.Servers?.FirstOrDefault(s => s.Name == original.Name) : null;
    public bool IsPlugin => Server?.Source == "plugin";

    /// <summary>
    /// Editing needs a gateway-owned, non-plugin server, a writable model, an unredacted entry and
    /// an entry that has been read.
    /// </summary>
    private bool CanEditTools => !IsPlugin && !model.ReadOnly && !_redacted && Entry is not null;
    /// <summary>
    /// Dirty when either the set of off tools or any tool's level differs between draft and saved.
    /// </summary>
    private bool Dirty => !_draftOff.SetEquals(_savedOff) || !PermissionsEqual(_draftPermissions, _savedPermissions);

    private static bool PermissionsEqual(
        Dictionary<string, McpToolPermission> left, Dictionary<string, McpToolPermission> right)
    {
        // Counts must match and every key on the left must map to the same level on the right;
        // matching counts make this one-way check enough.
        return left.Count == right.Count && left.All(pair =>
            right.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    private Status State
    {
        get
        {
            // Checked in order: a missing server, then disabled, then any sign-in signal (probe
            // flag or recorded issue), and only then the gateway's status string.
            if (Server is not { } server) return Status.Unknown;
            if (!server.Enabled) return Status.Off;
            if (_needsAuthProbe || ServerIssues.KindOf(server) == IssueKind.NeedsAuth) return Status.NeedsAuth;
            return server.Status switch
            {
                "connected" => Status.Ok,
                "connecting" => Status.Probing,
                "failed" => Status.Error,
                _ => Status.Unknown,
            };
        }
    }

    private bool CanAuthenticate
    {
        get
        {
            if (Server is not { } server || IsPlugin || model.ReadOnly) return false;
            // Operator precedence groups this as (no Url and transport not http) or HasHeaders;
            // either case rules out the sign-in flow.
            if (server.Url is null && server.Transport != "http" || server.HasHeaders) return false;
            // OAuth servers offer sign-in on Error as well as NeedsAuth, while servers with no
            // auth set offer it only on NeedsAuth.
            if (server.Auth == "oauth") return State is Status.Error or Status.NeedsAuth;
            return string.IsNullOrEmpty(server.Auth) && State == Status.NeedsAuth;
        }
    }

    /// <summary>
    /// Explanatory line shown above the actions. For Error it passes the last probe error, or an
    /// empty string, plus whether the server looks local (command or stdio) or remote (url or
    /// http).
    /// </summary>
    private string? Reason => Server is not { } server ? null : State switch
    {
        Status.Off => "Turn it on to read the tools it brings.",
        Status.NeedsAuth => "Sign in to let this server answer.",
        Status.Error => ConnectorTitle.FailureDetail(
            _probeError ?? "", server.Command is not null || server.Transport == "stdio",
            server.Url is not null || server.Transport == "http"),
        _ => null,
    };

    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        yield return Kit.Item("Refresh Tools", "\uE72C", Check);
    }

    /// <summary>
    /// Reads levels before the entry, and the entry before the tools. ApplyRules runs again once
    /// tools load, so the baseline covers the real tool names.
    /// </summary>
    public override async void Shown()
    {
        model.Changed += Render;
        await ReadLevels();
        await ReadEntry();
        // Skips the probe when the tools are already loaded or have failed, for example when the
        // screen is shown again.
        if (_tools == ToolsState.Idle) await ReadTools();
    }

    public override void Hidden()
    {
        model.Changed -= Render;
        // Cancels any sign-in wait started by SignIn so it doesn't outlive the screen.
        _signIn?.Cancel();
    }

    /// <summary>Whether this gateway can judge some calls and ask before the rest.</summary>
    private async Task ReadLevels()
    {
        // Plugin servers are never edited, so levels are not read for them and _levels stays
        // false.
        if (model.Api is not { } api || IsPlugin) return;
        try
        {
            (_levels, _levelsCanAsk) = await api.AddOnToolLevelsAsync();
            // Without level support, a filter chip picked earlier would hide tools with no way to
            // clear it, so it is reset.
            if (!_levels) _permissionFilter = null;
        }
        catch (Exception)
        {
            // Leave the two ordinary choices.
        }
    }

    public override async Task<bool> LeaveAsync()
    {
        // Blocks leaving while a save is in flight; otherwise leaving is allowed at once unless
        // there are unsaved edits the user could have made.
        if (_saving) return false;
        if (!Dirty || !CanEditTools) return true;
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?",
            Content = Kit.Text($"Your changes to {Name}’s tools haven’t been saved.", 14, wrap: true),
            PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than the primary button, including closing the dialog, keeps the user
        // on the screen with the draft intact.
        if (await H.Show(Root, dialog) != ContentDialogResult.Primary) return false;
        DiscardDraft();
        return true;
    }

    private async Task ReadEntry()
    {
        if (model.Api is not { } api || IsPlugin) return;
        try
        {
            Entry = await api.McpEntryAsync(Name, _profile);
            // A redacted entry turns off editing through CanEditTools and selects the footer shown
            // under the tool list.
            _redacted = Entry is not null && McpToolFilter.LooksRedacted(Entry);
            ApplyRules();
        }
        catch (Exception error)
        {
            // Entry stays as it was and the failure is said; Render still runs so the page
            // reflects what is known.
            Kit.Fail(Root, $"Couldn’t Read {Name}", McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
        }
        Render();
    }

    /// <summary>
    /// Rebuilds the saved baseline from Entry for the currently listed tool names. The draft is
    /// replaced only if it had no unsaved edits, so a gateway refresh never wipes the user's work.
    /// </summary>
    private void ApplyRules()
    {
        var names = _list.Select(tool => tool.Name).ToList();
        var rules = McpToolFilter.Permissions(Entry, names);
        var off = names.Where(name => rules[name] == McpToolPermission.Blocked).ToHashSet(StringComparer.Ordinal);
        // Dirty must be taken before _savedOff and _savedPermissions change, since it compares
        // against them.
        var dirty = Dirty;
        _savedOff = off;
        _savedPermissions = rules;
        if (dirty) return;
        _draftOff = [.. off];
        _draftPermissions = new Dictionary<string, McpToolPermission>(rules, StringComparer.Ordinal);
    }

    /// <summary>
    /// Lookup order: an explicit draft level, then membership in the draft off set, then the level
    /// stored in the entry.
    /// </summary>
    private McpToolPermission PermissionFor(string tool) =>
        _draftPermissions.TryGetValue(tool, out var level)
            ? level
            : _draftOff.Contains(tool)
                ? McpToolPermission.Blocked
                : McpToolFilter.PermissionFor(Entry, tool);

    private int CountFor(McpToolPermission level) =>
        _list.Count(tool => PermissionFor(tool.Name) == level);

    /// <summary>
    /// Compares each tool's draft level with its saved one, defaulting to Enabled when unsaved.
    /// Example: saved Enabled and draft Ask counts one; an untouched tool counts zero.
    /// </summary>
    private int ChangedCount() => _list.Count(tool =>
    {
        var before = _savedPermissions.TryGetValue(tool.Name, out var level)
            ? level
            : _savedOff.Contains(tool.Name) ? McpToolPermission.Blocked : McpToolPermission.AlwaysAllow;
        return PermissionFor(tool.Name) != before;
    });

    /// <summary>
    /// Prefers the level remembered when the tool was switched off, then the entry's stored level;
    /// an Off result becomes Enabled so switching on always gives a non-Off level.
    /// </summary>
    private McpToolPermission RestoredLevel(string tool)
    {
        var restored = _lastEnabledPermission.TryGetValue(tool, out var last)
            ? last
            : McpToolFilter.StoredLevel(Entry, tool);
        return restored == McpToolPermission.Blocked ? McpToolPermission.AlwaysAllow : restored;
    }

    /// <summary>
    /// Keeps _draftOff, _draftPermissions and _lastEnabledPermission consistent. Example: a tool at
    /// Review set Off records Review, joins the off set and gets Off; switching it on later
    /// restores Review.
    /// </summary>
    private void PutPermission(McpToolPermission level, string? tool)
    {
        var previous = PermissionFor(tool!);
        if (level == McpToolPermission.Blocked)
        {
            // Only a level that isn't Off is remembered, so turning an Off tool off again keeps
            // its earlier level.
            if (previous != McpToolPermission.Blocked) _lastEnabledPermission[tool!] = previous;
            _draftOff.Add(tool!);
        }
        else
        {
            _lastEnabledPermission[tool!] = level;
            _draftOff.Remove(tool!);
        }
        _draftPermissions[tool!] = level;
    }

    private void SetPermission(McpToolPermission level, string? tool)
    {
        // Edits are ignored while saving so the draft matches what was sent.
        if (_saving) return;
        PutPermission(level, tool);
        Render();
    }

    private void SetAllPermissions(McpToolPermission level)
    {
        if (_saving) return;
        foreach (var tool in _list) PutPermission(level, tool.Name);
        Render();
    }

    private void SetTool(string tool, bool on)
    {
        SetPermission(on ? RestoredLevel(tool) : McpToolPermission.Blocked, tool);
    }

    /// <summary>
    /// Turning all on restores only the tools that are currently Off, so tools already at Review or
    /// Ask keep their level; turning all off sets every tool Off.
    /// </summary>
    private void SetAllTools(bool on)
    {
        if (_saving) return;
        foreach (var tool in _list)
        {
            if (!on)
            {
                PutPermission(McpToolPermission.Blocked, tool.Name);
                continue;
            }
            if (PermissionFor(tool.Name) != McpToolPermission.Blocked) continue;
            PutPermission(RestoredLevel(tool.Name), tool.Name);
        }
        Render();
    }

    /// <summary>
    /// Copies the baseline instead of sharing it, so later draft edits never change the saved
    /// values; the remembered levels are dropped as well.
    /// </summary>
    private void DiscardDraft()
    {
        _draftOff = [.. _savedOff];
        _draftPermissions = new Dictionary<string, McpToolPermission>(_savedPermissions, StringComparer.Ordinal);
        _lastEnabledPermission.Clear();
    }

    /// <summary>Lists the tools by asking the gateway to contact the server, so a connector that
    /// has not signed in yet becomes the sign-in failure instead of an empty tool list.</summary>
    private async Task ReadTools()
    {
        // No probe without an API, an enabled server, or while sign-in is already known to be
        // needed, since the probe would fail for that reason.
        if (model.Api is not { } api || Server is not { Enabled: true } || State == Status.NeedsAuth) return;
        _tools = ToolsState.Reading;
        Render();
        try
        {
            var result = await api.McpTestAsync(Name, _profile);
            // OAuth needed is not a failure: the flag moves State to NeedsAuth and the list goes
            // back to Idle so it is read again after sign-in.
            if (result.OauthNeeded)
            {
                _needsAuthProbe = true;
                _tools = ToolsState.Idle;
                Render();
                return;
            }
            _needsAuthProbe = false;
            if (result.Ok)
            {
                // A successful probe replaces the list, re-derives the baseline for the new names
                // and clears any recorded issue for this server.
                _list = [.. result.Tools];
                _probeError = null;
                _tools = ToolsState.Loaded;
                ApplyRules();
                CapabilitiesServices.Issues.Clear(_profile, Name);
            }
            else
            {
                _probeError = result.Error;
                _tools = ToolsState.Failed;
            }
        }
        catch (Exception error)
        {
            // Exceptions end in the same Failed state as a reported error, with the exception's
            // detail used as the probe error.
            _probeError = CapabilitiesWords.Detail(error);
            _tools = ToolsState.Failed;
        }
        Render();
    }

    /// <summary>
    /// Guarded by _checking so repeated clicks or the menu item don't start overlapping checks;
    /// re-probes the tools, then refreshes the server list.
    /// </summary>
    private async void Check()
    {
        if (_checking) return;
        _checking = true;
        Render();
        await ReadTools();
        await model.ReloadServers();
        _checking = false;
        Render();
    }

    private async void SetEnabled(bool on)
    {
        if (Server is not { } server) return;
        // The model applies the switch; the probe afterwards reads the tools of the freshly
        // started server.
        model.SetMcp(server, on);
        if (on)
        {
            // The gateway starts the server when a client asks for its tools.
            await Task.Delay(1000);
            // Probing right after the switch could find the server not yet running, hence the
            // one-second wait.
            await ReadTools();
        }
        else
        {
            // Turning the server off drops the list and any sign-in flag, so turning it on later
            // starts from a fresh probe.
            _list = [];
            _tools = ToolsState.Idle;
            _needsAuthProbe = false;
            Render();
        }
    }

    private async void SignIn()
    {
        // _signingIn stops a second sign-in from starting while one is waiting for the browser.
        if (model.Api is not { } api || _signingIn) return;
        _signingIn = true;
        Render();
        try
        {
            // Leaving the screen cancels the wait.
            _signIn = new CancellationTokenSource();
            // The callback opens the sign-in address in the system browser and returns true.
            // Loopback http is allowed only when the gateway itself is local.
            var outcome = await new McpSignIn(api) { AllowLoopbackHttp = CapabilitiesServices.LoopbackGateway }
                .RunAsync(Name, _profile, url =>
                {
                    Kit.Open(url.ToString());
                    return true;
                }, _signIn.Token);
            // Cleared before the outcome is handled, so the page leaves the "Signing in…" state
            // even if a later await fails.
            _signingIn = false;
            App.Window?.BringToFront();
            switch (outcome)
            {
                case McpSignIn.Outcome.SignedIn:
                    _needsAuthProbe = false;
                    CapabilitiesServices.Issues.Clear(_profile, Name);
                    // After sign-in the gateway reloads its servers, the model refreshes, and then
                    // the tools are probed again now that auth is in place.
                    await api.ReloadMcpAsync();
                    await model.ReloadServers();
                    await ReadTools();
                    break;
                case McpSignIn.Outcome.Failed { Reason: var reason }:
                    Kit.Fail(Root, $"Couldn’t Sign In to {Name}", reason);
                    break;
            }
        }
        catch (Exception error)
        {
            _signingIn = false;
            AppLog.Error("capabilities", error);
        }
        Render();
    }

    /// <summary>The save bar, shown while the tool rules have unsaved changes.</summary>
    public override Microsoft.UI.Xaml.UIElement? Bottom
    {
        get
        {
            // Returns no bar when clean, so the bar appears only while the draft differs from the
            // saved rules.
            if (!Dirty) return null;
            var bar = new Grid
            {
                ColumnSpacing = 12,
                Padding = new(24, 10, 24, 10),
                Background = H.Brush("LayerFillColorDefaultBrush"),
            };
            bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // Summary inputs: level support, changed tools, tools off in the draft, tools turned
            // back on (off when saved but not in the draft), and draft counts at Review and at
            // Ask.
            var summary = McpToolFilter.DraftSummary(
                _levels, ChangedCount(), _draftOff.Count,
                _savedOff.Except(_draftOff).Count(), CountFor(McpToolPermission.AutoReview),
                CountFor(McpToolPermission.NeedsApproval));
            bar.Children.Add(H.Also(H.Text(summary, 12, wrap: true), t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
            }));
            var discard = H.Button("Discard", () =>
            {
                DiscardDraft();
                Render();
            }, enabled: !_saving);
            Grid.SetColumn(discard, 1);
            bar.Children.Add(discard);
            // Both buttons are disabled while saving, and the save label changes to show progress.
            var save = H.Button(_saving ? "Saving…" : "Save", Save, true, !_saving);
            Grid.SetColumn(save, 2);
            bar.Children.Add(save);
            return bar;
        }
    }

    private async void Save()
    {
        // Repeats the UI guards, since Save may be invoked while already saving or after editing
        // became unavailable.
        if (model.Api is not { } api || !Dirty || _saving || !CanEditTools) return;
        _saving = true;
        Render();
        var names = _list.Select(tool => tool.Name).ToList();
        // Every listed tool gets an explicit level through PermissionFor, so the gateway receives
        // the full set and not just changed tools.
        var permissions = names.ToDictionary(name => name, PermissionFor, StringComparer.Ordinal);
        // Keeps the entry from before the save, for the Lost case where the gateway removed the
        // server and could not restore it.
        var original = Entry;
        try
        {
            switch (await api.SaveToolPoliciesAsync(Name, permissions, names, _profile))
            {
                case ToolRulesOutcome.Saved or ToolRulesOutcome.Unchanged:
                    // The draft becomes the baseline first, so ReadEntry's ApplyRules sees a clean
                    // draft and replaces it with what the gateway now stores.
                    _savedOff = [.. _draftOff];
                    _savedPermissions = new Dictionary<string, McpToolPermission>(_draftPermissions, StringComparer.Ordinal);
                    _lastEnabledPermission.Clear();
                    await ReadEntry();
                    await model.ReloadServers();
                    break;
                case ToolRulesOutcome.Gone:
                    Kit.Fail(Root, "Couldn’t Save", "This connector is no longer on your gateway.");
                    await model.ReloadServers();
                    // Pops only if this screen is still on top, so another screen pushed meanwhile
                    // is not closed.
                    if (Host.Top == this) Pop();
                    break;
                case ToolRulesOutcome.RolledBack { Reason: var reason }:
                    Kit.Fail(Root, "Couldn’t Save", $"Those tool rules were not saved. {McpEntryMask.Phone.Text(reason)}");
                    await model.ReloadServers();
                    break;
                case ToolRulesOutcome.Lost:
                    LostEntry = original;
                    Kit.Fail(Root, "Couldn’t Save", $"{Name} was taken off {model.BotName} while saving and could not be put back. Add it again under Connectors.");
                    await model.ReloadServers();
                    break;
            }
        }
        catch (CapabilityException error)
        {
            // This message means the gateway holds the entry where this client cannot edit it;
            // marking it redacted disables editing and shows the footer.
            if (error.Reason.Contains("can be changed on the computer running Taltedex")) _redacted = true;
            Kit.Fail(Root, "Couldn’t Save", error.Reason);
        }
        catch (Exception error)
        {
            Kit.Fail(Root, "Couldn’t Save", $"Those tool rules were not saved. {McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error))}");
        }
        // Reset on every path, including both catches, so the bar and controls become usable
        // again.
        _saving = false;
        Render();
    }

    /// <summary>
    /// The order is remove, have the gateway reload its servers, clear recorded issues, then
    /// refresh the model. Returns false and shows the error if any step throws.
    /// </summary>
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
        catch (Exception error)
        {
            Kit.Fail(Root, $"Couldn’t Remove {Name}", McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
            return false;
        }
    }

    private (string text, ConnectorTone tone) Words(McpServer s)
    {
        return State switch
        {
            Status.Ok => ("Connected · " + CapabilitiesWords.Plural(s.Tools ?? _list.Count, "tool", "tools"), ConnectorTone.Good),
            Status.Probing => ("Connecting…", ConnectorTone.Busy),
            Status.Off => ("Off", ConnectorTone.Quiet),
            Status.NeedsAuth => ("Needs sign-in", ConnectorTone.Warn),
            Status.Error => ("Couldn’t connect", ConnectorTone.Bad),
            _ => ("Starts when needed", ConnectorTone.Busy),
        };
    }

    private static Brush PermissionTint(McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => H.Secondary,
        McpToolPermission.AutoReview => H.Accent,
        McpToolPermission.NeedsApproval => H.Caution,
        _ => H.Critical,
    };

    private UIElement PermissionBadge(McpToolPermission level, bool interactive, string? toolName = null)
    {
        var tint = PermissionTint(level);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(H.Glyph(McpToolPermissions.Glyph(level), 11, tint));
        content.Children.Add(H.Text(McpToolPermissions.Title(level), 11, bold: true, wrap: false, color: tint));
        if (interactive) content.Children.Add(H.Glyph("\uE70D", 9, tint));
        // Returns a static pill when read-only or when no tool name is given, since the menu needs
        // a tool to act on.
        if (!interactive || toolName is null)
        {
            return new Border
            {
                Child = content,
                Padding = new(8, 2, 8, 2),
                CornerRadius = new(10),
                Background = H.Brush("SubtleFillColorSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new(0, 3, 0, 0),
            };
        }
        var flyout = new MenuFlyout();
        foreach (var captured in McpToolPermissions.All)
        {
            // The current level shows a check glyph in place of its own icon; each item sets its
            // own level for this one tool.
            var item = H.Item($"{McpToolPermissions.Title(captured)} — {McpToolPermissions.Subtitle(captured)}",
                captured == level ? "\uE73E" : McpToolPermissions.Glyph(captured),
                () => SetPermission(captured, toolName), enabled: !_saving);
            flyout.Items.Add(item);
        }
        var badge = new Button
        {
            Content = content,
            Padding = new(8, 2, 8, 2),
            MinHeight = 24,
            CornerRadius = new(10),
            Background = H.Brush("SubtleFillColorSecondaryBrush"),
            BorderThickness = new(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 3, 0, 0),
            IsEnabled = !_saving,
            Flyout = flyout,
        };
        // The accessible name pairs the tool with its current level because the badge content is
        // icons and short text.
        AutomationProperties.SetName(badge, $"{toolName}, {McpToolPermissions.Title(level)}");
        ToolTipService.SetToolTip(badge, McpToolPermissions.Subtitle(level));
        return badge;
    }

    public override void Build(StackPanel page)
    {
        // Server becomes null when the gateway drops this connector or the profile changes; the
        // page then shows only this notice.
        if (Server is not { } s)
        {
            // The gateway no longer has this connector.
            page.Children.Add(H.Section(null, [H.Plain("This connector is no longer on your gateway.")]));
            return;
        }

        var details = model.CatalogEntry(s);
        // Plugin servers are labelled by their plugin; other servers by the host of an absolute
        // URL, or nothing.
        string? subtitle = IsPlugin ? (s.Plugin is { } p ? "From the " + DisplayName.Title(p) + " plugin" : null)
            : (s.Url is { } url && Uri.TryCreate(url, UriKind.Absolute, out var address) ? address.Host : null);
        var status = Words(s);
        page.Children.Add(H.Header(model.TitleOf(s), H.Logo(null, s.Name, 56), status, subtitle, details?.Description ?? ""));

        var detail = Reason;
        // Ends up true for NeedsAuth, or for Error when CanAuthenticate allows it, and never for
        // read-only models or plugin servers.
        var showSignIn = (State == Status.NeedsAuth || State == Status.Error && CanAuthenticate)
            && (CanAuthenticate || State == Status.NeedsAuth) && !model.ReadOnly && !IsPlugin;
        // A manual check is offered only when the state is Error or Unknown, where reprobing can
        // change it.
        var showCheck = State is Status.Error or Status.Unknown;
        if (detail is not null || showSignIn || showCheck)
        {
            var items = new List<UIElement>();
            if (detail is not null) items.Add(H.Plain(detail));
            if (showSignIn)
                items.Add(H.Row(_signingIn ? "Signing in…" : "Sign In", click: _signingIn ? null : SignIn,
                    tint: H.Accent));
            if (showCheck)
                items.Add(H.Row(_checking ? "Checking…" : State == Status.Error ? "Try Again" : "Check Now",
                    click: _checking ? null : Check));
            page.Children.Add(H.Section(null, items));
        }
        if (!model.ReadOnly && !IsPlugin)
        {
            page.Children.Add(H.Section(null, [
                H.SwitchRow($"On for {model.BotName}", s.Enabled, SetEnabled, !model.McpToggling.Contains(s.Name)),
            ]));
        }

        Tools(page, s);

        var more = new List<UIElement>
        {
            H.Row("Advanced", "The configuration and logs", click: () => Push(new ConnectorAdvancedScreen(this)), chevron: true),
        };
        // Plugin servers are managed from the plugin list, so a link there is added along with a
        // footer naming the plugin.
        if (IsPlugin) more.Add(H.Row("Open Plugins", click: () => Push(new ListScreen(CapabilitiesTab.Plugins, _profile, false))));
        page.Children.Add(H.Section(null, more, footer: IsPlugin && s.Plugin is { } name ? $"Provided by the {name} plugin." : null));
    }

    private void Tools(StackPanel page, McpServer s)
    {
        var body = new List<UIElement>();
        var title = model.TitleOf(s);
        // Branches: off, then needs sign-in, then the probe state; only Loaded shows filters and
        // tool rows.
        if (!s.Enabled)
        {
            var off = new StackPanel { Spacing = 3 };
            off.Children.Add(H.Text($"{title} is off.", 14, wrap: true));
            off.Children.Add(H.Text("Turn it on with the switch above to read the tools it brings.", 13, secondary: true, wrap: true));
            body.Add(H.Pad(off, 9));
        }
        else if (State == Status.NeedsAuth)
        {
            body.Add(H.Plain($"Sign in to {title} to read its tools."));
        }
        else switch (_tools)
        {
            case ToolsState.Idle or ToolsState.Reading:
                body.Add(H.Busy("Reading the tool list"));
                break;
            case ToolsState.Failed:
                var retry = new StackPanel { Spacing = 8 };
                retry.Children.Add(H.Text("Tool list unavailable.", 14, secondary: true, wrap: true));
                retry.Children.Add(H.Also(H.Button("Try Again", Check), b => { b.HorizontalAlignment = HorizontalAlignment.Left; }));
                body.Add(H.Pad(retry, 10));
                break;
            case ToolsState.Loaded:
                var editable = CanEditTools;
                var toolRowsHost = new StackPanel();
                // Rebuilds only the rows inside toolRowsHost, so search typing refreshes results
                // without rebuilding the search box itself.
                void RebuildRows()
                {
                    toolRowsHost.Children.Clear();
                    // The bulk row appears only when editable, unfiltered and non-empty, so it
                    // always acts on the whole visible list.
                    if (editable && _search.Length == 0 && _permissionFilter is null && _list.Count > 0)
                    {
                        if (_levels)
                        {
                            var menu = new MenuFlyout();
                            foreach (var captured in McpToolPermissions.All)
                            {
                                menu.Items.Add(H.Item(
                                    McpToolPermissions.Title(captured), McpToolPermissions.Glyph(captured),
                                    () => SetAllPermissions(captured), enabled: !_saving));
                            }
                            var label = new StackPanel
                            {
                                Orientation = Orientation.Horizontal, Spacing = 4,
                            };
                            label.Children.Add(H.Text("Set All", 12, bold: true, wrap: false, color: H.Accent));
                            label.Children.Add(H.Glyph("\uE70D", 9, H.Accent));
                            var set = new Button
                            {
                                Content = label,
                                Padding = new(10, 4, 10, 4),
                                CornerRadius = new(12),
                                Background = H.Brush("SubtleFillColorSecondaryBrush"),
                                BorderThickness = new(0),
                                IsEnabled = !_saving,
                                Flyout = menu,
                            };
                            AutomationProperties.SetName(set, "Set permission for all tools");
                            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
                            actions.Children.Add(set);
                            // The All Tools switch reads on only when no tool is off in the draft;
                            // a single off tool shows it off.
                            actions.Children.Add(H.Switch(_draftOff.Count == 0, "All Tools", SetAllTools, enabled: !_saving));
                            toolRowsHost.Children.Add(H.Row("All Tools", trailing: actions));
                        }
                        else
                        {
                            toolRowsHost.Children.Add(H.SwitchRow("All Tools", _draftOff.Count == 0, SetAllTools, !_saving));
                        }
                    }
                    var q = _search.Trim();
                    // The level filter and the search both apply; the search matches name or
                    // description, ignoring case, after trimming.
                    var shown = _list.Where(t =>
                        (!_permissionFilter.HasValue || PermissionFor(t.Name) == _permissionFilter.Value)
                        && (q.Length == 0
                            || t.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
                    // Tells apart a connector with no tools from filters that hide every tool.
                    if (shown.Count == 0) toolRowsHost.Children.Add(H.Plain(_list.Count == 0 ? "This connector brings no tools." : "No tool matches these filters."));
                    foreach (var t in shown)
                    {
                        var level = PermissionFor(t.Name);
                        var content = new StackPanel { Spacing = 3 };
                        if (!string.IsNullOrEmpty(t.Description))
                        {
                            var description = H.Text(t.Description, 12, secondary: true, wrap: true);
                            description.MaxLines = 2;
                            description.TextTrimming = TextTrimming.CharacterEllipsis;
                            content.Children.Add(description);
                        }
                        if (_levels) content.Children.Add(PermissionBadge(level, editable, t.Name));
                        // Editable rows get a switch. Read-only rows show nothing when the badge
                        // already gives the level, and a plain "Off" only when levels are absent
                        // and the tool is off.
                        UIElement? leading = editable
                            ? H.Switch(level != McpToolPermission.Blocked, t.Name, on => SetTool(t.Name, on), !_saving)
                            : _levels || level != McpToolPermission.Blocked ? null : H.Text("Off", 13, secondary: true, wrap: true);
                        var trailing = leading;
                        var subtitle = content.Children.Count > 0 ? content : null;
                        var row = H.Row(t.Name, trailing: trailing, subtitleElement: subtitle);
                        toolRowsHost.Children.Add(row);
                    }
                }
                // The search box appears only for more than eight tools and keeps _search across
                // renders.
                if (_list.Count > 8)
                {
                    var box = new TextBox { PlaceholderText = $"Search {_list.Count} tools", Text = _search };
                    AutomationProperties.SetName(box, $"Search {_list.Count} tools");
                    box.TextChanged += (_, _) =>
                    {
                        // Skips the rebuild when the text hasn't changed.
                        if (_search == box.Text) return;
                        _search = box.Text;
                        RebuildRows();
                    };
                    body.Add(H.Pad(box, 8));
                }
                // Chips appear when levels are supported and there are more than three tools or
                // any tool is not at Enabled.
                if (_levels && (_list.Count > 3 || _list.Any(tool => PermissionFor(tool.Name) != McpToolPermission.AlwaysAllow)))
                {
                    var chips = new Tasks.TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
                    void AddChip(string label, bool active, Action click)
                    {
                        var button = new Button
                        {
                            Content = H.Text(label, 12, bold: true, wrap: false,
                                color: active ? H.Brush("TextOnAccentFillColorPrimaryBrush") : H.Secondary),
                            Padding = new(10, 4, 10, 4),
                            CornerRadius = new(12),
                            BorderThickness = new(0),
                            Background = active ? H.Accent : H.Brush("SubtleFillColorSecondaryBrush"),
                        };
                        AutomationProperties.SetName(button, label);
                        button.Click += (_, _) => click();
                        chips.Children.Add(button);
                    }
                    AddChip($"All ({_list.Count})", _permissionFilter is null, () =>
                    {
                        _permissionFilter = null;
                        Render();
                    });
                    foreach (var captured in McpToolPermissions.All)
                    {
                        AddChip($"{McpToolPermissions.ShortTitle(captured)} ({CountFor(captured)})",
                            _permissionFilter == captured, () =>
                            {
                                // Clicking the active chip again clears the filter; the counts
                                // come from the draft, so they follow edits.
                                _permissionFilter = _permissionFilter == captured ? null : captured;
                                Render();
                            });
                    }
                    body.Add(H.Pad(chips, 8));
                }
                RebuildRows();
                body.Add(toolRowsHost);
                break;
        }

        string? footer = null;
        // The redacted note takes precedence; otherwise the levels explanation shows only for an
        // editable, loaded, enabled, non-empty list, with wording that depends on whether the
        // gateway can ask.
        if (_redacted)
            footer = "This connector’s tool list can be changed on the computer running Taltedex.";
        else if (_levels && CanEditTools && _tools == ToolsState.Loaded && s.Enabled && _list.Count > 0)
            footer = _levelsCanAsk
                ? $"Auto-review asks before a call that changes something. Needs approval asks every time. {model.BotName} waits for your answer."
                : "Taltedex on the computer running Taltedex is too old to ask you. Until it is updated, a tool set to Auto-review or Needs approval is refused when it would have asked.";
        // The tool count appears in the heading only once the list is loaded for an enabled
        // server.
        page.Children.Add(H.Section(_tools == ToolsState.Loaded && s.Enabled ? CapabilitiesWords.Plural(_list.Count, "Tool", "Tools") : "Tools", body, footer));
    }
}
