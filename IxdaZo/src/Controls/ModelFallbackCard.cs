/*
 * Builds the chat-transcript element for a model fallback or recovery notice from a
 * ModelFallbackRow, which is made either from a live ModelFallback or parsed back from saved
 * notice text. BuildRow picks the element by the row's Presentation. The card and the transient
 * pill become Buttons that open ModelFallbackDialog on click and carry a context menu, while the
 * recovery pill is a plain Border. The optional callbacks are handed through to the dialog and the
 * menu, and each menu action falls back to app-wide navigation or a settings window when its
 * callback is null.
 */
using IxdaZo.Features.Workspace;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Chat;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Controls;

/// <summary>
/// Presents a model fallback or recovery notice. Transient events are compact pills;
/// actionable failures get a card; recoveries get a plain pill. Cards and transient pills
/// open the shared detail dialog and offer a fix/settings context menu.
/// </summary>
public static class ModelFallbackCard
{
    /// <summary>
    /// Colors and brushes are built once and shared by every notice; the fill and border variants
    /// are translucent tints of the same amber, with alphas 36, 20 and 115.
    /// </summary>
    static readonly Windows.UI.Color Amber = Windows.UI.Color.FromArgb(255, 245, 158, 11);
    static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(255, 48, 185, 77);
    static readonly Brush AmberBrush = new SolidColorBrush(Amber);
    static readonly Brush AmberFill = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 245, 158, 11));
    static readonly Brush AmberCardFill = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 245, 158, 11));
    static readonly Brush AmberBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(115, 245, 158, 11));
    static readonly Brush GreenBrush = new SolidColorBrush(Green);

    /// <summary>
    /// A live fallback passes no terminal or environment-variable callbacks, so the dialog and menu
    /// receive null for those two.
    /// </summary>
    public static UIElement? Build(ModelFallback fallback, Action? openModels = null, Action? openProviders = null)
        => BuildRow(ModelFallbackRow.FromFallback(fallback), openModels, openProviders);

    /// <summary>
    /// Reads a persisted notice back into its presentation, so a transcript refresh
    /// rebuilds what the live turn showed; null when the text is not one.
    /// </summary>
    public static UIElement? BuildFromNotice(
        string? text,
        Action? openModels = null,
        Action? openProviders = null,
        Action<string>? runInTerminal = null,
        Action<string>? setEnvVar = null)
    {
        // When the text is not a notice, Parse yields null, and that null is returned without
        // building anything.
        var row = ModelFallbackRow.Parse(text);
        return row == null ? null : BuildRow(row, openModels, openProviders, runInTerminal, setEnvVar);
    }

    public static UIElement BuildRow(
        ModelFallbackRow row,
        Action? openModels = null,
        Action? openProviders = null,
        Action<string>? runInTerminal = null,
        Action<string>? setEnvVar = null)
    {
        // Any presentation other than ActionableCard or TransientPill falls through to the
        // non-interactive recovery pill.
        return row.Presentation switch
        {
            ModelFallbackRow.PresentationKind.ActionableCard
                => BuildActionableCard(row, openModels, openProviders, runInTerminal, setEnvVar),
            ModelFallbackRow.PresentationKind.TransientPill
                => BuildTransientPill(row, openModels, openProviders, runInTerminal, setEnvVar),
            _ => BuildRestoredPill(row),
        };
    }

    static UIElement BuildActionableCard(
        ModelFallbackRow row,
        Action? openModels,
        Action? openProviders,
        Action<string>? runInTerminal,
        Action<string>? setEnvVar)
    {
        var primary = ThemeBrushes.Get("TextFillColorPrimaryBrush");
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        // There are three columns: auto for the icon, which sits in column 0 by default; star for
        // the text, so it wraps within the remaining width; and auto for the chevron.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A corner radius of 17 is half the 34-pixel size, which turns the border into a circle.
        var iconCircle = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = AmberFill, BorderBrush = AmberBorder, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = "\uE7BA", FontSize = 15, Foreground = AmberBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var content = new StackPanel
        {
            Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = row.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = primary, TextWrapping = TextWrapping.Wrap },
            },
        };
        // The subtitle line is only added when it is non-empty, so a title-only card has no blank
        // gap.
        if (!string.IsNullOrEmpty(row.Subtitle))
        {
            content.Children.Add(new TextBlock { Text = row.Subtitle, FontSize = 12, Foreground = secondary, TextWrapping = TextWrapping.Wrap });
        }
        var chevron = new FontIcon
        {
            Glyph = "\uE76C", FontSize = 11, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(content, 1);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(iconCircle);
        grid.Children.Add(content);
        grid.Children.Add(chevron);

        // The card is left-aligned and capped at MaxWidth 460, and its content is stretched so the
        // chevron sits at the card's right edge instead of right after the text.
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 460,
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(12),
            Background = AmberCardFill,
            BorderBrush = AmberBorder,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // Screen readers get row.Spoken as the element name instead of the grid's visual text, and
        // the automation ids tell the three notice forms apart.
        AutomationProperties.SetAutomationId(button, "chat.model-fallback.card");
        AutomationProperties.SetName(button, row.Spoken);
        // Without a Detail the card still renders, but it has no click action and no context menu.
        if (row.Detail is { } detail)
        {
            // XamlRoot is read at click time, after the button is in the visual tree; setEnvVar
            // only reaches the dialog and never the context menu.
            button.Click += (_, _) => ModelFallbackDialog.ShowAsync(button.XamlRoot, detail, openModels, openProviders, runInTerminal, setEnvVar);
            button.ContextFlyout = BuildContextMenu(detail, openModels, openProviders, runInTerminal);
        }
        return button;
    }

    /// <summary>
    /// Builds an amber-dot pill for transient fallbacks, with the same Detail-gated click and menu
    /// as the card but centered and drawn with neutral theme brushes.
    /// </summary>
    static UIElement BuildTransientPill(
        ModelFallbackRow row,
        Action? openModels,
        Action? openProviders,
        Action<string>? runInTerminal,
        Action<string>? setEnvVar)
    {
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var fillBrush = ThemeBrushes.Get("SubtleFillColorSecondaryBrush");
        var strokeBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush");
        // The title is trimmed with an ellipsis rather than wrapped, which keeps the pill on a
        // single line.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children =
            {
                new Ellipse { Width = 7, Height = 7, Fill = AmberBrush, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = row.Title, FontSize = 12, Foreground = secondary,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        var button = new Button
        {
            Content = panel,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(11, 5, 11, 5),
            CornerRadius = new CornerRadius(14),
            Background = fillBrush,
            BorderBrush = strokeBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        AutomationProperties.SetAutomationId(button, "chat.model-fallback.pill");
        AutomationProperties.SetName(button, row.Spoken);
        if (row.Detail is { } detail)
        {
            button.Click += (_, _) => ModelFallbackDialog.ShowAsync(button.XamlRoot, detail, openModels, openProviders, runInTerminal, setEnvVar);
            button.ContextFlyout = BuildContextMenu(detail, openModels, openProviders, runInTerminal);
        }
        return button;
    }

    /// <summary>
    /// Recovery notices are a Border, not a Button, so they have no click, dialog or menu; the
    /// green dot marks the restored state.
    /// </summary>
    static UIElement BuildRestoredPill(ModelFallbackRow row)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children =
            {
                new Ellipse { Width = 7, Height = 7, Fill = GreenBrush, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = row.Title, FontSize = 12,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center },
            },
        };
        var pill = new Border
        {
            Child = panel, HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(11, 5, 11, 5), CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        AutomationProperties.SetAutomationId(pill, "chat.model-fallback.restored");
        AutomationProperties.SetName(pill, row.Spoken);
        return pill;
    }

    /// <summary>
    /// The menu holds an optional group of fix-command items, then the model and provider settings
    /// items, then Copy Details.
    /// </summary>
    static MenuFlyout BuildContextMenu(
        ModelFallbackRow.DetailModel detail,
        Action? openModels,
        Action? openProviders,
        Action<string>? runInTerminal)
    {
        var menu = new MenuFlyout();
        // The fix items and their separator only appear when Detail has a PrimaryCommand.
        if (detail.PrimaryCommand is { } command)
        {
            // The label follows what the click does: a RunnableCommand is run directly, otherwise
            // the primary command is copied for pasting.
            var openTerminal = new MenuFlyoutItem
            {
                Text = detail.RunnableCommand != null ? "Run in Terminal" : "Copy & Open Terminal",
                Icon = new FontIcon { Glyph = "\uE756" },
            };
            openTerminal.Click += (_, _) =>
            {
                if (detail.RunnableCommand is { } runnable)
                {
                    // A supplied runInTerminal receives the runnable command; without one, the
                    // terminal page opens with that command.
                    if (runInTerminal is not null) runInTerminal(runnable);
                    else TerminalPage.OpenWithCommand(runnable);
                }
                else
                {
                    // The copy happens first, so the command is already on the clipboard when the
                    // terminal appears; a supplied callback then receives null in place of a
                    // command, and without one the terminal page is opened by name.
                    SafeClipboard.TrySetText(command);
                    if (runInTerminal is not null) runInTerminal(null!);
                    else Navigator.Open("terminal");
                }
            };
            menu.Items.Add(openTerminal);
            var copy = new MenuFlyoutItem { Text = "Copy Fix Command", Icon = new FontIcon { Glyph = "\uE8C8" } };
            // This item always copies PrimaryCommand, never RunnableCommand.
            copy.Click += (_, _) => SafeClipboard.TrySetText(command);
            menu.Items.Add(copy);
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        var models = new MenuFlyoutItem { Text = "Choose a Model", Icon = new FontIcon { Glyph = "\uE945" } };
        // Each settings item prefers its callback and otherwise opens the settings window at the
        // matching page key, "models" or "providers".
        models.Click += (_, _) => { if (openModels is not null) openModels(); else SettingsWindows.Show("models"); };
        menu.Items.Add(models);
        var providers = new MenuFlyoutItem { Text = "Provider Settings", Icon = new FontIcon { Glyph = "\uE713" } };
        providers.Click += (_, _) => { if (openProviders is not null) openProviders(); else SettingsWindows.Show("providers"); };
        menu.Items.Add(providers);
        var copyDetails = new MenuFlyoutItem { Text = "Copy Details", Icon = new FontIcon { Glyph = "\uE8C8" } };
        // The text is built by ModelFallbackDialog.BuildTechnicalDump from the same Detail each
        // time the item is clicked.
        copyDetails.Click += (_, _) => SafeClipboard.TrySetText(ModelFallbackDialog.BuildTechnicalDump(detail));
        menu.Items.Add(copyDetails);
        return menu;
    }
}
