/*
 * Builds a floating control bar for a shared screen that renders a ScreenBarModel and forwards
 * button presses to callbacks the owner assigns. The constructor creates every control once. Apply
 * then shows, hides, relabels and rearranges them from the current model, and runs again when
 * Model is set to a different value or the bar is resized. Three stacked rows hold on-screen keys,
 * modifier toggles with Paste, and the caption with the Take, Give and Force buttons. Modifier
 * toggles report presses through OnModifier, while their checked state comes back from the model's
 * Armed set.
 */
using IxdaZo.Features.Capabilities;
using Taltedex.Core.Screen;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using static Taltedex.Core.Screen.ScreenKeys;
using static Taltedex.Core.Screen.ScreenSession;

namespace IxdaZo.Features.Screen;

/// <summary>
/// The bar a shared screen floats over its canvas. It owns no session and
/// makes no calls: the handlers named here belong to its owner, and
/// everything shown comes from a <see cref="ScreenBarModel"/>.
///
/// The keyboard is a row you press, with modifiers that arm rather than chord.
/// </summary>
internal sealed class ScreenControlBar : StackPanel
{
    private static readonly Brush Orange = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xf7, 0x63, 0x0c));

    /// <summary>
    /// The owner sets these callbacks, and each click invokes them through ?. so a button whose
    /// handler is unassigned does nothing.
    /// </summary>
    public Action? OnTake, OnGive, OnForce, OnFit, OnKeyboard, OnPaste;
    public Action<Named>? OnKey;
    public Action<Modifier>? OnModifier;

    private readonly Grid _controlRow = new() { ColumnSpacing = 10 };
    private readonly StackPanel _who = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly TextBlock _caption = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 13,
    };
    private readonly FontIcon _badge = new() { Glyph = "\uE814", FontSize = 13, Visibility = Visibility.Collapsed };
    private readonly Button _take, _give, _force, _fit, _keyboard, _paste;
    private readonly ScrollViewer _keysScroll = KeysScroll("screen.keys");
    private readonly StackPanel _keysRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly ScrollViewer _modsScroll = KeysScroll("screen.mods");
    private readonly StackPanel _modsRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    /// <summary>
    /// Escape, Tab and the arrow keys, kept in construction order and added to the keys row as one
    /// block only while typing.
    /// </summary>
    private readonly List<Button> _specials = new();
    /// <summary>
    /// One toggle per modifier; Apply indexes Ctrl, Alt and Meta directly, so the constructor must
    /// register all three.
    /// </summary>
    private readonly Dictionary<Modifier, ToggleButton> _mods = new();
    private ScreenBarModel _model = new();

    public ScreenControlBar()
    {
        Spacing = 8;
        Padding = new Thickness(16, 8, 16, 8);
        AutomationProperties.SetAutomationId(this, "screen.bar");
        AutomationProperties.SetAutomationId(_caption, "screen.caption");
        _badge.Foreground = Orange;
        _who.Children.Add(_badge);
        _who.Children.Add(_caption);

        // Only Take gets the accent style, via prominent: true.
        _take = Action("Take Control", "screen.take", prominent: true, run: () => OnTake?.Invoke());
        _give = Action("Give Back", "screen.give", prominent: false, run: () => OnGive?.Invoke());
        _force = Action("End Their Control", "screen.force", prominent: false, run: () => OnForce?.Invoke());
        // _keyboard is built with glyph: true so its Content is a FontIcon, which Apply casts in
        // order to swap the icon.
        _fit = Key("Fit", "Fit screen", "screen.fit", () => OnFit?.Invoke(), glyph: false);
        _keyboard = Key("\uE765", "Show Keyboard", "screen.keyboard.toggle",
            () => OnKeyboard?.Invoke(), glyph: true);
        _paste = Key("Paste", "Paste", "screen.paste", () => OnPaste?.Invoke(), glyph: false);
        // The order of adding sets the left-to-right order of the buttons: Give, Force, then Take.
        _buttons.Children.Add(_give);
        _buttons.Children.Add(_force);
        _buttons.Children.Add(_take);

        // The caption column takes the remaining width and the buttons column sizes to its
        // content, so a long caption trims with an ellipsis rather than pushing the buttons off.
        _controlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _controlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _controlRow.Children.Add(_who);
        _controlRow.Children.Add(_buttons);

        // Each iteration's lambda captures its own which, so every button reports its own key.
        foreach (var (face, spoken, which, id) in new[]
        {
            ("Esc", "Escape", Named.Escape, "screen.key.esc"),
            ("Tab", "Tab", Named.Tab, "screen.key.tab"),
            ("←", "Left arrow", Named.Left, "screen.key.left"),
            ("↑", "Up arrow", Named.Up, "screen.key.up"),
            ("↓", "Down arrow", Named.Down, "screen.key.down"),
            ("→", "Right arrow", Named.Right, "screen.key.right"),
        })
            _specials.Add(Key(face, spoken, id, () => OnKey?.Invoke(which), glyph: false));

        foreach (var (label, spoken, term, id) in new[]
        {
            ("Ctrl", "Control", Modifier.Ctrl, "screen.mod.ctrl"),
            ("⌥", "Option", Modifier.Alt, "screen.mod.alt"),
            ("⌘", "Command", Modifier.Meta, "screen.mod.meta"),
        })
        {
            var toggle = new ToggleButton { Content = label, MinWidth = 44, MinHeight = 44, Padding = new Thickness(10, 6, 10, 6) };
            AutomationProperties.SetName(toggle, spoken);
            AutomationProperties.SetAutomationId(toggle, id);
            // The click only reports the modifier; the checked state shown is overwritten from
            // Model.Armed whenever Apply runs.
            toggle.Click += (_, _) => OnModifier?.Invoke(term);
            _mods[term] = toggle;
        }

        _keysScroll.Content = _keysRow;
        _modsScroll.Content = _modsRow;
        // The key rows stack above the caption-and-buttons row, and Apply collapses a row when it
        // is empty.
        Children.Add(_keysScroll);
        Children.Add(_modsScroll);
        Children.Add(_controlRow);

        // Resizing re-runs Apply so the narrow-layout check sees the new width; the direct call
        // renders the default model at once.
        SizeChanged += (_, _) => Apply();
        Apply();
    }

    /// <summary>
    /// Scrolling is horizontal only, so a row of keys wider than the bar can be scrolled instead of
    /// clipped.
    /// </summary>
    private static ScrollViewer KeysScroll(string id)
    {
        var scroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetAutomationId(scroll, id);
        return scroll;
    }

    /// <summary>
    /// Action makes a wide control button (minimum 120), while Key makes a 44 by 44 minimum button
    /// whose spoken text serves as both automation name and tooltip.
    /// </summary>
    private static Button Action(string title, string id, bool prominent, Action run)
    {
        var button = new Button { Content = title, MinWidth = 120, MinHeight = 44 };
        if (prominent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => run();
        return button;
    }

    private static Button Key(string face, string spoken, string id, Action run, bool glyph = false)
    {
        var button = new Button { Content = glyph ? new FontIcon { Glyph = face, FontSize = 16 } : face, MinWidth = 44, MinHeight = 44, Padding = new Thickness(10, 6, 10, 6) };
        AutomationProperties.SetName(button, spoken);
        AutomationProperties.SetAutomationId(button, id);
        ToolTipService.SetToolTip(button, spoken);
        button.Click += (_, _) => run();
        return button;
    }

    public ScreenBarModel Model
    {
        get => _model;
        // Apply is skipped when the new model equals the current one, which avoids needless
        // rebuilds of rows and button content.
        set { if (Same(value, _model)) return; _model = value; Apply(); }
    }

    /// <summary>
    /// Copying b's Armed into a makes record equality ignore that member, so the other fields
    /// compare by value and Armed is compared separately by contents with SetEquals.
    /// </summary>
    private static bool Same(ScreenBarModel a, ScreenBarModel b) =>
        a with { Armed = b.Armed } == b && a.Armed.SetEquals(b.Armed);

    private void Apply()
    {
        var m = _model;
        _caption.Text = m.Caption;
        _caption.Foreground = m.Held ? Orange : Kit.Primary;
        _badge.Visibility = m.Held ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(_badge, m.Held ? "Held" : "");
        // While any action is busy all three buttons are disabled and only the busy one shows a
        // spinner; Take also needs TakeEnabled, and it shows only when the model supplies its
        // title, which replaces the default label.
        var busy = m.Busy;
        Configure(_take, m.Take ?? "Take Control", m.Take != null, busy == Busy.Take, m.TakeEnabled && busy is null);
        Configure(_give, "Give Back", m.Give, busy == Busy.Give, busy is null);
        Configure(_force, "End Their Control", m.Force, busy == Busy.Force, busy is null);

        // The narrow layout applies when the bar has been measured (ActualWidth > 0), is under 520
        // wide, and shows at least two action buttons. Then the buttons move to a second row
        // spanning both columns and the caption wraps. For example, width 400 with Give and Force
        // shown gives visible = 2, so the buttons stack below; with only Take shown, visible = 1
        // and they stay beside the caption. Before the first layout ActualWidth is 0, so the wide
        // layout is used.
        var visible = new[] { m.Take != null, m.Give, m.Force }.Count(b => b);
        if (ActualWidth > 0 && ActualWidth < 520 && visible > 1)
        {
            Grid.SetRow(_buttons, 1);
            Grid.SetColumn(_buttons, 0);
            Grid.SetColumnSpan(_buttons, 2);
            // Row definitions are added once and left in place; in the wide layout everything sits
            // in row 0.
            if (_controlRow.RowDefinitions.Count == 0)
            {
                _controlRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _controlRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            _controlRow.RowSpacing = 8;
            _caption.TextWrapping = TextWrapping.WrapWholeWords;
            _buttons.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        else
        {
            Grid.SetRow(_buttons, 0);
            Grid.SetColumn(_buttons, 1);
            Grid.SetColumnSpan(_buttons, 1);
            _controlRow.RowSpacing = 0;
            _caption.TextWrapping = TextWrapping.NoWrap;
            _buttons.HorizontalAlignment = HorizontalAlignment.Right;
        }

        ((FontIcon)_keyboard.Content).Glyph = m.Typing ? "\uE96A" : "\uE765";
        var keyboardName = m.Typing ? "Hide Keyboard" : "Show Keyboard";
        AutomationProperties.SetName(_keyboard, keyboardName);
        ToolTipService.SetToolTip(_keyboard, keyboardName);
        // Each toggle is checked exactly when its modifier is in Armed.
        foreach (var (term, toggle) in _mods)
            toggle.IsChecked = m.Armed.Contains(term);

        // The keyboard toggle and Fit appear independently. Special keys, Ctrl and Paste need both
        // Typing and Keyboard, and Alt and Meta are added only when Mac is also set.
        var keys = new List<UIElement>();
        if (m.Keyboard) keys.Add(_keyboard);
        if (m.Fit) keys.Add(_fit);
        var mods = new List<UIElement>();
        if (m.Typing && m.Keyboard)
        {
            keys.AddRange(_specials);
            mods.Add(_mods[Modifier.Ctrl]);
            if (m.Mac)
            {
                mods.Add(_mods[Modifier.Alt]);
                mods.Add(_mods[Modifier.Meta]);
            }
            mods.Add(_paste);
        }
        SetRow(_keysRow, keys);
        SetRow(_modsRow, mods);
        // A row with nothing to show is collapsed so it takes no space.
        _keysScroll.Visibility = keys.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _modsScroll.Visibility = mods.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void SetRow(StackPanel row, List<UIElement> views)
    {
        // Rebuilding is skipped when the row already holds the same elements in the same order, so
        // unchanged rows are not detached and re-added on each Apply.
        if (row.Children.SequenceEqual(views)) return;
        row.Children.Clear();
        foreach (var view in views) row.Children.Add(view);
    }

    private static void Configure(Button button, string title, bool shown, bool spinning, bool enabled)
    {
        button.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Spinning replaces the content with a fresh ring-and-title panel on every call. Otherwise
        // the string label is reassigned only when it differs; after a spinner, Content is not a
        // string, so the plain title is restored.
        if (spinning)
            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new ProgressRing { IsActive = true, Width = 14, Height = 14 },
                    new TextBlock { Text = title },
                },
            };
        else if (button.Content as string != title) button.Content = title;
        AutomationProperties.SetName(button, title);
        button.IsEnabled = enabled;
    }
}
