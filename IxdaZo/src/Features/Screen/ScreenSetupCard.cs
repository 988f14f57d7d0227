using Taltedex.Core.Screen;
using IxdaZo.Features.Capabilities;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace IxdaZo.Features.Screen;

/// The card that sets up Screen Control. What's left to do changes shape as Taltedex
/// asks the gateway (Taltedex.Core.Screen.ScreenSetupCopy). It lives in two places: in
/// the bot's chat while it's waiting for setup - so Taltedex can say what it's doing and
/// set everything up from there - and in the setup sheet.
internal sealed class ScreenSetupCard : Grid
{
    /// <summary>The state behind the card.</summary>
    public ScreenSetupCardState State { get; }
    /// <summary>Run the setup. Empty when every step worked, otherwise why it stopped.</summary>
    public Func<Task<ScreenSetupError>>? OnSetup { get => State.OnSetup; set => State.OnSetup = value; }
    /// <summary>Check again. What states will say.</summary>
    public Func<Task<string?>>? OnCheck { get => State.OnCheck; set => State.OnCheck = value; }
    /// <summary>Report status changes where a screen reader will hear them.</summary>
    public Action<string>? Announce { get => State.Announce; set => State.Announce = value; }

    /// <summary>
    /// One shared brush for the icons of warning points; the other points use the accent colour.
    /// </summary>
    private static readonly Brush Orange = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0xf7, 0x63, 0x0c));

    private readonly TextBlock _heading;
    private readonly TextBlock _update;
    private readonly TextBlock _message;
    private readonly TextBlock _error;
    private readonly TextBlock _windowsNote;
    private readonly StackPanel _points;
    private readonly StackPanel _buttonsBox;
    private readonly Button _primary;
    private readonly Button _second;
    /// <summary>
    /// Each label that goes through Padded maps to its Border, so Show can collapse the border with
    /// its padding and leave no empty gap.
    /// </summary>
    private readonly Dictionary<TextBlock, Border> _wrappers = new();

    public ScreenSetupCard(bool controlOnly) : this(new ScreenSetupCardState(controlOnly)) { }

    public ScreenSetupCard(ScreenSetupCardState state)
    {
        State = state;
        CornerRadius = new CornerRadius(22);
        Background = Kit.Brush("CardBackgroundFillColorDefaultBrush");
        Padding = new Thickness(16, 4, 16, 8);
        // Set once, from the look the state has now; Apply never changes it.
        AutomationProperties.SetAutomationId(this, state.Look.AutomationId);

        _heading = Words(15, "screen.setup.heading", bold: true);
        _update = Words(13, "screen.setup.update");
        _message = Words(13, "screen.setup.message");
        _error = Words(13, "screen.setup.error");
        _windowsNote = Words(13, "screen.setup.windows");
        _points = new StackPanel { Spacing = 12, Margin = new Thickness(0, 4, 0, 12) };
        _buttonsBox = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8, 0, 8) };
        _primary = new Button { MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch };
        _second = new Button { MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch };

        _update.Text = "Taltedex will also check whether your gateway needs an update.";
        _windowsNote.Text = "Live screen sharing isn’t available on Windows yet. Your bot’s latest screenshots will appear here.";
        _update.Foreground = _windowsNote.Foreground = Kit.Secondary;
        _error.Foreground = Kit.Critical;
        AutomationProperties.SetHeadingLevel(_heading, AutomationHeadingLevel.Level2);
        _primary.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        AutomationProperties.SetAutomationId(_primary, "screen.setup.primary");
        AutomationProperties.SetAutomationId(_second, "screen.setup.check");
        // Both clicks hand off to the state. Apply keeps the buttons enabled or disabled through
        // look.Enabled.
        _primary.Click += (_, _) => State.SetupAsync();
        _second.Click += (_, _) => State.CheckAsync();
        _buttonsBox.Children.Add(_primary);
        _buttonsBox.Children.Add(_second);
        // Numbers the point ids in the order of ScreenSetupCopy.Points, so the first is
        // screen.setup.point.0 and the next screen.setup.point.1.
        var i = 0;
        foreach (var point in ScreenSetupCopy.Points)
        {
            var icon = new FontIcon
            {
                Glyph = point.Symbol switch { "arrow.down.circle" => "\uE896", "checkmark.circle" => "\uE73E", _ => "\uE7BA" },
                FontSize = 14,
                Width = 22,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = point.Warning ? Orange : Kit.Accent,
            };
            // The icon stays out of the accessibility tree, so a screen reader reads only the bold
            // lead and the rest.
            AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
            var words = Words(13, $"screen.setup.point.{i++}");
            words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Lead, FontWeight = FontWeights.Bold, Foreground = Kit.Primary });
            words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Rest, Foreground = Kit.Secondary });

            // The icon column fits its 22-wide icon, and the star column takes what's left, so
            // long text wraps beside it.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(icon);
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            _points.Children.Add(row);
        }

        var column = new StackPanel();
        // This order is the order on screen, from the Windows note at the top to the error at the
        // bottom. Each Padded call also registers its label for Show.
        foreach (UIElement item in new UIElement[] { Padded(_windowsNote), Padded(_heading), _points, _buttonsBox, Padded(_update), Padded(_message), Padded(_error) })
            column.Children.Add(item);
        Children.Add(column);
        // The card first draws itself here. After that, every change to the state redraws it.
        State.Changed += Apply;
        Apply();
    }

    private static TextBlock Words(double size, string id, bool bold = false)
    {
        // Text wraps so the card can be narrow, as in the 360-wide sheet.
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetAutomationId(t, id);
        return t;
    }

    private Border Padded(TextBlock label)
    {
        // The 12 above and 12 below belong to the wrapper, so they go when it's collapsed.
        var wrapper = new Border { Padding = new Thickness(0, 12, 0, 12), Child = label };
        _wrappers[label] = wrapper;
        return wrapper;
    }

    /// <summary>
    /// Only labels wrapped by Padded have an entry here; any other label throws. _points and
    /// _buttonsBox have no wrapper, so Apply sets their Visibility directly.
    /// </summary>
    private void Show(TextBlock label, bool on) => _wrappers[label].Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Some of it is there, but the scan button was pressed, so it waits instead.</summary>
    public bool Requested { get => State.Requested; set => State.Requested = value; }
    /// <summary>The gateway is too old and needs updating.</summary>
    public bool NeedsUpdate { get => State.NeedsUpdate; set => State.NeedsUpdate = value; }
    /// <summary>The gateway is on this computer, which Taltedex can't script.</summary>
    public bool WindowsGateway { get => State.WindowsGateway; set => State.WindowsGateway = value; }

    /// <summary>Draw the card from the state - where it stands, whether a button can be pressed, and whether it's busy.</summary>
    private void Apply()
    {
        // Takes the look once, so every part of the card is drawn from the same one.
        var look = State.Look;
        _heading.Text = look.Heading;
        _message.Text = look.Message;
        _error.Text = look.Error;
        Show(_windowsNote, look.WindowsNoteShown);
        Show(_heading, look.HeadingShown);
        _points.Visibility = look.PointsShown ? Visibility.Visible : Visibility.Collapsed;
        _buttonsBox.Visibility = look.ButtonsShown ? Visibility.Visible : Visibility.Collapsed;
        Show(_update, look.UpdateShown);
        Show(_message, look.MessageShown);
        Show(_error, look.ErrorShown);
        _primary.Content = look.Primary;
        _second.Content = look.Check;
        // One flag covers both buttons, so neither can be pressed while the other is off.
        _primary.IsEnabled = _second.IsEnabled = look.Enabled;
    }

    /// <summary>The gateway answers the moment it's told, so just ask again.</summary>
    public void ShowRequested() => State.ShowRequested();

    /// <summary>Where the bottom of the buttons falls, in this card's own coordinates. The call to setup has to start above here - otherwise once Taltedex's sentence has scrolled past, the user's finger is on the buttons and the cards swap under it, so they disallow it or hear the wrong one. Until it's been laid out, all of it: that's how low the buttons will be.</summary>
    public double ButtonsBottom => _buttonsBox.Visibility == Visibility.Visible && _buttonsBox.ActualHeight > 0 && _buttonsBox.XamlRoot is { } root
        ? _buttonsBox.TransformToVisual(this).TransformPoint(new Point(0, 0)).Y + _buttonsBox.ActualHeight
        : ActualHeight;
}
