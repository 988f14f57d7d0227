using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltedex.Core.Artifacts;
using Windows.System;

namespace IxdaZo.Features.Artifacts;

/// <summary>Pictures at full size in one window of their own, stepping through the pictures that
/// were on screen with the arrow keys or the buttons. One window serves every picture: showing
/// another brings the same window forward.</summary>
internal sealed class ArtifactImageWindow : Window
{
    private static ArtifactImageWindow? _open;

    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly ProgressRing _spinner = new() { IsActive = true, Width = 28, Height = 28 };
    private readonly TextBlock _failure = Look.Text("", 13, "TextFillColorSecondaryBrush");
    private readonly TextBlock _count = Look.Text("", 12, "TextFillColorSecondaryBrush");
    private IReadOnlyList<ArtifactRecord> _set = [];
    private int _index;
    private ArtifactPreviews? _previews;
    private int _loads;

    public static void Show(IReadOnlyList<ArtifactRecord> set, int index, ArtifactPreviews? previews)
    {
        if (previews is null || set.Count == 0) return;
        var window = _open ??= new ArtifactImageWindow();
        window._set = set;
        window._previews = previews;
        window._index = Math.Clamp(index, 0, set.Count - 1);
        window.ShowCurrent();
        window.Activate();
    }

    /// <summary>Closes the window when one is open — for quitting the app.</summary>
    public static void CloseOpen() => _open?.Close();

    private ArtifactImageWindow()
    {
        var root = new Grid { Background = Look.Brush("SolidBackgroundFillColorBaseBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AutomationProperties.SetAutomationId(root, "image.window");
        _failure.HorizontalAlignment = _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        _failure.VerticalAlignment = _spinner.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(_image);
        root.Children.Add(_spinner);
        root.Children.Add(_failure);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(8) };
        bar.Children.Add(Step("\uE76B", "Previous Picture", -1));
        _count.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(_count);
        bar.Children.Add(Step("\uE76C", "Next Picture", 1));
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Left) { Move(-1); e.Handled = true; }
            else if (e.Key == VirtualKey.Right) { Move(1); e.Handled = true; }
        };
        ArtifactFileWindow.AddCloseKeys(root, Close);
        Content = root;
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
        if (_set.Count < 2) return;
        _index = (_index + step + _set.Count) % _set.Count;
        ShowCurrent();
    }

    private async void ShowCurrent()
    {
        var record = _set[_index];
        var load = ++_loads;
        Title = record.Label;
        _count.Text = _set.Count > 1 ? $"{_index + 1} of {_set.Count}" : "";
        _image.Source = null;
        _failure.Text = "";
        _spinner.IsActive = true;
        try
        {
            var file = await _previews!.FullAsync(record);
            if (load != _loads) return;
            _image.Source = new BitmapImage(new Uri(file));
            AutomationProperties.SetName(_image, record.Label);
        }
        catch (Exception ex)
        {
            if (load != _loads) return;
            _failure.Text = ArtifactFiles.FailureText(ex, true);
            ArtifactActions.Log("image window: " + ex.GetType().Name);
        }
        finally { if (load == _loads) _spinner.IsActive = false; }
    }
}
