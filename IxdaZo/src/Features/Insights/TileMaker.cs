/*
 * Holds the state of a bot's tile-making run and builds the card shown in the tile's place while
 * the run goes on, plus the dialog shown when a run fails. ActiveTileMaker keeps what was asked
 * and, on a change, the target tile. It derives the card's title and wording, and flattens into a
 * PendingTileMaker with the bot reduced to its name and the request time to seconds.
 * TileMakingCard.Create reads a maker and wires two caller actions: a tap on the row opens the
 * chat, while the stop button calls stop without opening it. TileMakerFailureDialog maps its
 * buttons to open-chat and an optional retry.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
namespace IxdaZo.Features.Insights;

/// <summary>
/// One tile-making run that's still in flight: the bot's session, what was asked, and,
/// on a change, which tile it belongs to, where that tile sits, the dashboard it's on,
/// the size wanted, and whether a run is already under way on it.
/// </summary>
internal sealed class ActiveTileMaker
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required Bot Bot { get; init; }
    public required string What { get; init; }
    public required string SessionId { get; init; }

    // Only on a change.
    public string? PinId { get; init; }
    public string? PinName { get; init; }
    public string Path { get; init; } = "";
    public string DashboardPage { get; init; } = "main";
    public TileSize? DesiredSize { get; init; }

    /// <summary>Changing a tile a change is already running on — "one at a time".</summary>
    public bool Acting { get; init; }

    /// <summary>
    /// Defaults to the moment the object is built, in UTC, unless the initializer sets it.
    /// </summary>
    public DateTimeOffset AskedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool Watching { get; set; } = true;
    /// <summary>
    /// The card reads Status only when it is built, so a later change shows only on a card built
    /// afterwards.
    /// </summary>
    public string Status { get; set; } = "Working…";

    public Action? CancelAction { get; set; }

    /// <summary>
    /// True only when a tile is targeted and the run isn't an Acting one; an Acting run on a tile
    /// gives false here even though PinId is set.
    /// </summary>
    public bool IsChange => PinId is not null && !Acting;

    /// <summary>What the tile shows while the bot works.</summary>
    public string DisplayTitle => Acting && PinName is not null
        ? "Updating " + PinName + ": " + What
        : PinName is not null ? PinName + ": " + What : What;

    /// <summary>
    /// Acting runs show a generic word. Otherwise the bot's display name leads the text.
    /// </summary>
    public string TileWords => Acting ? "Updating…" : Bot.DisplayName + " is changing it…";

    /// <summary>
    /// AskedAt becomes Unix seconds as a double, so 1,500 milliseconds becomes 1.5. The bot is
    /// reduced to its Name, and Watching, Status and CancelAction are not carried over.
    /// </summary>
    public PendingTileMaker ToPending() => new()
    {
        Id = Id, AccountId = AccountId, SessionId = SessionId,
        BotId = Bot.Name, PinId = PinId, PinName = PinName, Path = Path,
        What = What, DashboardPage = DashboardPage, DesiredSize = DesiredSize,
        Acting = Acting, AskedAt = AskedAt.ToUnixTimeMilliseconds() / 1000.0,
    };
}

/// <summary>
/// What's shown in place of a tile while a bot is making one, or changing the one that's
/// there. A click opens the chat; the stop button only stops this run.
/// </summary>
internal static class TileMakingCard
{
    /// <summary>
    /// Every value is copied in once and nothing is bound back, so a changed maker needs a new
    /// card.
    /// </summary>
    public static Border Create(ActiveTileMaker maker, Action openChat, Action stop)
    {
        // A run with PinId set, which changes an existing tile, gets a different glyph from one
        // making a new tile.
        var glyph = new FontIcon
        {
            Glyph = maker.PinId is not null ? "\uE70F" : "\uE734",
            FontSize = 18,
            Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Long titles wrap to at most two lines and then end in an ellipsis.
        var title = new TextBlock
        {
            Text = maker.DisplayTitle,
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Kit.Brush("TextFillColorPrimaryBrush"),
        };
        // Who's making this, and how it's going.
        var detail = new TextBlock
        {
            Text = maker.Bot.DisplayName + " · " + maker.Status,
            FontSize = 12,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush"),
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { title, detail } };

        var ring = new ProgressRing { Width = 16, Height = 16, IsActive = true, VerticalAlignment = VerticalAlignment.Center };

        // A real control away from the row's own tap, so stepping out of a run that's taking
        // too long doesn't require opening its chat first. Dismisses only this run.
        var stopBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE71A", FontSize = 13 },
            Padding = new Thickness(7, 5, 7, 5),
            CornerRadius = new CornerRadius(14),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(stopBtn, "Stop");
        AutomationProperties.SetName(stopBtn, "Stop");
        AutomationProperties.SetAutomationId(stopBtn, "tile.making.stop");
        // The row's Tapped handler below ignores taps that start inside this button, so pressing
        // it runs stop without also opening the chat.
        stopBtn.Click += (_, _) => stop();

        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 11,
            Foreground = Kit.Brush("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Five columns hold the glyph, the text, the ring, the stop button and the chevron. Only
        // the text column stretches, so a long title is trimmed and the controls beside it keep
        // their place.
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 10, 14, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(glyph);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(ring, 2);
        grid.Children.Add(ring);
        Grid.SetColumn(stopBtn, 3);
        grid.Children.Add(stopBtn);
        Grid.SetColumn(chevron, 4);
        grid.Children.Add(chevron);

        var root = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(12),
            Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        AutomationProperties.SetAutomationId(root, "tile.making");
        // The accessible name uses PinId to tell a change from a new tile, and ends with the same
        // title the card shows.
        AutomationProperties.SetName(root,
            (maker.PinId is not null ? "Changing a tile: " : "Making a tile: ") + maker.DisplayTitle);
        root.Tapped += (_, e) =>
        {
            // A tap that began inside the stop button is left unhandled and opens nothing; any
            // other tap is marked handled and opens the chat.
            if (e.OriginalSource is DependencyObject hit && IsInside(hit, stopBtn)) return;
            e.Handled = true;
            openChat();
        };
        return root;
    }

    /// <summary>
    /// Whether a tap landed on the stop button or something in it, so the row can tell its
    /// own button's taps apart from a tap on the row — walks up from whatever the input
    /// actually hit to the button itself or the row.
    /// </summary>
    private static bool IsInside(DependencyObject node, DependencyObject ancestor)
    {
        // Walks parent links up the visual tree from the hit element. Meeting the ancestor means
        // the tap was inside it, and running out of parents means it wasn't.
        for (DependencyObject? current = node; current is not null;
             current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }
}

/// <summary>
/// Tells them a tile run went wrong, offers its chat, and a retry when there is one.
/// </summary>
internal static class TileMakerFailureDialog
{
    public static async Task ShowAsync(XamlRoot root, string title, string message,
        Action openChat, Action? retry, Func<ContentDialog, Task<ContentDialogResult>> show)
    {
        // Without a root nothing is shown and neither action runs.
        if (root is null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            XamlRoot = root,
            PrimaryButtonText = "Open Chat",
            CloseButtonText = "Not Now",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The Try Again button exists only when a retry is given, so a Secondary result can come
        // back only then.
        if (retry is not null) dialog.SecondaryButtonText = "Try Again";
        AutomationProperties.SetAutomationId(dialog, "tile.maker.failure");
        var result = await show(dialog);
        // Open Chat runs openChat, Try Again runs retry, and Not Now or any other close does
        // nothing.
        if (result == ContentDialogResult.Primary) openChat();
        else if (result == ContentDialogResult.Secondary) retry?.Invoke();
    }
}
