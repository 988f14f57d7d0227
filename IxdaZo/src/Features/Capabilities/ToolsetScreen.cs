/*
 * Reads one toolset's provider setup from the gateway for the profile captured when the screen was
 * made, keeps the results in private fields, and lays them out as sections in Build. Shown
 * subscribes Render to the model's Changed event and starts Load; Hidden unsubscribes. Load
 * fetches the config, then the model list of the open provider, then the backend list for the
 * "terminal" toolset. Each user action (Select, EditKey, RunSetup, SetModel, SetBackend) follows
 * the same pattern: set a busy field, call the api, reload what it changed, clear the field, and
 * call Render around each step. Current turns null once the model's profile differs from the
 * captured one, so Build then shows only a "not on" message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The detail view for one toolset on one gateway: the on/off switch,
/// the tools by use, the provider keys, the one-time install, the model
/// picker and, for the terminal, the execution backend list.
///
/// A toolset that isn't configured shows "Needs keys", not an error state.
/// </summary>
internal sealed partial class ToolsetScreen : Screen
{
    private readonly CapabilitiesModel _model;
    private Toolset _toolset;
    /// <summary>
    /// Every api call on this screen passes this captured profile, not the model's current one.
    /// </summary>
    readonly string _profile;

    ToolsetConfig? _config;
    /// <summary>
    /// _failed is set only when a read threw and no config was ever read, so a failed refresh keeps
    /// the last good config on screen. _absent means the api returned null for this toolset.
    /// </summary>
    bool _loading = true, _absent, _failed;
    /// <summary>
    /// Lifts the 30-row cap on the tools list; nothing on this screen sets it back to false.
    /// </summary>
    bool _showAll;

    public ToolsetScreen(CapabilitiesModel model, Toolset toolset)
    {
        _model = model;
        _toolset = toolset;
        _profile = _model.Profile;
    }

    /// Which provider section is open (a setup screen has sections).
    string? _expanded;

    /// The provider being committed, so its row can show progress.
    string? _selecting;

    /// The provider whose selection reported it needs Quavavan.
    string? _needsQuavavan;

    /// The post-change notice.
    string? _notice;

    /// Which key row is saving.
    string? _keyBusy;

    /// Which model row is committing.
    string? _settingModel;

    /// Which backend row is committing.
    string? _settingBackend;

    /// The model picker of the open provider; null when there is none.
    ToolModels? _models;

    /// The one-time install state: its kind ("running", "done",
    /// "failed") and the latest line it printed.
    (string Kind, string Text)? _install;

    /// The terminal backends. null until listed.
    List<TerminalBackend>? _backends;

    /// <summary>
    /// Set only when no list was ever read and the error is not a not-found, so a not-found shows
    /// no backend section at all.
    /// </summary>
    bool _backendsFailed;
    public override string Title => _toolset.Label;

    /// The toolset from a current read, dropped when the gateway changed.
    Toolset? Current
    {
        get
        {
            // A profile switch makes the screen show its "isn't on … any more" message rather than
            // another gateway's data.
            if (_model.Profile != _profile)
            {
                return null;
            }

            var list = _model.Toolsets;
            // Null also when the model has no toolset list or no longer lists this toolset by
            // name.
            return list?.FirstOrDefault(t => t.Name == _toolset.Name);
        }
    }

    ToolProvider? Expanded
    {
        get
        {
            // Falls back in order: the provider named in _expanded, then the active one, then the
            // first. It is null with no config or no providers. Example: _expanded is "x", which
            // is no longer listed, and "b" is active, so "b" is open.
            return _config?.Providers.FirstOrDefault(p => p.Name == _expanded)
                ?? _config?.Providers.FirstOrDefault(p => p.IsActive)
                ?? _config?.Providers.FirstOrDefault();
        }
    }
    public override void Shown()
    {
        // Subscribed before the load starts, so model changes during the read also cause a redraw.
        _model.Changed += Render;
        // Not awaited, so Shown returns before the read finishes; Load catches its own read
        // errors.
        Load();
    }

    public override void Hidden()
    {
        _model.Changed -= Render;
    }

    async Task Load()
    {
        var api = _model.Api;
        if (api is null)
        {
            // Returns with _loading still true, so Setup keeps its busy row until a later Load
            // gets past this point.
            return;
        }

        try
        {
            var read = await api.ToolsetConfigAsync(_toolset.Name, _profile);

            if (read is not null)
            {
                _config = read;
                _absent = false;
                _failed = false;

                // Open the active provider by default.
                _expanded ??= (read.Providers.FirstOrDefault(p => p.IsActive)
                    ?? read.Providers.FirstOrDefault())?.Name;

                // Runs after _expanded is settled, because LoadModels reads Expanded to choose
                // which provider's models to fetch.
                await LoadModels();
            }
            else
            {
                _absent = true;
            }
        }
        catch (Exception)
        {
            // A failed refresh keeps the old config and leaves _absent as it was.
            _failed = _config is null;
        }

        // Cleared on success, on a null read and on failure alike, so Setup moves past its busy
        // row in every case.
        _loading = false;

        if (_toolset.Name == "terminal")
        {
            // Backends load whatever happened to the config read.
            await LoadBackends();
        }

        Render();
    }

    async Task LoadModels()
    {
        if (_model.Api is not { } api || Expanded is not { } p)
        {
            // No api or no open provider clears the picker, so Setup shows no Models section.
            _models = null;
            return;
        }

        try
        {
            var read = await api.ToolModelsAsync(_toolset.Name, p.Name, _profile);
            // The user may open another provider while this read is pending. Example: A's read
            // starts, the user taps B, Expand clears _models and fetches B; A's result then
            // arrives, Expanded is B, and A's result is dropped.
            if (Expanded?.Name == p.Name)
            {
                _models = read;
            }
        }
        catch (Exception)
        {
            if (Expanded?.Name == p.Name)
            {
                _models = null;
            }
        }
    }

    async Task LoadBackends()
    {
        if (_model.Api is not { } api)
        {
            return;
        }

        try
        {
            _backends = await api.TerminalBackendsAsync(_profile);
            // A success replaces the whole list and clears any earlier failure.
            _backendsFailed = false;
        }
        catch (Exception e)
        {
            // A failure after a list was read keeps the old list and does not set the flag.
            if (_backends is null)
            {
                _backendsFailed = !CapabilitiesWords.IsNotFound(e);
            }
        }
    }
    async void Flash(string text)
    {
        // Shows the text for four seconds. The clear only happens if the notice is still this
        // text, so an older timer never removes a newer notice. Example: "A" at 0 s, "B" at 2 s;
        // at 4 s A's timer sees "B" and leaves it; at 6 s B clears.
        _notice = text;
        Render();
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (_notice == text)
        {
            _notice = null;
            Render();
        }
    }

    async void Select(ToolProvider provider, string? capability = null)
    {
        // Only one selection runs at a time, and read-only gateways ignore it.
        if (_model.Api is not { } api || _selecting is not null || _model.ReadOnly)
        {
            return;
        }

        _selecting = provider.Name;
        // Opens the chosen provider's section at once, so its keys and models follow it after the
        // reload.
        _expanded = provider.Name;
        Render();

        try
        {
            var needsQuavavan =
                await api.SelectProviderAsync(_toolset.Name, provider.Name, capability, _profile);
            // Replaced on each successful selection, so picking a provider that doesn't need
            // Quavavan removes the note from Runs On.
            _needsQuavavan = needsQuavavan ? provider.Name : null;
            // Config is reread first so IsActive moves to the chosen provider, then the model
            // rereads its tools.
            await Load();
            await _model.ReloadTools();
        }
        catch (Exception e)
        {
            Kit.Fail(Root, $"Couldn’t Select {provider.Name}", CapabilitiesWords.Detail(e));
        }

        // Cleared on both success and failure, so the Use action comes back on the row.
        _selecting = null;
        Render();
    }

    async void Expand(ToolProvider p)
    {
        _expanded = p.Name;
        // Cleared before the fetch so the previous provider's models never appear under the new
        // one. Render runs once now and again when the models arrive.
        _models = null;
        Render();
        await LoadModels();
        Render();
    }

    /// Edits a key through the secret dialog; a removal is confirmed
    /// first.
    async void EditKey(ToolEnvVar v)
    {
        if (_model.ReadOnly || _model.Api is not { } api)
        {
            return;
        }

        // Save carries the entered text and Remove asks to delete; any other result matches no
        // case and changes nothing.
        switch (await SecretDialog.ShowAsync(Root, v.Prompt, v.Key, v.IsSet, v.Placeholder))
        {
            case SecretDialog.Result.Save(var text):
                // Makes Keys show a spinner on this key's row until the save and both reloads end.
                _keyBusy = v.Key;
                Render();
                try
                {
                    await api.SetEnvAsync(v.Key, text, _profile);
                    await Load();
                    await _model.ReloadTools();
                }
                catch (Exception e)
                {
                    Kit.Fail(Root, "Couldn’t Save the Key", CapabilitiesWords.Detail(e));
                }

                _keyBusy = null;
                Render();
                break;
            case SecretDialog.Result.Remove:
                if (!await Kit.Confirm(Root, $"Remove {v.Key}?", $"{_model.BotName} loses this key.",
                        "Remove", destructive: true))
                {
                    // Declining stops before any busy state or api call.
                    break;
                }

                _keyBusy = v.Key;
                Render();
                try
                {
                    await api.DeleteEnvAsync(v.Key, _profile);
                    await Load();
                    await _model.ReloadTools();
                }
                catch (Exception e)
                {
                    Kit.Fail(Root, $"Couldn’t Remove {v.Key}", CapabilitiesWords.Detail(e));
                }

                _keyBusy = null;
                Render();
                break;
        }
    }

    /// Runs the one-time install on the computer running Taltedex, showing the lines as
    /// they come.
    async void RunSetup(string key)
    {
        // Only one install runs at a time; a running install ignores further taps.
        if (_model.Api is not { } api || _install?.Kind == "running" || _model.ReadOnly)
        {
            return;
        }

        // Starting resets the state to running with no text, which also clears an earlier done or
        // failed outcome.
        _install = ("running", "");
        Render();

        // Each line arrives as it happens — no waiting for the finish.
        ActionStatus? last = null;
        try
        {
            await foreach (var s in api.PostSetupAsync(_toolset.Name, key, _profile))
            {
                last = s;
                // Only the last line of each status is kept, cut to at most 300 characters before
                // it goes through McpEntryMask.Phone.Text. Example: a 500-character line keeps
                // characters 0–299. A status with no lines shows no text.
                _install = ("running",
                    s.Lines.Count > 0 ? McpEntryMask.Phone.Text(s.Lines[^1][..Math.Min(300, s.Lines[^1].Length)]) : "");
                Render();
            }
        }
        catch (Exception)
        {
            // A stream error marks the install failed and returns without reloading.
            _install = ("failed", "");
            Render();
            return;
        }

        // Success needs the final status to carry exit code 0. No status at all, or any other
        // code, counts as failed.
        _install = last?.ExitCode == 0 ? ("done", "") : ("failed", "");

        // A finished install changes what the tools need, and you should
        // not have to go back out and in to see it.
        if (_install?.Kind == "done")
        {
            // Only a successful install rereads the config and tools, so provider status and the
            // Needs keys badge can change.
            await Load();
            await _model.ReloadTools();
        }

        Render();
    }

    /// Selects the model the tool uses; it applies to new chats.
    async void SetModel(ToolModel m)
    {
        // Needs the picker to be loaded, and only one model change runs at a time.
        if (_model.Api is not { } api || _models is not { } models ||
            _model.ReadOnly || _settingModel is not null)
        {
            return;
        }

        _settingModel = m.Id;
        Render();
        try
        {
            // Uses the provider the picker was loaded for, which may differ from the row the user
            // last expanded.
            await api.SetToolModelAsync(_toolset.Name, m.Id, models.Provider, _profile);
            // Updated in place rather than reread, so the in-use mark moves to the chosen model
            // without another fetch.
            _models = models with { Current = m.Id };
            Flash($"{m.Display} applies to new chats.");
        }
        catch (Exception e)
        {
            Kit.Fail(Root, $"Couldn’t Select {m.Display}", CapabilitiesWords.Detail(e));
        }

        _settingModel = null;
        Render();
    }

    // Where terminal commands run; a backend that isn't ready is
    // confirmed first.
    async void Pick(TerminalBackend b)
    {
        // Tapping the active backend does nothing, and read-only gateways ignore taps.
        if (b.Active || _model.ReadOnly)
        {
            return;
        }

        if (!b.IsReady)
        {
            // The backend's Detail, when present, comes before the standard warning about new
            // chats losing terminal and file tools.
            var yes = await Kit.Confirm(Root, $"Select {b.Label} Anyway?",
                b.Detail.Length == 0
                    ? "This backend isn’t set up yet. Chats that start after this change will have no "
                      + "terminal or file tools until setup is finished."
                    : $"{b.Detail} Chats that start after this change will have no terminal or file tools until setup is finished.",
                "Select Anyway", destructive: false);
            if (!yes)
            {
                return;
            }
        }

        // Not awaited; SetBackend does its own busy tracking.
        SetBackend(b);
    }

    async void SetBackend(TerminalBackend b)
    {
        // No read-only check here: Pick checks it, and the Use Local row is added only when the
        // gateway is writable.
        if (_model.Api is not { } api || _settingBackend is not null)
        {
            return;
        }

        _settingBackend = b.Name;
        Render();

        try
        {
            await api.SetTerminalBackendAsync(b.Name, _profile);
            // The list is reread so the Active and IsReady flags come from the gateway before the
            // notice names the change.
            await LoadBackends();

            // Say *what* changed.
            Flash(b.Name == "local"
                ? "Terminal commands now run locally. Applies to new chats."
                : $"Terminal commands now run via {b.Label}. Applies to new chats.");
        }
        catch (Exception e)
        {
            Kit.Fail(Root, $"Couldn’t Select {b.Label}", CapabilitiesWords.Detail(e));
        }

        _settingBackend = null;
        Render();
    }

    /// The trailing "in use" glyph the picker lists share.
    static UIElement InUse() => Kit.Also(
        Kit.Glyph("\uE73E", 14, Kit.Accent),
        g => AutomationProperties.SetName(g, "In use"));
    public override void Build(StackPanel page)
    {
        // Null when the profile changed or the toolset is no longer listed; the rest of the page
        // is skipped.
        var t = Current;
        if (t is null)
        {
            page.Children.Add(Kit.Section(null,
                [Kit.Plain($"This tool isn’t on {_model.BotName} any more.", true)]));
            return;
        }

        {
            // Description, then "Needs keys" when unmet.
            var head = new StackPanel { Spacing = 8 };
            head.Children.Add(Kit.Text(string.IsNullOrEmpty(t.Description) ? "No description." : t.Description,
                14, true, false, true));
            if (!t.Configured)
            {
                // The badge appears only while the toolset reports it is not configured.
                head.Children.Add(new Border
                {
                    Child = Kit.Text("Needs keys", 11, false, true, true, Kit.Caution),
                    Padding = new Thickness(10, 3, 10, 3),
                    CornerRadius = new CornerRadius(10),
                    Background = Kit.Brush("SubtleFillColorSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Left
                });
            }

            var top =
                new List<UIElement> { Kit.Pad(head, 12) };
            if (!_model.ReadOnly)
            {
                // Hidden on read-only gateways. The last argument is false while the model lists
                // this toolset in ToolToggling.
                top.Add(Kit.SwitchRow($"On for {_model.BotName}", t.Enabled,
                    on => _model.SetToolset(t, on),
                    !_model.ToolToggling.Contains(t.Name)));
            }

            page.Children.Add(Kit.Section(null, top));
        }

        if (_notice is { } notice)
        {
            page.Children.Add(Kit.Section(null, [Kit.Notice(notice, "\uE73E")]));
        }

        // Most-used tools first.
        var used = t.Tools.OrderByDescending(x => _model.ToolUsage?.GetValueOrDefault(x) ?? 0)
            .ThenBy(x => x, StringComparer.Ordinal).ToList();
        if (used.Count > 0)
        {
            // Shows the first 30 until Show All is tapped.
            var rows = (_showAll ? used.AsEnumerable() : used.Take(30))
                .Select(tool =>
                {
                    var count = _model.ToolUsage?.GetValueOrDefault(tool) ?? 0;
                    // The count column appears only for tools used at least once, formatted by
                    // Toolset.Compact.
                    return Kit.Row(tool, null, null,
                        count > 0 ? Kit.Text($"×{Toolset.Compact(count)}",
                            12, true, false, true) : null, null,
                        false, null, false, null, null, true);
                })
                .ToList();
            // The Show All row is added only when more than 30 tools are hidden by the cap.
            if (used.Count > 30 && !_showAll)
            {
                rows.Add(Kit.Row($"Show All {used.Count}", null, null, null,
                    () =>
                    {
                        _showAll = true;
                        Render();
                    }));
            }

            page.Children.Add(Kit.Section(CapabilitiesWords.Plural(used.Count, "Tool", "Tools"), rows));
        }

        Setup(page, t);

        // When changes take effect, or that they can't be made.
        page.Children.Add(Kit.Section(null, [],
            _model.ReadOnly ? "This gateway is read-only." : "Changes apply to new chats."));
    }
    // The setup sections, then the notes for particular toolsets.
    void Setup(StackPanel page, Toolset t)
    {
        // Checked in order: loading, absent, failed, then config. Because _absent comes before
        // _config, a null reread hides a config read earlier.
        if (_loading)
        {
            page.Children.Add(Kit.Section(null, [Kit.Busy("Loading setup…")]));
        }
        else if (_absent)
        {
            // No provider setup; unmet keys are set in Settings.
            if (!t.Configured)
            {
                // The shortcut appears only when the toolset still reports it is unconfigured.
                page.Children.Add(Kit.Section(null,
                    [Kit.Row("Open Keys", null, null, null,
                        () => Navigator.Open("settings", "keys"))]));
            }
        }
        else if (_failed)
        {
            // A read that failed says so, with a retry.
            page.Children.Add(Kit.Section(null,
                [Kit.Plain("Couldn’t load this tool’s setup.", true),
                 Kit.Pad(Kit.Button("Try Again", () => Load()), 9)]));
        }
        else if (_config is { } config)
        {
            RunsOn(page, config, t);

            if (Expanded is { } p)
            {
                // Keys, install and models describe only the open provider, not every provider.
                Keys(page, p);
                if (p.PostSetup is { } step)
                {
                    OneTime(page, p, step);
                }

                if (_models is { } models)
                {
                    Models(page, models, p);
                }
            }
        }

        // These toolset-specific notes are keyed by name and appear whatever the load state.
        if (t.Name == "terminal")
        {
            Backends(page);
        }

        if (t.Name == "vision")
        {
            page.Children.Add(Kit.Section(null, [],
                "Vision uses your auxiliary model configuration — the image-capable model is picked there, not per-provider here."));
        }

        if (t.Name == "computer_use")
        {
            page.Children.Add(Kit.Section(null, [],
                "Computer Use needs permissions granted on the screen of the computer running Taltedex. " +
                "Set it up in Taltedex there."));
        }

        if (t.Name == "browser")
        {
            page.Children.Add(Kit.Section(null, [],
                $"To let {_model.BotName} browse with your saved logins, turn on Use My Real Browser Profile in Taltedex on the computer running Taltedex."));
        }
    }

    /// The providers the tool can run on: the one in use is checked, another is taken with Use, and
    /// a row opens its own keys and models below.
    void RunsOn(StackPanel page, ToolsetConfig config, Toolset t)
    {
        if (config.Providers.Count == 0)
        {
            // No Runs On section appears when the config lists no providers.
            return;
        }

        var rows = config.Providers.Select(p =>
        {
            // The provider being committed shows progress; the one in use is checked; any other
            // can be taken unless the gateway is read-only.
            UIElement? trailing = _selecting == p.Name ? Kit.Spinner()
                : p.IsActive ? InUse()
                : _model.ReadOnly ? null
                : Kit.RowAction("Use", () => Select(p), $"Use {p.Name} for {t.Label}");
            // The subtitle joins only the non-empty words with " · ". Example: badge "Free", empty
            // tag and no status word give "Free".
            var words = new[] { p.Badge, p.Tag, p.StatusWord ?? "" }.Where(w => w.Length > 0);
            // Tapping the row opens that provider; the open one has a bold title.
            return Kit.Row(p.Name, string.Join(" · ", words), null, trailing, () => Expand(p),
                boldTitle: Expanded?.Name == p.Name);
        }).ToList();

        // A provider that needs Quavavan says so under the list until another selection clears it.
        page.Children.Add(Kit.Section("Runs On", rows,
            _needsQuavavan is { } needs ? $"{needs} needs a Quavavan sign-in. Set it up under Providers in Settings." : null));
    }

    void Keys(StackPanel page, ToolProvider p)
    {
        var rows = new List<UIElement>();
        if (p.EnvVars.Count == 0)
        {
            // With no keys the section gets a placeholder row and the plain title "Keys".
            rows.Add(Kit.Plain("No API key required.", true));
        }

        foreach (var v in p.EnvVars)
        {
            // A spinner replaces the Set/Not Set word while this key saves; an unset key is shown
            // in the caution colour.
            UIElement status = _keyBusy == v.Key
                ? Kit.Spinner()
                : Kit.Text(v.IsSet ? "Set" : "Not Set", 14, false, false, false,
                    v.IsSet ? Kit.Secondary : Kit.Caution);
            // On read-only gateways the row has no tap action.
            rows.Add(Kit.Row(v.Prompt, null, null, status, _model.ReadOnly ? null : () => EditKey(v)));
            if (v.Url is { } url)
            {
                // "Get a Key" — the link the schema already carries.
                rows.Add(Kit.Row("Get a Key", null, Kit.Glyph("\uE8A7", 12, Kit.Accent), null, () => Kit.Open(url)));
            }
        }

        page.Children.Add(Kit.Section(p.EnvVars.Count == 0 ? "Keys" : $"Keys for {p.Name}", rows));
    }

    /// A provider's one-time install step. An action, not a choice, so
    /// it is a section in its own right.
    void OneTime(StackPanel page, ToolProvider p, string key)
    {
        var body = new StackPanel { Spacing = 10 };

        // Null when no install ran on this screen. _install is one field for the whole screen, so
        // one provider's outcome shows under whichever provider is open.
        var state = _install?.Kind;
        switch (state)
        {
            case "done":
                body.Children.Add(Kit.Text($"Setup complete. {key} installed.", 14, false, false, true));
                break;
            case "failed":
                body.Children.Add(Kit.Text(
                    $"Setup finished with errors. Setting up {key} did not finish. Run it again, " +
                    "or check the computer running Taltedex.", 14, false, false, true));
                break;
            default:
                // With no outcome yet, the provider's own Status decides between "installed" and
                // "needs install" wording.
                body.Children.Add(Kit.Text(p.Status == "ready"
                    ? "Installed. Run setup again only if something is broken."
                    : $"This backend needs a one-time install ({key}). It runs on the computer running Taltedex " +
                      "and may take a few minutes.",
                    14, true, false, true));
                break;
        }

        // While running there is no button, only the busy row and the latest printed line.
        if (state == "running")
        {
            body.Children.Add(Kit.Busy("Installing…"));
            // The latest line the install printed.
            if (_install?.Text is { Length: > 0 } line)
            {
                body.Children.Add(Kit.Also(Kit.Text(line, 12, true, false, false),
                    x => x.FontFamily = Kit.Res<FontFamily>("CodeFont")));
            }
        }
        else if (!_model.ReadOnly)
        {
            // The label follows the state: failed gives Run Again; ready or done gives Run Setup
            // Again; anything else gives Run Setup.
            var button = Kit.Also(
                Kit.Button(state == "failed" ? "Run Again" : (p.Status == "ready" || state == "done") ? "Run Setup Again" : "Run Setup",
                    () => RunSetup(key)),
                b => b.HorizontalAlignment = HorizontalAlignment.Left);
            body.Children.Add(button);
        }

        page.Children.Add(Kit.Section("One-Time Install", [Kit.Pad(body, 10)]));
    }
    // The model picker; only the active provider's model can be changed.
    void Models(StackPanel page, ToolModels models, ToolProvider p)
    {
        // The fallback model is marked default. A spinner shows while a model commits, otherwise
        // the in-use mark on Current. Only the active provider's rows respond to taps, and only on
        // writable gateways.
        var rows = models.Models.Select<ToolModel, UIElement>(m => Kit.Row(
            m.Id == models.Fallback ? $"{m.Display} · default" : m.Display,
            m.Caption, null,
            _settingModel == m.Id ? Kit.Spinner() : models.Current == m.Id ? InUse() : null,
            p.IsActive && !_model.ReadOnly ? () => SetModel(m) : null));
        // The footer explains why rows don't respond when this provider is not the active one.
        page.Children.Add(Kit.Section($"Model · {CapabilitiesWords.Plural(models.Models.Count, "model", "models")}", rows,
            p.IsActive ? null : "Select this backend first to change its model."));
    }

    /// Where terminal commands run; each backend is a row with its
    /// readiness.
    void Backends(StackPanel page)
    {
        // Shown only once a list was read. A failure shows a retry row; otherwise no section
        // appears.
        if (_backends is { } backends)
        {
            var active = backends.FirstOrDefault(b => b.Active);
            var rows = backends.Select(b =>
            {
                var lines = new StackPanel { Spacing = 3 };
                if (b.Description.Length > 0)
                {
                    lines.Children.Add(Kit.Text(b.Description, 13, true, false, true));
                }

                // Any status other than ready or "unavailable" reads as Needs setup.
                lines.Children.Add(Kit.Text(b.IsReady ? "Ready" : b.Status == "unavailable" ? "Unavailable" : "Needs setup",
                    12, false, false, true, b.IsReady ? Kit.Success : b.Status == "unavailable" ? Kit.Critical : Kit.Caution));
                // The detail line appears only for a backend that isn't ready.
                if (!b.IsReady && b.Detail.Length > 0)
                {
                    lines.Children.Add(Kit.Text(b.Detail, 12, true, false, true));
                }

                // A spinner shows while this backend commits, otherwise the in-use mark on the
                // active one.
                UIElement status = _settingBackend == b.Name ? Kit.Spinner() : b.Active ? InUse() : null;
                return Kit.Row(b.Label, null, null, status,
                    _model.ReadOnly ? null : () => Pick(b), false, null, true, null, lines);
            }).ToList();
            // Offered only when the active backend isn't ready, isn't local, the gateway is
            // writable and a local backend is listed. It calls SetBackend directly, so it skips
            // Pick's confirmation.
            if (active is { IsReady: false } && active.Name != "local" && !_model.ReadOnly)
            {
                // One tap back to the one that works.
                if (backends.FirstOrDefault(b => b.Name == "local") is { } local)
                {
                    rows.Add(Kit.Row("Use Local", null, null, null, () => SetBackend(local)));
                }
            }

            // The warning shows whenever the active backend isn't ready, including local and on
            // read-only gateways.
            page.Children.Add(Kit.Section("Execution Backend", rows, null, null,
                active is { IsReady: false }
                    ? Kit.Text("This backend is currently selected without full setup — commands will fail until setup is complete.",
                        12, false, false, true, Kit.Critical)
                    : null));
        }
        else if (_backendsFailed)
        {
            page.Children.Add(Kit.Section("Execution Backend",
                [Kit.Plain("Couldn’t load terminal backends", true),
                 Kit.Pad(Kit.Button("Try Again", async () =>
                 {
                     // The retry is awaited before Render, so the new list or the same failure
                     // shows once the read ends.
                     await LoadBackends();
                     Render();
                 }), 9)]));
        }
    }
}
