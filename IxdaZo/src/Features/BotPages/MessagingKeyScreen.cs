/*
 * Edits a single key of a messaging platform's settings through the shared MessagingModel. Build
 * rereads the key from the model on every redraw, so the status, the placeholder and the Remove
 * button follow whatever the model now holds. One input control is reused across redraws and moved
 * into each new layout. Save and Remove share the _busy and _failure state: each sets busy,
 * redraws with disabled buttons, awaits the model, then on the UI thread records any failure and
 * clears busy before redrawing. Typed text is wiped after a successful save and whenever the
 * screen is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Taltedex.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WUC = Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// Add, replace, or remove one secret in a messaging channel's
/// settings, reached from a platform's own page. The screen is
/// scoped to the platform and key it was opened for: Save calls
/// the model's SaveKey to store the typed value, and Remove calls
/// the model's RemoveKey to clear it.
/// </summary>
internal sealed class MessagingKeyScreen : Screen
{
    private readonly MessagingModel _model;
    private readonly string _platformId;
    private readonly string _keyName;
    private readonly TextBox _plain;
    private readonly PasswordBox _secret;
    /// <summary>
    /// Switches the Save button's caption to "Saved" until the next edit to either field.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Blocks a second Save or Remove while one is awaiting the model, and disables both buttons
    /// meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Shown in a red card at the top of the next Build; cleared when a new Save or Remove starts.
    /// </summary>
    private string? _failure;

    public MessagingKeyScreen(MessagingModel model, string platformId, string keyName)
    {
        _model = model;
        _platformId = platformId;
        _keyName = keyName;
        _plain = new TextBox { IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        _secret = new PasswordBox();
    }

    /// <summary>
    /// Looked up fresh on each access. When the platform or the key is missing from the model, a
    /// fallback built from the key name with empty strings and false flags is used, so Build still
    /// renders.
    /// </summary>
    private MessagingEnvVar Key =>
        _model.Platform(_platformId)?.Vars.FirstOrDefault(v => v.Key == _keyName)
        ?? new MessagingEnvVar(_keyName, "", "", false, false);

    private string PlatformName => _model.Platform(_platformId)?.Name ?? _platformId;

    public override string Title => Key.Label;

    /// <summary>
    /// Reads from whichever field Build shows for this key, so the value saved matches what was
    /// typed.
    /// </summary>
    private string Typed => Key.IsPassword ? _secret.Password : _plain.Text;

    public override void Shown()
    {
        // Typing after a save turns the caption back from "Saved" to "Save"; the redraw happens
        // only on that transition, not on every keystroke.
        _plain.TextChanged += (_, _) => { if (_saved) { _saved = false; Redraw(); } };
        _secret.PasswordChanged += (_, _) => { if (_saved) { _saved = false; Redraw(); } };
        // Both fields share one automation id, and Build places only one of them in the layout.
        AutomationProperties.SetAutomationId(_plain, "env-editor.field");
        AutomationProperties.SetAutomationId(_secret, "env-editor.field");
    }

    /// <summary>A typed value must not survive a trip away, even
    /// one abandoned unsaved.</summary>
    public override void Left()
    {
        _plain.Text = "";
        _secret.Password = "";
    }

    public override UIElement Build()
    {
        var key = Key;
        var col = Kit.Column(out var s);
        if (_failure is not null)
        {
            var failure = Kit.Text(_failure, 13, Kit.Red);
            s.Children.Add(Kit.Card(Kit.Row(failure)));
            s.Children.Add(new Border { Height = 12 });
        }
        var name = Kit.SectionLabel(key.Key);
        name.FontFamily = Kit.Res<FontFamily>("CodeFont");
        s.Children.Add(name);
        var facts = new List<UIElement> { Kit.Fact("Status", key.IsSet ? "Set on Your Gateway" : "Not Set") };
        if (key.IsSet && MessagingEnvVar.Preview(key.RedactedValue) is { } preview)
            facts.Add(Kit.Fact("Saved", preview));
        s.Children.Add(Kit.Card(facts.ToArray()));
        s.Children.Add(Kit.SectionLabel(key.IsSet ? "Replace" : "Add"));
        Control input = key.IsPassword ? _secret : _plain;
        // The same control survives redraws, so it is detached from the panel built by the
        // previous Build before being added again, since a XAML element can have only one parent.
        if (input.Parent is Panel oldParent) oldParent.Children.Remove(input);
        if (key.IsPassword) _secret.PlaceholderText = key.IsSet ? "New value" : "Value";
        else _plain.PlaceholderText = key.IsSet ? "New value" : "Value";
        var save = Kit.Push(_saved ? "Saved" : "Save", () => _ = Save());
        // Disabled while a Save or Remove is in flight or while the host is offline.
        save.IsEnabled = !_busy && Host.Online;
        AutomationProperties.SetAutomationId(save, "env-editor.save");
        var row = new StackPanel { Spacing = 8 };
        row.Children.Add(input);
        row.Children.Add(save);
        s.Children.Add(Kit.Card(Kit.Row(row)));
        if (key.Description.Length > 0)
            s.Children.Add(Kit.Footer(key.Description));
        // Only absolute https links get a button; relative or malformed URLs, and any other
        // scheme, show nothing.
        if (Uri.TryCreate(key.Url, UriKind.Absolute, out var link) && link.Scheme == "https")
        {
            s.Children.Add(new Border { Height = 12 });
            s.Children.Add(Kit.Card(Kit.Row(new HyperlinkButton { Content = "Get a Key", NavigateUri = link })));
        }
        if (key.IsSet)
        {
            s.Children.Add(new Border { Height = 16 });
            var remove = Kit.Push("Remove Key", () => _ = Remove(), destructive: true);
            remove.IsEnabled = !_busy && Host.Online;
            AutomationProperties.SetAutomationId(remove, "env-editor.remove");
            s.Children.Add(remove);
            s.Children.Add(Kit.Footer(MessagingWords.RemoveKeyFooter(key.Key, PlatformName)));
        }
        return col;
    }

    /// <summary>Stores the typed value for this key, then clears
    /// the input and marks the screen as saved.</summary>
    private async Task Save()
    {
        // Returns without work when another operation is running or nothing was typed, so an empty
        // value never reaches SaveKey.
        if (_busy)
            return;
        var value = Typed;
        if (value.Length == 0)
            return;
        _busy = true;
        _failure = null;
        // Redraws before awaiting so the buttons show as disabled at once.
        Redraw();
        try
        {
            await _model.SaveKey(_platformId, _keyName, value);
            // Only on success are the fields wiped and the caption switched to Saved; after a
            // failure the typed value stays for another try.
            Host.Ui(() =>
            {
                _plain.Text = "";
                _secret.Password = "";
                _saved = true;
            });
        }
        catch (Exception ex)
        {
            Host.Ui(() => _failure = PagesRest.Reason(ex));
        }
        // Runs after both success and failure, releasing busy and redrawing once so any failure
        // text appears.
        Host.Ui(() =>
        {
            _busy = false;
            Redraw();
        });
    }

    /// <summary>Asks for confirmation, then clears this key.</summary>
    private async Task Remove()
    {
        if (_busy)
            return;
        // Cancelling the dialog leaves all state untouched.
        if (!await Kit.Confirm(Root, $"Remove {Key.Label}?", MessagingWords.RemoveKeyFooter(Key.Key, PlatformName), "Remove Key", true))
            return;
        _busy = true;
        _failure = null;
        Redraw();
        try
        {
            // No local state changes on success: the Redraw below rereads Key, so the model's
            // IsSet decides whether the Remove button goes away.
            await _model.RemoveKey(_platformId, _keyName);
        }
        catch (Exception ex)
        {
            Host.Ui(() => _failure = PagesRest.Reason(ex));
        }
        Host.Ui(() =>
        {
            _busy = false;
            Redraw();
        });
    }
}
