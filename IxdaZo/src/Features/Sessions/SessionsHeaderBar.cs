/*
 * Builds the sessions header row as WinUI controls: an optional Chats/Projects switch, an optional
 * scope menu button and one button for each status count. Build takes a SessionsHeaderInput and a
 * variant and creates each part with the private builders. It keeps each part on the row's Switch,
 * Menu and Counts, then adds them as children in that order. Every click only forwards to a
 * callback from the input. Ideals measures candidate rows by parenting each one to a probe panel
 * for a moment and reading its Ideal.
 */
using Taltedex.Core.Sessions;
using IxdaZo.Features.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WUT = Windows.UI.Text;

namespace IxdaZo.Features.Sessions;

/// <summary>
/// The header row's input: the switch, the menu and the count of statuses.
/// </summary>
internal sealed record SessionsHeaderInput(
    bool ShowsSwitch,
    bool ProjectsShown,
    Action Flip,
    string MenuTitle,
    Func<FlyoutBase> Menu,
    IReadOnlyList<(SessionStatusChip chip, int count, bool picked, Action pick)> Counts);

/// <summary>
/// The header row: the switch, the menu and the counts.
/// </summary>
internal static class SessionsHeaderBar
{
    /// <summary>
    /// Set on every row that Build returns.
    /// </summary>
    public const string RowAutomationId = "sessions.header";

    /// <summary>
    /// An event count's automation id, from its status. Lower case.
    /// </summary>
    public static string CountAutomationId(SessionStatusChip chip) =>
        "sessions.chip.status." + (chip == SessionStatusChip.New ? "new" : "working");

    /// <summary>
    /// Each call makes a new SolidColorBrush from a settings color, so no two elements share a
    /// brush instance.
    /// </summary>
    private static Brush Ink(Taltedex.Core.Settings.Rgba c) => new SolidColorBrush(ThemeService.ToColor(c));

    /// Builds the row from the input and the variant.
    public static SessionsHeaderRowPanel Build(SessionsHeaderInput input, SessionsHeaderVariant variant)
    {
        // Read once, so the switch, menu and counts all take the same font size from
        // SessionsHeaderRow.FontSize.
        bool desktop = ThemeService.State.DesktopLook;
        // The height of 24 matches the fixed height that every button below is given.
        var row = new SessionsHeaderRowPanel { Spacing = variant.Spacing, Height = 24, Variant = variant };
        if (input.ShowsSwitch)
        {
            row.Switch = Switch(input, variant, desktop);
        }

        // The menu is built only when both the title and the flyout factory are non-null; if
        // either is missing, row.Menu stays null and the row has no menu.
        if (input.MenuTitle != null && input.Menu != null)
        {
            row.Menu = Menu(input.MenuTitle, input.Menu, desktop);
        }

        // One button for each tuple, in the order given; an empty list gives a row with no counts.
        foreach (var (chip, count, picked, pick) in input.Counts)
        {
            row.Counts.Add(Count(chip, count, picked, pick, variant, desktop));
        }

        // Children are added only after every part exists, always in the order switch, menu,
        // counts. The Switch, Menu and Counts properties refer to these same elements.
        if (row.Switch is not null) { row.Children.Add(row.Switch); }
        if (row.Menu is not null) { row.Children.Add(row.Menu); }
        foreach (var count in row.Counts) { row.Children.Add(count); }
        AutomationProperties.SetAutomationId(row, RowAutomationId);
        return row;
    }

    // The switch: its own pill, highlighting the side it stands on; the button is transparent, its hit area is the
    // visible pill.
    private static Button Switch(SessionsHeaderInput input, SessionsHeaderVariant variant, bool desktop)
    {
        var t = ThemeService.Tokens;
        var pill = new StackPanel { Orientation = Orientation.Horizontal };
        // Chats (false) is built first and Projects (true) second, so Chats is always on the left.
        // A segment is picked when it matches ProjectsShown, so ProjectsShown false highlights
        // Chats.
        foreach (var projects in new[] { false, true })
        {
            bool picked = projects == input.ProjectsShown;
            var segment = new StackPanel
                { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            // Icons appear only when the variant asks for them.
            if (variant.SwitchIcons)
            {
                segment.Children.Add(
                    new FontIcon
                    {
                        Glyph = projects ? "\uE8B7" : "\uE8F2",
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center
                    });
            }

            segment.Children.Add(
                new TextBlock
                {
                    Text = projects ? "Projects" : "Chats",
                    FontSize = SessionsHeaderRow.FontSize(desktop),
                    FontWeight = new WUT.FontWeight { Weight = 500 },
                    VerticalAlignment = VerticalAlignment.Center
                });
            // Only the picked segment gets its own background, the label color at 12% alpha. The
            // other has none and shows the outer Fill3 pill through it.
            pill.Children.Add(
                new Border
                {
                    Child = segment,
                    Padding = new Thickness(variant.SwitchPadding, 0, variant.SwitchPadding, 0),
                    CornerRadius = new CornerRadius(4),
                    Background = picked ? Ink(t.Label.Alpha(0.12)) : null
                });
            // Colors are set after the segment is built by filtering its children by type, so the
            // text and the icon always share the picked or unpicked label color.
            foreach (var text in segment.Children.OfType<TextBlock>())
            {
                text.Foreground = Ink(picked ? t.Label : t.Label2);
            }

            foreach (var icon in segment.Children.OfType<FontIcon>())
            {
                icon.Foreground = Ink(picked ? t.Label : t.Label2);
            }
        }

        // The 2 px padding lets the Fill3 pill show around both segments, at the same 24 px height
        // as the button.
        var visible = new Border
        {
            Child = pill,
            Padding = new Thickness(2),
            Height = 24,
            CornerRadius = new CornerRadius(6),
            Background = Ink(t.Fill3)
        };
        // Names the side not shown now, which a click would switch to. With ProjectsShown true,
        // the tooltip reads "Show Chats" and the name "Switch to Chats", while ItemStatus reports
        // the current side, "Projects".
        string showing = input.ProjectsShown ? "Chats" : "Projects";
        var button = new Button
        {
            Content = visible, Padding = new Thickness(0), BorderThickness = new Thickness(0), MinWidth = 0,
            MinHeight = 0, Height = 24, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(button, "Show " + showing);
        AutomationProperties.SetName(button, "Switch to " + showing);
        AutomationProperties.SetItemStatus(button, input.ProjectsShown ? "Projects" : "Chats");
        // With projects shown the id is sessions.pills.bots, otherwise sessions.pills.projects.
        AutomationProperties.SetAutomationId(
            button,
            input.ProjectsShown ? "sessions.pills.bots" : "sessions.pills.projects");
        // The segments' look is fixed when they are built, so showing the other side after Flip
        // takes a newly built row.
        button.Click += (_, _) => input.Flip();
        return button;
    }

    // The menu: a button showing the title and a chevron, opening the flyout.
    private static Button Menu(string title, Func<FlyoutBase> flyout, bool desktop)
    {
        var t = ThemeService.Tokens;
        // The star column gives the title the remaining width and trims it with an ellipsis. The
        // auto column keeps the chevron at its natural size, and the stretched content alignment
        // below pushes it to the button's right edge.
        var grid = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(
            new TextBlock
            {
                Text = title,
                FontSize = SessionsHeaderRow.FontSize(desktop),
                FontWeight = new WUT.FontWeight { Weight = 500 },
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ink(t.Label)
            });
        var chevron = new FontIcon
        {
            Glyph = "\uE70D", FontSize = 9, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = Ink(t.Label2),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        var button = new Button
        {
            Content = grid, Height = 24, MinHeight = 0, MinWidth = 64, Padding = new Thickness(12, 0, 10, 0),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BorderBrush = Ink(t.StrokePrimary),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, title);
        AutomationProperties.SetAutomationId(button, "sessions.scope");
        // The factory is called on every click, so each opening shows the flyout it returns at
        // that moment, anchored to the button.
        button.Click += (_, _) => flyout().ShowAt(button);
        return button;
    }

    // An event count: the status mark and the count, picked or not. Tapping it calls its pick action.
    private static Button Count(
        SessionStatusChip chip, int count, bool picked, Action pick, SessionsHeaderVariant variant, bool desktop)
    {
        var t = ThemeService.Tokens;
        var content = new StackPanel
            { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        // The mark comes first, then the text.
        content.Children.Add(Mark(chip));
        content.Children.Add(
            new TextBlock
            {
                Text = SessionsHeaderRow.CountText(chip, count, variant.CountWords),
                FontSize = SessionsHeaderRow.FontSize(desktop),
                FontWeight = new WUT.FontWeight { Weight = (ushort)(picked ? 600 : 400) },
                Foreground = Ink(picked ? t.Label : t.Label2),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
        // Used only in the automation name.
        string word = chip == SessionStatusChip.New ? "New" : "Working";
        var button = new Button
        {
            Content = content, Height = 24, MinHeight = 0, MinWidth = 0,
            Padding = new Thickness(variant.CountPadding, 0, variant.CountPadding, 0), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Background = picked ? Ink(t.Fill3) : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(
            button,
            chip == SessionStatusChip.New
                ? "Chats with a reply you haven’t read"
                : "Chats a bot is working in");
        // For example "New, 3 chats"; a count of 1 gives "Working, 1 chat", and 0 takes the
        // plural.
        AutomationProperties.SetName(button, $"{word}, {count} {(count == 1 ? "chat" : "chats")}");
        // ItemStatus is set only on the picked count; unpicked counts leave it unset.
        if (picked)
        {
            AutomationProperties.SetItemStatus(button, "Selected");
        }

        AutomationProperties.SetAutomationId(button, CountAutomationId(chip));
        button.Click += (_, _) => pick();
        return button;
    }

    // The mark of an event count: a dot for new, a partial ring for working.
    private static FrameworkElement Mark(SessionStatusChip chip)
    {
        var t = ThemeService.Tokens;
        // Only New gets the 8 px Tint dot; every other status value falls through to the ring.
        if (chip == SessionStatusChip.New)
        {
            return new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Ink(t.Tint),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The ring is a 12 px square with radius 6 and a stroke of 2. The first path is the full
        // circle at 25% alpha, serving as a track.
        double diameter = 12;
        double radius = diameter / 2;
        double stroke = 2;
        var ring = new Grid { Width = diameter, Height = diameter, VerticalAlignment = VerticalAlignment.Center };
        ring.Children.Add(
            new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = new Microsoft.UI.Xaml.Media.EllipseGeometry
                {
                    Center = new Windows.Foundation.Point(radius, radius),
                    RadiusX = radius,
                    RadiusY = radius
                },
                Stroke = Ink(t.Label.Alpha(0.25)),
                StrokeThickness = stroke
            });
        // The arc runs from (12, 6), the rightmost point, clockwise to (6, 12), the bottom, with
        // radius 6. That is a quarter of the circle, drawn in the full label color over the track.
        var figure = new Microsoft.UI.Xaml.Media.PathFigure
        {
            StartPoint = new Windows.Foundation.Point(diameter, radius), IsClosed = false, IsFilled = false
        };
        figure.Segments.Add(
            new Microsoft.UI.Xaml.Media.ArcSegment
            {
                Point = new Windows.Foundation.Point(radius, diameter),
                Size = new Windows.Foundation.Size(radius, radius),
                SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise
            });
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        ring.Children.Add(
            new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry,
                Stroke = Ink(t.Label),
                StrokeThickness = stroke,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round
            });
        // The raw view keeps the ring out of the automation tree; the button's name carries the
        // status.
        AutomationProperties.SetAccessibilityView(ring, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return ring;
    }

    /// <summary>The ideal height each candidate row asks for, measured the way the panel lays it out.</summary>
    public static IReadOnlyList<double> Ideals(
        IReadOnlyList<SessionsHeaderRowPanel> rows, Microsoft.UI.Xaml.Controls.Panel probe)
    {
        // Each row is added to the probe so it is in the visual tree when it is measured. It is
        // measured with infinite size so nothing limits it, its Ideal is read, and it is removed
        // again. A XAML element can have only one parent, so the rows must not already be
        // parented. The result has one value for each row, in the same order.
        var ideals = new List<double>();
        foreach (var row in rows)
        {
            probe.Children.Add(row);
            row.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            ideals.Add(row.Ideal);
            probe.Children.Remove(row);
        }

        return ideals;
    }
}
