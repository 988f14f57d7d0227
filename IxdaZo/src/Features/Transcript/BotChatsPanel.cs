/*
 * The inspector's Chats tab: the bot's other chats, newest first, with the one in view marked.
 * Picking a row opens that chat in the pane. The rows come from the lists hub's session store;
 * a forced refresh also asks the gateway for a fresh list.
 */
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Sessions;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// Lists one profile's unarchived chats from ListsHub.Current's session summaries, with a heading
/// naming the bot. Follow only swaps the tracked session and kind, so a caller must call Refresh
/// afterwards to see the change. Each Refresh clears the panel and rebuilds every row. The row
/// whose id matches the session's stored id is bold and disabled, and every other row opens its
/// chat through Navigator.Go.
/// </summary>
public sealed class BotChatsPanel : UserControl
{
    readonly StackPanel _list = new() { Spacing = 2, Padding = new Thickness(12, 8, 12, 16) };
    ChatSession _session;
    /// <summary>
    /// Only changes the heading: "Chats with" for a bot chat, "Other chats with" otherwise.
    /// </summary>
    bool _isBotChat;

    public BotChatsPanel(ChatSession session, bool isBotChat)
    {
        _session = session;
        _isBotChat = isBotChat;
        Content = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        AutomationProperties.SetAutomationId(this, "chats.list");
    }

    /// <summary>Points the panel at the chat now in view; the next Refresh draws it.</summary>
    public void Follow(ChatSession session, bool isBotChat)
    {
        _session = session;
        _isBotChat = isBotChat;
    }

    public void Refresh(bool force = false)
    {
        // Read once per Refresh. A null hub stops before any list, and only the connection note
        // shows.
        var hub = ListsHub.Current;
        // A forced refresh reads the list again; the store's Changed brings the inspector back here.
        if (force && hub is not null) _ = hub.Sessions.RefreshAsync();
        // Cleared before either branch, so no stale rows survive a disconnect or an empty result.
        UiTree.ClearPanel(_list);
        if (hub is null)
        {
            _list.Children.Add(Note("Chats show once your gateway is connected."));
            return;
        }
        // A summary with no LastActive sorts as DateTimeOffset.MinValue, so undated chats go to
        // the end.
        var chats = hub.Sessions.LiveSummaries()
            .Where(s => s.Profile == _session.Profile && !s.Archived)
            .OrderByDescending(s => s.LastActive ?? DateTimeOffset.MinValue)
            .ToList();
        // Falls back to the raw profile string when the bot isn't known.
        var name = hub.Bots.Bot(_session.Profile)?.Name ?? _session.Profile;
        _list.Children.Add(new TextBlock
        {
            Text = _isBotChat ? $"Chats with {name}" : $"Other chats with {name}",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 0, 0, 6),
        });
        // Empty means even the chat in view wasn't among the live summaries for this profile.
        if (chats.Count == 0)
        {
            _list.Children.Add(Note("No other chats yet."));
            return;
        }
        foreach (SessionSummary chat in chats)
            _list.Children.Add(Row(chat, current: chat.Id == _session.StoredId));
    }

    FrameworkElement Row(SessionSummary chat, bool current)
    {
        // The star column holds the title and the auto column the time, so a long title trims with
        // an ellipsis instead of pushing the time out.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = chat.Title,
            FontSize = 13,
            FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var time = new TextBlock
        {
            Text = ListTime.Format(chat.LastActive),
            FontSize = 12,
            Foreground = ThemeBrushes.Res<Brush>("TextFillColorSecondaryBrush"),
        };
        Grid.SetColumn(time, 1);
        grid.Children.Add(time);
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 6, 4, 6),
            IsEnabled = !current,
        };
        // The screen reader name joins the title and the formatted time, for example "Trip plans,
        // " followed by whatever ListTime gives.
        AutomationProperties.SetName(button, chat.Title + ", " + time.Text);
        AutomationProperties.SetAutomationId(button, "chats.row." + chat.Id);
        // The closure captures this row's summary, so each button opens its own chat.
        button.Click += (_, _) => Navigator.Go(new ChatDestination(chat.Profile, chat.Id, chat.Title, ""));
        return button;
    }

    static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 0, 0, 0),
        Foreground = ThemeBrushes.Res<Brush>("TextFillColorSecondaryBrush"),
    };
}
