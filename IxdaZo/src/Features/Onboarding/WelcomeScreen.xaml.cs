using Windows.Foundation;
using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.InteropServices;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// While the welcome is shown, lays the guide out at the app's scale and
/// renders it shrunk back by the same factor.
/// </summary>
internal sealed class WelcomeScaleHost : Panel
{
    private readonly Grid _guide;
    private bool _welcome;
    private double _zoom = 1;

    internal WelcomeScaleHost(Grid guide)
    {
        _guide = guide;
        Children.Add(guide);
        Loaded += (_, _) => FollowScale();
        Unloaded += (_, _) => ThemeService.Changed -= UpdateScale;
    }

    /// <summary>Turns the scaling on or off as the welcome is shown or left.</summary>
    internal void ShowWelcome(bool welcome)
    {
        // Nothing to do if the state hasn't changed.
        if (_welcome == welcome) return;
        _welcome = welcome;
        FollowScale();
    }

    /// <summary>
    /// Follows theme changes only while the welcome is shown and the host is
    /// loaded.
    /// </summary>
    private void FollowScale()
    {
        // Detached first so the handler is never attached twice.
        ThemeService.Changed -= UpdateScale;
        if (_welcome && IsLoaded) ThemeService.Changed += UpdateScale;
        // Runs even when not subscribing, so leaving the welcome resets the zoom to 1.
        UpdateScale();
    }

    private void UpdateScale()
    {
        var zoom = _welcome ? ThemeService.State.Scale : 1.0;
        // An unchanged zoom skips the transform swap and the re-measure.
        if (zoom == _zoom) return;
        _zoom = zoom;
        // For example, at zoom 1.25 the guide is laid out 25% larger and rendered at 0.8, so it
        // still fills the same slot.
        _guide.RenderTransform = zoom == 1 ? null : new ScaleTransform { ScaleX = 1 / zoom, ScaleY = 1 / zoom };
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size available)
    {
        // With 800 wide available and zoom 1.25, the guide is measured at 1000. Its desired size
        // is divided back below.
        _guide.Measure(new Size(available.Width * _zoom, available.Height * _zoom));
        return new Size(_guide.DesiredSize.Width / _zoom, _guide.DesiredSize.Height / _zoom);
    }

    protected override Size ArrangeOverride(Size slot) { _guide.Arrange(new Rect(0, 0, slot.Width * _zoom, slot.Height * _zoom)); return slot; }
}
