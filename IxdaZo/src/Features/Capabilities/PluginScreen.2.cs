/*
 * Shows one plugin's details and settings form, and lets the user toggle, update, uninstall or
 * save the plugin through the model's gateway API. Edits live in three dictionaries keyed by
 * schema key. Reset seeds them on the first Shown and again after each save. Build and Settings
 * redraw the page from them whenever Render runs. Changes and Typed compare the edits with the
 * schema's stored values, and that result drives Dirty, Save and LeaveAsync. Every api call passes
 * the profile captured at construction, and Current turns null once the model switches profile or
 * the plugin disappears.
 */
namespace IxdaZo.Features.Capabilities;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Gateways;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

// A plugin's settings.  They live on the gateway, with the same read-only
// reads and dashboard commands the Kanban board uses.
internal sealed class PluginScreen(CapabilitiesModel model, PluginInfo plugin) : Screen {
  /// <summary>
  /// Captured once so that Current can notice when the model has moved to another profile.
  /// </summary>
  private readonly string _profile = model.Profile;
  /// <summary>
  /// Text form of string, enum, number and json fields, compared against TextOf to find changes.
  /// </summary>
  private readonly Dictionary<string, string> _texts = [];
  /// <summary>
  /// Typed secret text only. Reset never seeds it, because stored secrets are not read back, and it
  /// is cleared only after a successful save.
  /// </summary>
  private readonly Dictionary<string, string> _secrets = [];
  private readonly Dictionary<string, bool> _bools = [];
  /// <summary>
  /// _busy guards Update and Uninstall, _saving guards Save, and _reset makes seeding happen once
  /// so edits survive hiding and reshowing the screen.
  /// </summary>
  private bool _busy, _saving, _reset;
  private string? _notice, _fieldError;

  public override string Title => plugin.Title;

  /// <summary>
  /// Null if the profile changed or the plugin is no longer listed, which makes Build show the
  /// "isn't on" message.
  /// </summary>
  private PluginInfo? Current => model.Profile == _profile
      ? model.Plugins?.FirstOrDefault(p => p.Name == plugin.Name) : null;

  /// <summary>
  /// A plugin without a Key cannot be edited here, and Settings then adds a footnote about
  /// updating.
  /// </summary>
  private bool CanEdit => !model.ReadOnly && Current?.Key != null;

  public override void Shown() {
    model.Changed += Render;
    // Seeded only the first time, so coming back to the screen keeps unsaved edits.
    if (!_reset) { Reset(plugin); _reset = true; }
  }

  /// <summary>
  /// Unsubscribes so that a hidden screen stops redrawing on model changes.
  /// </summary>
  public override void Hidden() => model.Changed -= Render;

  /// A field's value as text, so a text box can carry it; empty when unset.
  public static string TextOf(PluginField f) {
    // Value wins over Fallback. With neither, an enum falls back to its first choice so the combo
    // box has a selection, and every other type shows an empty string.
    var node = f.Value ?? f.Fallback;
    if (node is null) return f.Type == "enum" ? f.Choices.FirstOrDefault() ?? "" : "";
    if (node is JsonValue value) {
      if (value.TryGetValue<string>(out var s)) return s;
      // Whole numbers print without a fraction, so 3.0 gives "3" and 2.5 gives "2.5". The 1e15
      // bound keeps the cast to long in range; larger values keep double formatting.
      if (value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<double>(out var d))
        return d == Math.Round(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString(CultureInfo.InvariantCulture);
      if (value.TryGetValue<bool>(out var b)) return b ? "true" : "false";
    }
    // Objects, arrays and other values become indented JSON for the multi-line box.
    return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
  }

  /// <summary>
  /// False unless the stored or fallback value is a JSON true.
  /// </summary>
  private static bool BoolOf(PluginField f) =>
      (f.Value ?? f.Fallback) is JsonValue v && v.TryGetValue<bool>(out var b) && b;

  /// <summary>
  /// Secret fields are skipped here and _secrets is left alone.
  /// </summary>
  private void Reset(PluginInfo p) {
    _texts.Clear();
    _bools.Clear();
    foreach (var f in p.Schema) {
      if (f.Type == "boolean") _bools[f.Key] = BoolOf(f);
      else if (f.Type != "secret") _texts[f.Key] = TextOf(f);
    }
  }

  /// What the edits amount to, keyed by schema key (snake_case).  `Values`
  /// is null and `Error` a message if a number or JSON box doesn't parse.
  private (JsonObject Values, string? Error) Changes(PluginInfo p) {
    // A field is included only when its edited text differs from TextOf. An untouched number box
    // holding "3" therefore adds nothing. The method stops at the first field that fails to parse.
    var values = new JsonObject();
    foreach (var f in p.Schema) {
      switch (f.Type) {
        case "boolean":
          var on = _bools.GetValueOrDefault(f.Key);
          if (on != BoolOf(f)) values[f.Key] = on;
          break;
        case "string" or "enum":
          var s = _texts.GetValueOrDefault(f.Key) ?? "";
          if (s != TextOf(f)) values[f.Key] = s;
          break;
        case "number":
          // Trimmed before comparing, so " 3 " counts as unchanged from "3".
          var raw = (_texts.GetValueOrDefault(f.Key) ?? "").Trim();
          if (raw == TextOf(f)) break;
          // Infinity is rejected as well as unparsable text, so "1e400", which parses to infinity,
          // gets the error.
          if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
              || double.IsInfinity(n)) return (null!, f.Label + ": expected a number");
          values[f.Key] = n;
          break;
        case "json":
          var text = _texts.GetValueOrDefault(f.Key) ?? "";
          if (text != TextOf(f)) {
            var node = J.Parse(text);
            if (node is null) return (null!, f.Label + ": not valid JSON");
            values[f.Key] = node;
          }
          break;
      }
    }
    return (values, null);
  }

  /// The secret fields the user typed, as `(env, value)` — they never go
  /// in the plugin's config.
  private List<(string Env, string Value)> Typed(PluginInfo p) => [
    ..p.Schema
        .Where(f => f.Type == "secret" && f.Env != null
                    && (_secrets.GetValueOrDefault(f.Key) ?? "").Trim().Length > 0)
        .Select(f => (f.Env!, _secrets[f.Key]))
  ];

  /// <summary>
  /// True when a secret was typed, when any field changed, or when a field fails to parse. The
  /// parse-error case keeps Save enabled so the message can be shown.
  /// </summary>
  private bool Dirty {
    get {
      var p = Current;
      if (p is null) return false;
      if (Typed(p).Count > 0) return true;
      var (values, error) = Changes(p);
      return !(values is { Count: 0 } && error == null);
    }
  }

  public override async Task<bool> LeaveAsync() {
    // Asks only when something could be lost; choosing Discard lets navigation proceed.
    if (!CanEdit || !Dirty) return true;
    var dialog = new ContentDialog {
      Title = "Discard Changes?",
      PrimaryButtonText = "Discard",
      CloseButtonText = "Keep Editing",
      DefaultButton = ContentDialogButton.Close,
    };
    return await Kit.Show(Root, dialog) == ContentDialogResult.Primary;
  }

  private async void Save() {
    // Ignores re-entry while a save runs, and needs both an api and a keyed current plugin.
    if (model.Api is not { } api || Current is not { Key: { } key } p || _saving) return;
    _fieldError = null;
    var (values, error) = Changes(p);
    // A parse error is shown under the fields and no gateway call is made.
    if (error is not null) {
      _fieldError = error;
      Render();
      return;
    }
    var typed = Typed(p);
    _saving = true;
    Render();
    try {
      // Secrets first: a changed secret isn't echoed back and would otherwise
      // read as set.  Each goes to the bot's .env file — never to the config.
      foreach (var (env, value) in typed)
        await api.SetEnvAsync(env, value, _profile);
      // The settings call is skipped when only secrets changed.
      if (values.Count > 0)
        await api.PluginAsync(new PluginAction.Settings(key, values), _profile);
      // Cleared only on success, so a failed save keeps the typed secrets for a retry.
      _secrets.Clear();
      await model.ReloadPlugins();
      // Re-seeds from the reloaded plugin so the saved values become the new baseline and Dirty
      // reads false.
      if (Current is { } now) Reset(now);
      Flash(plugin.Name + " settings saved.");
    } catch (Exception e) {
      Kit.Fail(Root, "Couldn’t Save " + plugin.Name + " Settings", McpEntryMask.Phone.Text(e.Detail()));
    }
    // Reached after both success and failure.
    _saving = false;
    Render();
  }

  private async void Flash(string text) {
    _notice = text;
    Render();
    await Task.Delay(TimeSpan.FromSeconds(5));
    // Clears only if no newer notice replaced this one, so an older timer never erases a later
    // message.
    if (_notice == text) { _notice = null; Render(); }
  }

  private async void Update() {
    if (model.Api is not { } api || _busy) return;
    _busy = true;
    Render();
    try {
      // Update is two-step. The first call carries no consent; if the gateway asks for it, the
      // user sees the delta lines and the call is repeated with Consent set.
      var result = await api.PluginAsync(new PluginAction.Update(plugin.Name), _profile);
      if (result.ConsentRequired) {
        if (!await Kit.Confirm(Root, "Update " + plugin.Name + "?",
              string.Join("\n", result.DeltaLines), "Update", destructive: false)) {
          // Declining leaves the plugin unchanged and releases the busy flag.
          _busy = false;
          Render();
          return;
        }
        result = await api.PluginAsync(new PluginAction.Update(plugin.Name, Consent: true), _profile);
      }
      if (result.ScanBlocked)
        Kit.Fail(Root, "Couldn’t Update " + plugin.Name,
            string.Join("\n", new[] {
                "Taltedex’s security scan stopped the update. Nothing changed.",
            }.Concat(result.ScanFindings)));
      else if (result.Unchanged)
        Flash(plugin.Name + " is up to date.");
      else {
        // Stored on the model rather than flashed here, since reloading may change what this
        // screen shows.
        model.PluginNotice = result.NeedsRestart
            ? "Restart your gateway to apply."
            : plugin.Name + " updated.";
        await model.ReloadPlugins();
      }
    } catch (Exception e) {
      Kit.Fail(Root, "Couldn’t Update " + plugin.Name, McpEntryMask.Phone.Text(e.Detail()));
    }
    _busy = false;
    Render();
  }

  private async void Uninstall() {
    if (model.Api is not { } api || _busy) return;
    // Confirmation comes before _busy is set, so a cancelled dialog leaves the buttons untouched.
    if (!await Kit.Confirm(Root, "Uninstall " + plugin.Name + "?",
            "This deletes the plugin’s files from " + model.BotName + " on "
            + "the computer running Taltedex" + ". You can install it again later.",
            "Uninstall", destructive: true)) return;
    _busy = true;
    Render();
    try {
      await api.PluginAsync(new PluginAction.Remove(plugin.Name), _profile);
      model.PluginNotice = plugin.Name + " uninstalled. Restart your gateway to unload it.";
      model.PluginNeedsKeys = false;
      await model.ReloadPlugins();
      // Pops only if this screen is still on top, in case the user navigated away during the call.
      if (ReferenceEquals(Host.Top, this)) Pop();
    } catch (Exception e) {
      Kit.Fail(Root, "Couldn’t Uninstall " + plugin.Name, McpEntryMask.Phone.Text(e.Detail()));
    }
    _busy = false;
    Render();
  }

  public override void Build(StackPanel page) {
    if (Current is not { } p) {
      page.Children.Add(Kit.Section(null,
          Kit.Plain("This plugin isn’t on " + model.BotName + " any more.", true)));
      return;
    }

    var about = new StackPanel { Spacing = 6 };
    if (p.Description.Length > 0) about.Children.Add(Kit.Text(p.Description));
    if (p.Version.Length > 0) about.Children.Add(Kit.Text("Version " + p.Version, 13, true));
    if (p.SourceWords is { } source) about.Children.Add(Kit.Text(source, 13, true));
    var rows = new List<UIElement> { Kit.Pad(about, 12) };
    // The toggle is disabled while the model is already switching this plugin.
    if (p.Key is not null && !model.ReadOnly)
      rows.Add(Kit.SwitchRow("On for " + model.BotName, p.Enabled,
          on => model.SetPlugin(p, on), enabled: !model.PluginBusy.Contains(p.Name)));
    page.Children.Add(Kit.Section(null, rows, p.HasDesktopHalf && !p.IsKanban
        ? "Part of this plugin shows only in Taltedex on a computer." : null));

    if (_notice is { } note) page.Children.Add(Kit.Section(null, Kit.Notice(note, "\uE73E")));

    // Management rows appear only when writable and there is something to do.
    if (!model.ReadOnly && (p.UpdateAvailable || p.CanUninstall)) {
      var management = new List<UIElement>();
      if (p.UpdateAvailable)
        management.Add(Kit.Row(_busy ? "Updating…" : "Update to " + (p.NewVersion ?? "the Latest Version"),
            onClick: _busy ? null : Update));
      if (p.CanUninstall)
        management.Add(Kit.Pad(Kit.Also(Kit.Button("Uninstall", Uninstall, enabled: !_busy),
            b => b.Foreground = Kit.Critical)));
      page.Children.Add(Kit.Section(null, management));
    }

    if (p.Schema.Count > 0) Settings(page, p);
  }

  private void Settings(StackPanel page, PluginInfo p) {
    // Read once so every control in this pass agrees on editability.
    var editable = CanEdit;
    var rows = new List<UIElement>();
    foreach (var f in p.Schema) {
      var column = new StackPanel { Spacing = 6 };
      var label = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
      label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = f.Label });
      if (!f.Required)  // Taltedex dims an optional label.
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run {
          Text = " (optional)", Foreground = Kit.Secondary,
        });

      switch (f.Type) {
        case "boolean":
          // Redraws on each toggle so the Save button's enabled state follows Dirty.
          var switcher = Kit.Switch(_bools.GetValueOrDefault(f.Key), f.Label, on => {
            _bools[f.Key] = on;
            Render();
          }, editable);
          var line = new Grid();
          line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
          line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
          line.Children.Add(label);
          Grid.SetColumn(switcher, 1);
          line.Children.Add(switcher);
          column.Children.Add(line);
          break;
        case "enum":
          column.Children.Add(label);
          var box = new ComboBox { IsEnabled = editable, MinWidth = 180 };
          foreach (var choice in f.Choices) box.Items.Add(choice);
          // A stored value not among the choices leaves nothing selected.
          box.SelectedItem = _texts.GetValueOrDefault(f.Key);
          box.SelectionChanged += (_, _) => {
            if (box.SelectedItem is string s) { _texts[f.Key] = s; Render(); }
          };
          AutomationProperties.SetName(box, f.Label);
          column.Children.Add(box);
          break;
        case "secret" when f.Env is not null:
          column.Children.Add(label);
          // The placeholder only signals that a value exists, and the box refills from _secrets so
          // a redraw keeps what was typed.
          var pw = new PasswordBox {
            PlaceholderText = f.HasValue ? "•••••••• (set)" : "",
            Password = _secrets.GetValueOrDefault(f.Key) ?? "",
            IsEnabled = editable,
          };
          pw.PasswordChanged += (_, _) => {
            // Redraws only when Dirty flips, so typing does not rebuild the page on every
            // keystroke.
            var before = Dirty;
            _secrets[f.Key] = pw.Password;
            if (Dirty != before) Render();
          };
          AutomationProperties.SetName(pw, f.Label);
          AutomationProperties.SetHelpText(pw, "Saved as " + f.Env + " on the computer running Taltedex");
          column.Children.Add(pw);
          break;
        case "secret":  // No Env to save it as.
          column.Children.Add(label);
          column.Children.Add(Kit.Text("Set this one on the computer running Taltedex.", 12, true));
          break;
        case "json" or "string" or "number":
          column.Children.Add(label);
          var tb = new TextBox {
            Text = _texts.GetValueOrDefault(f.Key) ?? "",
            IsEnabled = editable,
            IsSpellCheckEnabled = false,
            PlaceholderText = f.Type == "json" ? "" : f.Label,
          };
          if (f.Type == "json") {
            tb.AcceptsReturn = true;
            tb.MinHeight = 80;
            tb.MaxHeight = 220;
            tb.FontFamily = Kit.Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont");
            tb.TextWrapping = TextWrapping.Wrap;
          }
          if (f.Type == "number")
            tb.InputScope = new Microsoft.UI.Xaml.Input.InputScope {
              Names = { new Microsoft.UI.Xaml.Input.InputScopeName(
                  Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) },
            };
          // Text is recorded on every change but redrawn only on leaving the box, which then
          // updates the Save button.
          tb.LostFocus += (_, _) => Render();
          tb.TextChanged += (_, _) => _texts[f.Key] = tb.Text;
          AutomationProperties.SetName(tb, f.Label);
          column.Children.Add(tb);
          break;
        // The value is passed through McpEntryMask.Phone.Text before display.
        default:  // An unrecognized Taltedex field shows, read-only.
          column.Children.Add(label);
          column.Children.Add(Kit.Text(McpEntryMask.Phone.Text(TextOf(f)), 13, true));
          break;
      }

      // Taltedex shows any schema `description` below the value, dimmed.
      var note = string.Join(" ", new[] {
        f.Description,
        f.Type == "secret" && f.Env is not null
            ? "Saved as a secret on the computer running Taltedex. Leave blank to keep the current value." : "",
      }.Where(x => x.Length > 0));
      if (note.Length > 0) column.Children.Add(Kit.Text(note, 12, true));
      rows.Add(Kit.Pad(column));
    }

    if (_fieldError is { } bad) rows.Add(Kit.Pad(Kit.Text(bad, 13, false, false, true, Kit.Critical)));
    // Enabled only when not saving and something differs from the stored values.
    if (editable) rows.Add(Kit.Pad(Kit.Button(_saving ? "Saving…" : "Save Settings", Save,
        enabled: !_saving && Dirty)));
    // A plugin without a Key gets a footnote pointing at HostWord.UpdateTarget.
    page.Children.Add(Kit.Section("Settings", rows,
        p.Key is null ? "Update Taltedex on " + HostWord.UpdateTarget + " to change these here." : null));
  }
}
