/*
 * A WinUI control that shows live transcript text in a trimmed, colour-coded TextBlock and, when
 * editable, swaps in a TextBox on click. Update and UpdatePlain store the latest text in _last and
 * render it through LiveWordsDisplay.Format unless an edit is in progress. Clicking copies
 * _last.Text into the editor, each keystroke raises WordsEdited, and losing focus trims the edit
 * back into _last and re-renders. Reset clears the state and hides the control.
 */
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace IxdaZo.Features.Voice;

public sealed class LiveWordsView : UserControl
{
    private readonly TextBlock _display;
    private readonly TextBox _editor;
    private bool _editable;
    private bool _editing;
    /// <summary>
    /// Updates that arrive during an edit are stored here without being rendered, and ExitEdit then
    /// replaces them with the edited text.
    /// </summary>
    private LiveWordsText _last = LiveWordsText.Empty;

    public event Action<string>? WordsEdited;

    public LiveWordsView(int maxLines = 2)
    {
        Visibility = Visibility.Collapsed; // hidden until there's something to show
        AutomationProperties.SetAutomationId(this, "voice.liveWords");

        _display = new TextBlock
        {
            FontSize = 13,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = Math.Max(1, maxLines),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _display.PointerPressed += OnDisplayPressed;

        _editor = new TextBox
        {
            FontSize = 13,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Edit transcript…",
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_editor, "voice.liveWords.editor");
        // The _editing guard means text changes made outside an edit session raise no WordsEdited.
        _editor.TextChanged += (_, _) => { if (_editing) WordsEdited?.Invoke(_editor.Text); };
        // Leaving the box commits the edit, so focus loss is the only way out of edit mode besides
        // IsEditable being set to false.
        _editor.LostFocus += (_, _) => ExitEdit();

        var grid = new Grid();
        grid.Children.Add(_display);
        grid.Children.Add(_editor);

        Content = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(8),
            Child = grid,
        };
    }

    /// <summary>Allow click-to-edit.</summary>
    public bool IsEditable
    {
        get => _editable;
        set
        {
            _editable = value;
            // Turning editing off mid-edit commits what was typed rather than discarding it.
            if (!value && _editing) ExitEdit();
            ToolTipService.SetToolTip(this, value ? "Click to edit transcript" : null);
        }
    }

    /// <summary>Show the (heard-words-first) display. Hidden when nothing to show and
    /// <paramref name="showWhenEmpty"/> is false.</summary>
    public void Update(LiveWordsText text, bool showWhenEmpty = false)
    {
        _last = text;
        if (_editing) return; // don't clobber an in-progress edit
        if (!showWhenEmpty && text.IsEmpty) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        RenderRun(LiveWordsDisplay.Format(text, 2, 140));
    }

    /// <summary>Show a single string as primary text.</summary>
    public void UpdatePlain(string text, bool editable = false)
    {
        // Every call resets editability, so a call without editable=true ends any open edit first.
        // That edit is committed, _editing becomes false, and the new text is then rendered below.
        IsEditable = editable;
        // Null becomes empty and surrounding whitespace is dropped, e.g. "  hi " gives "hi", so
        // whitespace-only input hides the control.
        var t = text?.Trim() ?? "";
        _last = new LiveWordsText(t, "");
        if (_editing) return;
        if (t.Length == 0) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        RenderRun(LiveWordsDisplay.Format(_last, 2, 140));
    }

    public void Reset()
    {
        // The fields are written directly, which skips IsEditable's tooltip update and ExitEdit's
        // commit.
        _editing = false;
        _editable = false;
        _last = LiveWordsText.Empty;
        _editor.Visibility = Visibility.Collapsed;
        _display.Visibility = Visibility.Visible;
        _display.Inlines.Clear();
        Visibility = Visibility.Collapsed;
    }

    private void RenderRun(LiveWordsRun run)
    {
        _display.Inlines.Clear();
        // A placeholder run shows only its secondary text, in the dimmer tertiary brush.
        if (run.IsPlaceholder)
        {
            _display.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = run.Secondary, Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush") });
            return;
        }
        if (run.Primary.Length > 0)
            _display.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = run.Primary, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush") });
        // The secondary part gets a leading space only when a primary part precedes it, e.g.
        // "hello" and "wor" render as "hello wor".
        if (run.Secondary.Length > 0)
            _display.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = (run.Primary.Length > 0 ? " " + run.Secondary : run.Secondary),
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            });
    }

    private void OnDisplayPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editable || _editing) return;
        _editing = true;
        _editor.Text = _last.Text;
        // Places the caret after the seeded text so typing continues at the end.
        _editor.SelectionStart = _editor.Text.Length;
        _display.Visibility = Visibility.Collapsed;
        _editor.Visibility = Visibility.Visible;
        _editor.Focus(FocusState.Programmatic);
    }

    private void ExitEdit()
    {
        if (!_editing) return;
        _editing = false;
        // The edited text becomes the primary text, and any secondary part is dropped.
        _last = new LiveWordsText(_editor.Text.Trim(), "");
        _editor.Visibility = Visibility.Collapsed;
        _display.Visibility = Visibility.Visible;
        // Clearing the text during an edit hides the whole control.
        if (_last.IsEmpty) { Visibility = Visibility.Collapsed; return; }
        RenderRun(LiveWordsDisplay.Format(_last, 2, 140));
    }
}
