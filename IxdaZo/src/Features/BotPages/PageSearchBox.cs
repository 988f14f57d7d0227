/*
 * Wraps an AutoSuggestBox as a page's search field, turning its edits and submissions into
 * QueryChanged and Submitted events that carry the current text, with Escape clearing it. FocusOn
 * attaches a Ctrl+F shortcut to a page that moves keyboard focus into the box while it is enabled.
 */
using Taltedex.Core.BotPages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace IxdaZo.Features.BotPages;

public sealed partial class PageSearchBox : UserControl
{
    readonly AutoSuggestBox _box;

    public event Action<string> QueryChanged;
    public event Action<string> Submitted;
    public string Query => _box.Text ?? "";
    public bool IsSearching => ListSearch.IsSearching(Query);

    public PageSearchBox(string placeholder = "Search", double width = 220)
    {
        _box = new AutoSuggestBox
        {
            PlaceholderText = placeholder,
            QueryIcon = new SymbolIcon(Symbol.Find),
            Width = width,
        };
        Content = _box;
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(_box, placeholder);
        var last = "";
        // last holds the text already reported, so a TextChanged whose text matches it raises no
        // QueryChanged.
        _box.TextChanged += (_, _) => { if (Query == last) return; last = Query; QueryChanged?.Invoke(Query); };
        _box.QuerySubmitted += (_, _) => Submitted?.Invoke(Query);
        _box.KeyDown += (_, e) =>
        {
            // Escape on an empty box stays unhandled, so it can reach other handlers.
            if (e.Key != VirtualKey.Escape || Query.Length == 0) return;
            e.Handled = true;
            Clear();
        };
    }

    public bool IsAvailable { get => _box.IsEnabled; set => _box.IsEnabled = value; }
    public void Clear() => _box.Text = "";
    public void FocusBox() => _box.Focus(FocusState.Keyboard);

    public void FocusOn(UIElement page)
    {
        var find = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        // The shortcut is consumed even while the box is disabled.
        find.Invoked += (_, e) => { e.Handled = true; if (IsAvailable) FocusBox(); };
        page.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        page.KeyboardAccelerators.Add(find);
    }
}
