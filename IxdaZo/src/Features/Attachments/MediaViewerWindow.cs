/*
 * Shows a list of photos one at a time in a single shared window, loading each item's file
 * asynchronously. Show hands the list and a clamped index to the one static instance, creating
 * that instance on first use, and then calls ShowCurrent. The arrow keys and the two buttons call
 * Move, which wraps around the list and reloads. Each ShowCurrent call takes a fresh number from a
 * counter, and every step after the await compares against it, so only the newest request updates
 * the picture, the failure text or the spinner.
 */
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltedex.Core.Attachments;
using Windows.System;

namespace IxdaZo.Features.Attachments;

/// <summary>A chat's photos, or the artifacts' pictures, at full size in a window of their own, paged
/// with the arrow keys or the buttons. One window serves them all: showing other photos brings the
/// same window forward.</summary>
internal sealed class MediaViewerWindow : Window
{
    /// <summary>
    /// The one live window. It is null until the first Show, and again once that window closes.
    /// </summary>
    private static MediaViewerWindow? _open;

    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly ProgressRing _spinner = new() { IsActive = true, Width = 28, Height = 28 };
    private readonly TextBlock _failure = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _count = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private IReadOnlyList<ViewerItem> _items = [];
    private int _index;
    /// <summary>
    /// Counts ShowCurrent calls. Each call keeps its own number to tell whether a newer load has
    /// started since.
    /// </summary>
    private int _loads;

    public static void Show(IReadOnlyList<ViewerItem> items, int index)
    {
        // An empty list is ignored, and any open window keeps showing what it had.
        if (items.Count == 0) return;
        var window = _open ??= new MediaViewerWindow();
        window._items = items;
        // An out-of-range index is pulled to the nearest end, so index 7 with 3 items shows the
        // third photo.
        window._index = Math.Clamp(index, 0, items.Count - 1);
        window.ShowCurrent();
        window.Activate();
    }

    /// <summary>Closes the window when one is open — for quitting the app.</summary>
    public static void CloseOpen() => _open?.Close();

    private MediaViewerWindow()
    {
        var secondary = ThemeBrushes.Res<Brush>("TextFillColorSecondaryBrush");
        _failure.Foreground = _count.Foreground = secondary;
        var root = new Grid { Background = ThemeBrushes.Res<Brush>("SolidBackgroundFillColorBaseBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AutomationProperties.SetAutomationId(root, "media.viewer");
        _failure.HorizontalAlignment = _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        _failure.VerticalAlignment = _spinner.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(_image);
        root.Children.Add(_spinner);
        root.Children.Add(_failure);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(8) };
        bar.Children.Add(Step("\uE76B", "Previous Photo", -1));
        bar.Children.Add(_count);
        bar.Children.Add(Step("\uE76C", "Next Photo", 1));
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Left) { Move(-1); e.Handled = true; }
            else if (e.Key == VirtualKey.Right) { Move(1); e.Handled = true; }
            else if (e.Key == VirtualKey.Escape) { Close(); e.Handled = true; }
        };
        Content = root;
        // _open is cleared only while it still points at this window, so the next Show builds a
        // new one.
        Closed += (_, _) => { if (_open == this) _open = null; };
    }

    private Button Step(string glyph, string name, int step)
    {
        var b = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 } };
        ToolTipService.SetToolTip(b, name);
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) => Move(step);
        return b;
    }

    private void Move(int step)
    {
        // With a single photo, paging does nothing.
        if (_items.Count < 2) return;
        // Adding Count before the modulo keeps the result non-negative. Stepping back from 0 with
        // 4 items gives (0 - 1 + 4) % 4 = 3, the last photo.
        _index = (_index + step + _items.Count) % _items.Count;
        ShowCurrent();
    }

    private async void ShowCurrent()
    {
        var item = _items[_index];
        // A photo that lands after the next one was asked for is dropped.
        var load = ++_loads;
        Title = item.Name;
        // Reads like "3 of 5". A lone photo shows no counter.
        _count.Text = _items.Count > 1 ? $"{_index + 1} of {_items.Count}" : "";
        // The old picture is cleared at once, so it never sits under the new title while the load
        // runs.
        _image.Source = null;
        _failure.Text = "";
        _spinner.IsActive = true;
        try
        {
            var file = await item.Load();
            if (load != _loads) return;
            // A null path gets the unavailable message instead of an empty image.
            if (file is null) { _failure.Text = new MediaLoadException(MediaLoadException.Kinds.Unavailable).FileMessage; return; }
            _image.Source = new BitmapImage(new Uri(file));
            AutomationProperties.SetName(_image, item.Name);
        }
        catch (MediaLoadException ex)
        {
            if (load == _loads) _failure.Text = ex.FileMessage;
        }
        catch (Exception ex)
        {
            if (load != _loads) return;
            // The item's own Failure text is used when it has one, falling back to the unavailable
            // message. A stale load is neither shown nor logged.
            _failure.Text = item.Failure?.Invoke(ex) ?? new MediaLoadException(MediaLoadException.Kinds.Unavailable).FileMessage;
            AppLog.Error("attachments", ex);
        }
        finally { if (load == _loads) _spinner.IsActive = false; }
    }
}
