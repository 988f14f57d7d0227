using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Artifacts;

namespace IxdaZo.Features.Artifacts;

/// <summary>The zoom buttons for web pages: smaller, the level (which resets to 100% on click) and
/// larger. They drive the shared level, so every open page follows. Compact controls leave the
/// level out and show only the two buttons.</summary>
internal sealed class PageZoomControls : StackPanel
{
    private readonly Button _level;
    private IDisposable? _watch;

    public PageZoomControls(bool compact)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(this, "page.zoom");
        Children.Add(Step("\uE71F", "Zoom Out", -1));
        _level = new Button { MinWidth = 56, Padding = new Thickness(6, 3, 6, 4), Style = (Style)Application.Current.Resources["QuietButtonStyle"] };
        AutomationProperties.SetAutomationId(_level, "page.zoom.reset");
        ToolTipService.SetToolTip(_level, "Actual Size");
        _level.Click += (_, _) => PageZoomShared.Level.Change(0);
        if (!compact) Children.Add(_level);
        Children.Add(Step("\uE8A3", "Zoom In", 1));
        Loaded += (_, _) => { _watch?.Dispose(); _watch = PageZoomShared.Level.Watch(_ => DispatcherQueue.TryEnqueue(Show)); Show(); };
        Unloaded += (_, _) => { _watch?.Dispose(); _watch = null; };
    }

    private void Show()
    {
        _level.Content = PageZoomShared.Level.Percent + "%";
        AutomationProperties.SetName(_level, "Zoom " + PageZoomShared.Level.Percent + " percent. Actual size");
    }

    private static Button Step(string glyph, string name, int step)
    {
        var b = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 13 }, Style = (Style)Application.Current.Resources["QuietButtonStyle"] };
        ToolTipService.SetToolTip(b, name);
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) => PageZoomShared.Level.Change(step);
        return b;
    }
}
