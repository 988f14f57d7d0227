/*
 * Shows one plugin from the model's catalog and edits its settings, all scoped to the profile that
 * was active when the screen opened. Edits are kept locally while the user works: text and choice
 * fields in _texts, booleans in _bools and typed secrets in _secrets, each compared with the
 * plugin's stored values to decide what is dirty. Save checks the edits first, then sends secrets
 * to the env store, then sends the changed settings. After that it reloads the catalog and
 * re-seeds the local edits from the fresh copy. Update and Uninstall share one busy flag, and
 * every state change ends in Render so the page is rebuilt from Current.
 */
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Gateways;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxdaZo.Features.Capabilities;

/// <summary>One plugin: its on/off switch, its real description, its settings, how to update it, remove it.
/// The switch names the bot, so it scopes to the bot the catalog was read from.</summary>
internal sealed class PluginScreen : Screen
{
    private readonly CapabilitiesModel _model;
    private readonly PluginInfo _plugin;
    private readonly string _profile;
    /// <summary>
    /// Edited text for string, enum, number and json fields, keyed by field key; seeded by Reset.
    /// </summary>
    private readonly Dictionary<string, string> _texts = new();
    /// <summary>
    /// Secrets typed but not yet saved; Reset never touches this, so only a successful Save clears
    /// it.
    /// </summary>
    private readonly Dictionary<string, string> _secrets = new();
    private readonly Dictionary<string, bool> _bools = new();
    /// <summary>
    /// _busy covers Update and Uninstall together, _saving covers Save, and _reset records that the
    /// first seeding has happened.
    /// </summary>
    private bool _busy, _saving, _reset;
    private string? _notice, _fieldError;

    public PluginScreen(CapabilitiesModel model, PluginInfo plugin)
    {
        _model = model;
        _plugin = plugin;
        // The profile is fixed here, so the model must already have one when the screen is built;
        // every later call sends this profile, not whatever the model holds then.
        _profile = _model.Profile!;
    }

    public override string Title => _plugin.Title;
    /// <summary>
    /// Null once the model has moved to another profile or the plugin is gone from the reloaded
    /// list, which makes the other members stop editing and saving.
    /// </summary>
    private PluginInfo? Current => _model.Profile != _profile ? null : _model.Plugins?.FirstOrDefault(p => p.Name == _plugin.Name);
    private bool CanEdit => !_model.ReadOnly && Current?.Key is not null;

    public override void Shown()
    {
        _model.Changed += Render;
        // Seeding happens only on the first show, so edits in progress survive being hidden and
        // shown again.
        if (!_reset) { Reset(_plugin); _reset = true; }
    }

    /// <summary>
    /// Unsubscribing here keeps a hidden screen from rebuilding on model changes.
    /// </summary>
    public override void Hidden() => _model.Changed -= Render;

    /// <summary>
    /// Gives the baseline text for a field, which Changes compares edits against.
    /// </summary>
    public static string TextOf(PluginField f)
    {
        var value = f.Value ?? f.Fallback;
        // A field with neither a value nor a fallback shows empty text, but an enum shows its
        // first choice if it has one.
        if (value is null) return f.Type == "enum" ? f.Choices.FirstOrDefault() ?? "" : "";
        if (value is JsonValue ok && ok.TryGetValue<string>(out var text)) return text;
        // Whole numbers drop the fraction: 3.0 gives "3", 2.5 stays "2.5", and 1e16 is past the
        // limit, so it prints as "1E+16" instead of a long cast.
        if (value is JsonValue num && num.GetValueKind() == JsonValueKind.Number && num.TryGetValue<double>(out var n))
            return n == Math.Round(n) && Math.Abs(n) < 1e15 ? ((long)n).ToString(CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture);
        if (value is JsonValue b && b.TryGetValue<bool>(out var flag)) return flag ? "true" : "false";
        // Objects and arrays fall through to here and are shown as indented JSON.
        return value.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Anything that is not a JSON true, including a missing value, counts as off.
    /// </summary>
    private static bool BoolOf(PluginField f) => (f.Value ?? f.Fallback) is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Rebuilds text and boolean edits from p's values; secret fields get no text entry because
    /// their stored value is never shown.
    /// </summary>
    private void Reset(PluginInfo p)
    {
        _texts.Clear();
        _bools.Clear();
        foreach (var f in p.Schema)
        {
            if (f.Type == "boolean") _bools[f.Key] = BoolOf(f);
            else if (f.Type != "secret") _texts[f.Key] = TextOf(f);
        }
    }

    /// <returns>The changed fields worth saving, or a field error naming the first one that won’t parse.</returns>
    private (JsonObject? values, string? error) Changes(PluginInfo p)
    {
        // Only fields whose edit differs from the baseline go in, so an untouched form gives an
        // empty object.
        var values = new JsonObject();
        foreach (var f in p.Schema)
        {
            JsonNode node;
            switch (f.Type)
            {
                case "boolean":
                    var boolNow = _bools.GetValueOrDefault(f.Key);
                    // Equal to the stored value means nothing changed for this switch.
                    if (boolNow == BoolOf(f)) continue;
                    values[f.Key] = boolNow;
                    continue;
                case "string":
                case "enum":
                    var text = _texts.GetValueOrDefault(f.Key) ?? "";
                    if (text == TextOf(f)) continue;
                    values[f.Key] = text;
                    continue;
                case "number":
                    // Spaces around a number are ignored, so "3 " against a stored 3 counts as
                    // unchanged.
                    var typed = (_texts.GetValueOrDefault(f.Key) ?? "").Trim();
                    if (typed == TextOf(f)) continue;
                    // The first number that fails to parse or parses as infinite ends the whole
                    // scan with that field's label as the error.
                    if (!double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsInfinity(number))
                        return (null, f.Label + ": expected a number");
                    values[f.Key] = number;   // a plain number, never a string
                    continue;
                case "json":
                    var raw = _texts.GetValueOrDefault(f.Key) ?? "";
                    if (raw == TextOf(f)) continue;
                    // A null parse result is reported as invalid JSON for this field.
                    node = Taltedex.Core.J.Parse(raw)!;
                    if (node is null) return (null, f.Label + ": not valid JSON");
                    values[f.Key] = node;     // nested objects and arrays stay nested
                    continue;
                default: continue;   // secrets are saved to Taltedex’s .env store, not the profile
            }
        }
        return (values, null);
    }

    /// <summary>The secret fields with a value worth sending: typed as a setting, but stored in the <c>.env</c> store.</summary>
    private List<(string env, string value)> Typed(PluginInfo p) =>
        p.Schema.Where(f => f.Type == "secret" && f.Env is not null && (_secrets.GetValueOrDefault(f.Key) ?? "").Trim().Length > 0)
            .Select(f => (f.Env!, _secrets[f.Key])).ToList();

    /// <summary>
    /// A field that fails to parse still counts as dirty, so Save stays enabled and can report the
    /// error.
    /// </summary>
    private bool Dirty => Current is { } p && (Typed(p).Count > 0 || Changes(p) is { values.Count: > 0 } or { error: not null });

    public override async Task<bool> LeaveAsync()
    {
        // Read-only screens, and screens with nothing changed, leave without asking.
        if (!CanEdit || !Dirty) return true;
        var dialog = new ContentDialog { Title = "Discard Changes?", PrimaryButtonText = "Discard", CloseButtonText = "Keep Editing", DefaultButton = ContentDialogButton.Close };
        // Only the Discard button allows leaving; closing the dialog keeps the user here.
        return await Kit.Show(Root, dialog) == ContentDialogResult.Primary;
    }

    private async void Save()
    {
        // Needs an API, a current plugin with a key and no save already running, so a double click
        // can't send twice.
        if (_model.Api is not { } api || Current is not { Key: { } key } p || _saving) return;
        _fieldError = null;
        var (values, error) = Changes(p);
        // Validation runs before any request, so a bad number or JSON value never leaves secrets
        // half-saved.
        if (error is not null) { _fieldError = error; Render(); return; }  // say which field, before anything else is spent
        var typed = Typed(p);
        _saving = true; Render();
        try
        {
            // Secrets are sent one at a time before the settings; if one fails, the catch skips
            // the rest and keeps all edits.
            foreach (var (env, value) in typed) await api.SetEnvAsync(env, value, _profile);   // a secret goes to the .env store
            if (values!.Count > 0) await api.PluginAsync(new PluginAction.Settings(key, values), _profile);
            // Clearing only after every send succeeds means a failed save leaves the typed secrets
            // in place to retry.
            _secrets.Clear();
            await _model.ReloadPlugins();
            // Re-seeding from the reloaded plugin makes the saved values the new baseline, so
            // Dirty goes back to false.
            if (Current is { } fresh) Reset(fresh);
            Flash(_plugin.Name + " settings saved.");
        }
        catch (Exception ex)
        {
            Kit.Fail(Root, "Couldn’t Save " + _plugin.Name + " Settings", McpEntryMask.Phone.Text(CapabilitiesWords.Detail(ex)));
        }
        // Runs after both success and failure, so the Saving state always ends.
        _saving = false; Render();
    }

    private async void Flash(string text)
    {
        _notice = text; Render();
        await Task.Delay(TimeSpan.FromSeconds(5));
        // A newer notice shown within the five seconds is left alone; only the text this call set
        // gets cleared.
        if (_notice == text) { _notice = null; Render(); }
    }

    private async void Update()
    {
        if (Current is not { } p || _busy) return;
        _busy = true; Render();
        // The finally block clears the busy flag even if the update flow throws.
        try { await PluginUpdateFlow.UpdateSingleAsync(Root, _model, p, _profile); }
        finally { _busy = false; Render(); }
    }

    private async void Uninstall()
    {
        if (_model.Api is not { } api || _busy) return;
        // Nothing happens unless the user confirms.
        if (!await Kit.Confirm(Root, "Uninstall " + _plugin.Name + "?", "This deletes the plugin’s files from " + _model.BotName + " on the computer running Taltedex. You can install it again later.", "Uninstall", true)) return;
        _busy = true; Render();
        try
        {
            await api.PluginAsync(new PluginAction.Remove(_plugin.Name), _profile);
            _model.PluginNotice = _plugin.Name + " uninstalled. Restart your gateway to unload it.";
            _model.PluginNeedsKeys = false;
            await _model.ReloadPlugins();
            // Pops only while this screen is still on top, so a screen the user moved to during
            // the request is not closed.
            if (ReferenceEquals(Host.Top, this)) Pop();
        }
        catch (Exception ex)
        {
            Kit.Fail(Root, "Couldn’t Uninstall " + _plugin.Name, McpEntryMask.Phone.Text(CapabilitiesWords.Detail(ex)));
        }
        // Also reached after a failure, which leaves the user on this screen to try again.
        _busy = false; Render();
    }

    public override void Build(StackPanel page)
    {
        // Shown when the profile changed or the plugin disappeared after a reload.
        if (Current is not { } p)
        {
            page.Children.Add(Kit.Section(null, [Kit.Plain("This plugin isn’t on " + _model.BotName + " any more.", secondary: true)]));
            return;
        }
        var info = new StackPanel { Spacing = 6 };
        if (p.Description.Length > 0) info.Children.Add(Kit.Text(p.Description));
        if (p.Version.Length > 0) info.Children.Add(Kit.Text("Version " + p.Version, 13, secondary: true));
        if (p.SourceWords is { } source) info.Children.Add(Kit.Text(source, 13, secondary: true));
        var rows = new List<UIElement> { Kit.Pad(info, 12) };
        if (p.Key is not null && !_model.ReadOnly)
            rows.Add(Kit.SwitchRow("On for " + _model.BotName, p.Enabled, on => _model.SetPlugin(p, on), !_model.PluginBusy.Contains(p.Name)));
        page.Children.Add(Kit.Section(null, rows, p.HasDesktopHalf && !p.IsKanban ? "Part of this plugin shows only in Taltedex on a computer." : null));

        if (_notice is { } n) page.Children.Add(Kit.Section(null, [Kit.Notice(n, "\uE73E")]));
        // The actions section appears only when there is an update or an uninstall to offer.
        if (!_model.ReadOnly && (p.UpdateAvailable || p.CanUninstall))
        {
            var actions = new List<UIElement>();
            if (p.UpdateAvailable)
            {
                var shown = PluginUpdateFlow.DisplayUpdateVersion(p);
                // While busy, the row shows progress and has no action, so it can't be started
                // twice.
                actions.Add(Kit.Row(_busy ? "Updating…" : "Update to " + (shown ?? "the Latest Version"), click: _busy ? null : Update));
            }
            if (p.CanUninstall) actions.Add(Kit.Pad(Kit.Also(Kit.Button("Uninstall", Uninstall, enabled: !_busy), b => b.Foreground = Kit.Critical), 9));
            page.Children.Add(Kit.Section(null, actions));
        }
        if (p.Schema.Count > 0) Settings(page, p);
    }

    private void Settings(StackPanel page, PluginInfo p)
    {
        var canEdit = CanEdit;
        var rows = new List<UIElement>();
        // Read-only screens get no save button, and Recheck then does nothing.
        var saveBtn = canEdit ? Kit.Button(_saving ? "Saving…" : "Save Settings", Save, enabled: !_saving && Dirty) : null;
        // Updates just the button's enabled state instead of calling Render, so typing never
        // rebuilds the field being edited.
        void Recheck() { if (saveBtn is not null) saveBtn.IsEnabled = !_saving && Dirty; }
        foreach (var f in p.Schema)
        {
            var field = new StackPanel { Spacing = 6 };
            var label = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
            label.Inlines.Add(new Run { Text = f.Label });
            if (!f.Required) label.Inlines.Add(new Run { Text = " (optional)", Foreground = Kit.Secondary });
            switch (f.Type)
            {
                case "boolean":
                    var toggle = Kit.Switch(_bools.GetValueOrDefault(f.Key), f.Label, on => { _bools[f.Key] = on; Recheck(); }, canEdit);
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(label);
                    Grid.SetColumn(toggle, 1);
                    row.Children.Add(toggle);
                    field.Children.Add(row);
                    break;
                case "enum":
                    field.Children.Add(label);
                    var box = new ComboBox { IsEnabled = canEdit, MinWidth = 180 };
                    foreach (var choice in f.Choices) box.Items.Add(choice);
                    box.SelectedItem = _texts.GetValueOrDefault(f.Key);
                    // A null selection is ignored, so clearing the box never writes an empty
                    // value.
                    box.SelectionChanged += (_, _) => { if (box.SelectedItem is string pick) { _texts[f.Key] = pick; Recheck(); } };
                    AutomationProperties.SetName(box, f.Label);
                    field.Children.Add(box);
                    break;
                case "secret":
                    field.Children.Add(label);
                    if (f.Env is null)
                    {
                        field.Children.Add(Kit.Text("Set this one on the computer running Taltedex.", 12, secondary: true));
                        break;
                    }
                    // The box starts with any unsaved secret; a stored secret is only hinted at in
                    // the placeholder, never loaded.
                    var pw = new PasswordBox { PlaceholderText = f.HasValue ? "•••••••• (set)" : "", Password = _secrets.GetValueOrDefault(f.Key) ?? "", IsEnabled = canEdit };
                    pw.PasswordChanged += (_, _) => { _secrets[f.Key] = pw.Password; Recheck(); };
                    AutomationProperties.SetName(pw, f.Label);
                    AutomationProperties.SetHelpText(pw, "Saved as " + f.Env + " on the computer running Taltedex");
                    field.Children.Add(pw);
                    break;
                case "json":
                case "string":
                case "number":
                    field.Children.Add(label);
                    // Number and string boxes use the label as a placeholder; JSON boxes get none.
                    var tb = new TextBox { IsEnabled = canEdit, IsSpellCheckEnabled = false, PlaceholderText = f.Type == "json" ? "" : f.Label };
                    if (f.Type == "json")
                    {
                        tb.AcceptsReturn = true;
                        tb.MinHeight = 80;
                        tb.MaxHeight = 220;
                        tb.FontFamily = Kit.Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont");
                        tb.TextWrapping = TextWrapping.Wrap;
                    }
                    if (f.Type == "number") tb.InputScope = new InputScope { Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } } };
                    tb.Text = _texts.GetValueOrDefault(f.Key) ?? "";
                    tb.TextChanged += (_, _) => { _texts[f.Key] = tb.Text; Recheck(); };
                    AutomationProperties.SetName(tb, f.Label);
                    field.Children.Add(tb);
                    break;
                default:
                    field.Children.Add(label);
                    // Field types without an editor show their value as read-only text.
                    field.Children.Add(Kit.Text(McpEntryMask.Phone.Text(TextOf(f)), 13, secondary: true));
                    break;
            }
            // Joins the field's description with the secret hint, dropping whichever is empty.
            var note = string.Join(" ", new[] { f.Description, f.Type == "secret" && f.Env is not null ? "Saved as a secret on the computer running Taltedex. Leave blank to keep the current value." : "" }.Where(x => x.Length > 0));
            if (note.Length > 0) field.Children.Add(Kit.Text(note, 12, secondary: true));
            rows.Add(Kit.Pad(field, 9));
        }
        if (_fieldError is { } fieldError) rows.Add(Kit.Pad(Kit.Text(fieldError, 13, color: Kit.Critical), 9));
        if (saveBtn is not null) rows.Add(Kit.Pad(saveBtn, 9));
        // Without a key the fields show but can't be edited, and the footer says how to enable
        // editing.
        page.Children.Add(Kit.Section("Settings", rows, p.Key is null ? "Update Taltedex on " + HostWord.UpdateTarget + " to change these here." : null));
    }
}
