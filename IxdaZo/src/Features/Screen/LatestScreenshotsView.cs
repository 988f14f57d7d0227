using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using IxdaZo.Features.Capabilities;
using IxdaZo.Features.Settings;
using Kit = IxdaZo.Features.Capabilities.Kit;
using Taltedex.Core.Screen;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;

namespace IxdaZo.Features.Screen;

/// <summary>
/// Where the user sees what the agent sees: the current picture with its age, the
/// unavailable page when needed, and one honest line where the picture should be.
/// Slaved to ScreenshotFeed — the timer here only re-renders the age.
/// </summary>
internal sealed class LatestScreenshotsView : Grid {
    private readonly ScreenshotFeed _feed;
    private readonly DispatcherQueueTimer _ageTimer;
    private ScreenSession.Fallback _reason;
    private string? _blocker;
    private string? _loadedId;
    private int _loadedAttempt;
    private bool _hasPicture;

    public Func<string, string?, Task<byte[]>>? LoadImage { get; set; }
    /// <summary>Managed screen service — name the profile's own screen server, and
    /// never show the setup steps Settings automates for it.</summary>
    public bool Managed { get; set; }
    public ScreenSetupCard Card { get; } = new(controlOnly: false);

    private readonly TextBlock _heading = new() {
        FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 4)
    };
    private readonly TextBlock _detail = new() {
        FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14)
    };
    private readonly TextBlock _caption = new() {
        FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16)
    };
    private readonly TextBlock _status = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly ProgressRing _spinner = new() { Width = 20, Height = 20 };
    private readonly Border _frame = new() { CornerRadius = new CornerRadius(16) };
    private readonly ScrollViewer _zoom = new() {
        ZoomMode = ZoomMode.Enabled, MinZoomFactor = 1.0f, MaxZoomFactor = 5.0f,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        HorizontalScrollMode = ScrollMode.Auto,
        VerticalScrollMode = ScrollMode.Auto,
    };
    private readonly Image _picture = new() { Stretch = Stretch.Uniform };
    private double _ratio = 0.625;
    private readonly ScrollViewer _page = new() {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    private readonly StackPanel _stack = new() { Margin = new Thickness(16, 8, 16, 24) };
    private readonly StackPanel _empty = new() {
        Spacing = 10, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        Margin = new Thickness(16, 14, 16, 14)
    };

    public ScreenshotFeed Feed => _feed;

    public LatestScreenshotsView(ScreenshotFeed feed, Action<string> announce) {
        _feed = feed;
        Background = ThemeService.BrushFor("HQGroupedBrush");
        AutomationProperties.SetAutomationId(this, "screenshots.page");
        AutomationProperties.SetAutomationId(_heading, "screenshots.heading");
        AutomationProperties.SetHeadingLevel(_heading, AutomationHeadingLevel.Level1);
        AutomationProperties.SetAutomationId(_detail, "screenshots.detail");
        AutomationProperties.SetAutomationId(_caption, "screenshots.caption");
        AutomationProperties.SetAutomationId(_status, "screenshots.status");
        AutomationProperties.SetAutomationId(_zoom, "screenshots.picture");
        _caption.Foreground = _detail.Foreground = _status.Foreground = Kit.Secondary;
        _frame.Background = Kit.Brush("SubtleFillColorTertiaryBrush");
        _zoom.Content = _picture;
        // Shown in the picture's place while there is none to show.
        _empty.Children.Add(_spinner);
        _empty.Children.Add(_status);
        var shotStack = new Grid();
        shotStack.Children.Add(_zoom);
        shotStack.Children.Add(_empty);
        _frame.Child = shotStack;
        // Starts at no height; Fit gives it its room once the column is laid out.
        _frame.Height = 0;
        // A double tap zooms in to 2.5 at the tapped point, or back to 1 when already zoomed.
        _zoom.DoubleTapped += (_, e) => {
            if (!_hasPicture) return;
            // The 1.01 threshold absorbs float drift in ZoomFactor at rest.
            if (_zoom.ZoomFactor > 1.01) _zoom.ChangeView(0, 0, 1);
            else {
                var p = e.GetPosition(_zoom);
                // An offset of p × (2.5 − 1) keeps the tapped point under the finger. A tap at
                // (100, 40) scrolls to (150, 60), and the point, now at 250, shows at 250 − 150 =
                // 100.
                _zoom.ChangeView(p.X * 1.5, p.Y * 1.5, 2.5f);
            }
        };
        // Caption and card come after the frame, and Fit measures what it must leave room for
        // below the frame.
        foreach (UIElement c in new UIElement[] { _heading, _detail, _frame, _caption,
            Card }) _stack.Children.Add(c);
        _page.Content = _stack;
        AutomationProperties.SetAutomationId(_page, "screenshots.scroll");
        Children.Add(_page);
        // Whatever changes the column's width or height — a picture arriving, its
        // state line, the card below it wrapping differently — refills the room.
        foreach (FrameworkElement v in new FrameworkElement[] { _frame, _page, _heading, _detail, _caption, _empty, Card })
            v.SizeChanged += (_, _) => Fit();
        Card.Announce = announce;
        feed.OnChange = Render;
        feed.OnNewShot = () => announce("New screenshot");
        // Between responses only the caption, with its age, is re-rendered.
        _ageTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _ageTimer.Interval = TimeSpan.FromSeconds(5);
        _ageTimer.IsRepeating = true;
        _ageTimer.Tick += (_, _) => RenderCaption();
        Render();
    }

    public ScrollViewer Page => _page;

    /// <summary>Give the picture what the column holds beyond everything around it
    /// — and give it nothing else to do: it keeps its ratio (Uniform) inside that.
    /// Before the first response there is no picture yet, so its frame takes the
    /// room left under the page head instead of standing as first guessed.</summary>
    private void Fit() {
        var width = _frame.ActualWidth;
        // Not laid out yet, or not in a live tree: nothing to fit.
        if (width <= 0 || _stack.XamlRoot is null) return;
        var room = double.PositiveInfinity;
        // Only an empty frame is stretched to fill the viewport. With a picture, room stays
        // unbounded.
        if (!_hasPicture && _page.ViewportHeight > 0) {
            try {
                // Gap is the frame's top within the stack, and below is its bottom.
                var gap = _frame.TransformToVisual(_stack)
                    .TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
                var below = gap + _frame.ActualHeight;
                var needed = 0.0;
                // The card — once it is on-screen — stands below the frame, and
                // the frame may not reach far enough to leave its buttons behind.
                if (Card.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                    needed = Card.TransformToVisual(_stack)
                        .TransformPoint(new Windows.Foundation.Point(0, 0)).Y - below + Card.ButtonsBottom;
                else if (_caption.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                    needed = _caption.TransformToVisual(_stack)
                        .TransformPoint(new Windows.Foundation.Point(0, 0)).Y - below + _caption.ActualHeight;
                // Needed is the distance from the frame's bottom down to the end of whatever must
                // stay visible under it.
                room = ScreenshotsLayout.Room(_page.ViewportHeight,
                    gap + _stack.Margin.Top, needed);
            } catch (ArgumentException) {
                // Not in one tree yet (column yanked or detached) — the frame
                // takes its measured size and the next layout pass refits.
                return;
            }
        }
        var height = ScreenshotsLayout.FrameHeight(width,
            _hasPicture ? (double?) _ratio : null, room, _empty.ActualHeight);
        // Setting Height raises SizeChanged, which calls Fit again. The one-pixel tolerance keeps
        // sub-pixel rounding from refitting endlessly.
        if (Math.Abs(_frame.Height - height) > 1) _frame.Height = height;
    }

    public void Update(ScreenSession.Fallback reason, string? blocker) {
        _reason = reason;
        _blocker = blocker;
        Render();
    }

    /// <summary>Shows or hides the column; the feed and the age timer pause
    /// while it is hidden.</summary>
    public void SetVisible(bool on) {
        _feed.SetVisible(on);
        // Stopping first means hiding always stops the timer. Showing restarts it only after an
        // immediate Render, so the age is fresh at once, not five seconds later.
        _ageTimer.Stop();
        Visibility = on ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (!on) return;
        Render();
        _ageTimer.Start();
    }

    public void Stop() {
        _ageTimer.Stop();
        _feed.Stop();
    }

    private void RenderCaption() {
        var caption = _feed.Caption();
        _caption.Text = caption;
        // An empty caption collapses, and Fit then stops leaving room for it.
        _caption.Visibility = caption.Length == 0 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        AutomationProperties.SetItemStatus(_zoom, caption);
    }

    private void Render() {
        // Heading and detail: one rule names what is in the way and how to get
        // past it (ScreenshotRules spells both sentences).
        var host = _feed.HostKind;
        (_heading.Text, _detail.Text) = ScreenshotRules.Heading(
            _reason, _feed.Name, host, _blocker is null ? null : ScreenWire.Plain(_blocker), Managed);
        Card.WindowsGateway = host == ScreenHostKind.Windows;
        Card.NeedsUpdate = _reason == ScreenSession.Fallback.Unsupported;
        Card.Visibility = Managed ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        RenderCaption();
        // Name the picture after whose screen it shows.
        AutomationProperties.SetName(_zoom, $"{_feed.Name}’s latest screenshot");
        var s = _feed.State;
        // A loaded picture is still hidden once the feed reports none, expired or unloadable. The
        // status line takes its place.
        var show = _hasPicture && s is not (ScreenshotFeed.FeedState.None or ScreenshotFeed.FeedState.Expired or ScreenshotFeed.FeedState.Unloadable);
        _zoom.Visibility = show ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _status.Text = show ? "" : _feed.EmptyLine;
        _status.Visibility = show ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // The spinner runs only while nothing is shown and the feed is still waiting. This reads
        // as !show && (s is Searching or Loading).
        var busy = !show && s is ScreenshotFeed.FeedState.Searching or ScreenshotFeed.FeedState.Loading;
        _spinner.IsActive = busy;
        _spinner.Visibility = busy ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The state is part of the id, for example "screenshots.frame.polling".
        AutomationProperties.SetAutomationId(_frame, "screenshots.frame." + s.ToString().ToLowerInvariant());
        // The old picture must not linger past a confirmed empty response.
        if (s is ScreenshotFeed.FeedState.None or ScreenshotFeed.FeedState.Expired) SetPicture(null, 0, 0);
        // Render runs often. LoadAsync returns at once when this shot and attempt are already
        // loaded.
        _ = LoadAsync();
    }

    private void SetPicture(ImageSource? image, int width, int height) {
        _picture.Source = image;
        _hasPicture = image is not null;
        // A new or cleared picture starts unzoomed, without animating from the old zoom.
        _zoom.ChangeView(0, 0, 1, disableAnimation: true);
        // With no picture or no pixel width, the previous ratio is kept.
        if (image is null || width <= 0) { Fit(); return; }
        // The frame follows the picture's own proportions.
        _ratio = ScreenshotsLayout.Aspect(width, height);
        Fit();
    }

    private async Task LoadAsync() {
        var shot = _feed.Shot;
        if (shot is null) return;
        // A new LoadAttempt from the feed forces a retry of the same shot.
        if (shot.Id == _loadedId && _feed.LoadAttempt == _loadedAttempt) return;
        // Recorded before any await, so a Render during the load does not start a second one.
        _loadedId = shot.Id;
        _loadedAttempt = _feed.LoadAttempt;
        byte[]? bytes = null;
        var gone = false;
        if (ToolScreenshots.IsInline(shot.Src)) {
            // The base64 payload follows the first comma. A missing comma or bad base64 leaves
            // bytes null and counts as gone, never as a network retry.
            var comma = shot.Src.IndexOf(',');
            try { bytes = comma < 0 ? null : Convert.FromBase64String(shot.Src[(comma + 1)..]); }
            catch (FormatException) { }
            gone = bytes is null;
        } else if (LoadImage is { } loader) {
            try { bytes = await loader(shot.Src, _feed.Profile); }
            catch (Exception ex) { gone = ScreenshotFeed.IsGone(ex); }
        }
        // The shot changed during the await, so this result is dropped.
        if (_feed.Shot?.Id != shot.Id) return;
        BitmapImage? image = bytes is null ? null : await Decode(bytes);
        if (_feed.Shot?.Id != shot.Id) return;
        // Bytes that arrived but would not decode are reported as permanent, like gone.
        if (image is not null) {
            SetPicture(image, image.PixelWidth, image.PixelHeight);
            _feed.Loaded(shot.Id, true);
        } else if (gone || bytes is not null) {
            _feed.Loaded(shot.Id, false); // a file that will never come
        } else _feed.LoadFailed(shot.Id); // network — try again shortly
        Render();
    }

    /// <summary>Bytes to a BitmapImage, or null when they do not decode.</summary>
    private static async Task<BitmapImage?> Decode(byte[] bytes) {
        try {
            var image = new BitmapImage();
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // After WriteAsync the position is at the end. Without rewinding, SetSourceAsync would
            // read nothing.
            stream.Seek(0);
            await image.SetSourceAsync(stream);
            return image;
        } catch (Exception) { return null; }
    }

    /// <summary>Current zoom factor of the picture — 1.0 at rest.</summary>
    public double ZoomScale => _zoom.ZoomFactor;
}
