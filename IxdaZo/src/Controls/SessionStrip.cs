using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace IxdaZo.Controls;

/// <summary>The session strip above a chat: Bot Chat leads a divider, named and pinned chats follow, and an "All" summary opens the
/// all-chats window.
///
/// The strip only grows: the tabs known when the chat window opened keep their positions, and a chat created afterwards appends at
/// the end. A refresh updates each tab's live dot and title but keeps the saved order.
///
/// A tab closes through Remove from Tabs or Archive. Current, working, unread and pinned chats can't be removed from the tabs; the
/// chats asked to close are kept in memory only.</summary>
public sealed class SessionStrip : UserControl
{
    // Per profile, the chat ids this strip has shown, the order the tabs are shown in (so a refresh keeps the strip's order instead of
    // resorting by activity), and the chats asked to close. Static so they outlive a re-created strip.
    private static readonly Dictionary<string, HashSet<string>> ShownBefore = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, List<string>> TabOrder = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, HashSet<string>> Dismissed = new(System.StringComparer.Ordinal);

    private readonly Border _frame;
    private readonly Grid _pinnedSlot = new() { VerticalAlignment = VerticalAlignment.Stretch };
    private readonly Border _leftRule;
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer _scroller;
    private readonly Button _allButton;
    private readonly TextBlock _allText;
    private readonly Border _rightRule;
    private readonly Button _newChatButton;
    private string _profile = "default";
    private string? _currentSessionId;
    private bool _isBotChat, _isTaskChat, _isGroupRoom, _configured;
    private string? _lastFingerprint;

    /// <summary>Raised when a strip's tab list changed, so every open strip refreshes.</summary>
    public static event Action? StateChanged;
    public event Action? OpenAllChatsRequested;
    public event Action? NewChatRequested;

    public SessionStrip()
    {
        if (SessionStripRules.Store is null) SessionStripRules.Store = FilePreferences.Shared;
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "chat.strip");
        _leftRule = MakeVerticalRule();
        _rightRule = MakeVerticalRule();
        _scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = _row,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(2, 0, 4, 0),
        };
        _allText = new TextBlock
        {
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var allContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        allContent.Children.Add(_allText);
        allContent.Children.Add(new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 9,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        _allButton = new Button
        {
            Content = allContent,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(7, 3, 6, 3),
            MinHeight = 26,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_allButton, "chat.strip.all");
        AutomationProperties.SetName(_allButton, "All chats");
        ToolTipService.SetToolTip(_allButton, "All Chats");
        _allButton.Click += (_, _) => OpenAllChatsRequested?.Invoke();

        _newChatButton = new Button
        {
            Content = new FontIcon
            {
                Glyph = "\uE710",
                FontSize = 11,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            MinWidth = 26,
            MinHeight = 26,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_newChatButton, "chat.strip.new");
        AutomationProperties.SetName(_newChatButton, "New Chat");
        ToolTipService.SetToolTip(_newChatButton, "New Chat");
        _newChatButton.Click += (_, _) => HandleNewChat();

        var content = new Grid { MinHeight = 32 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(_pinnedSlot);
        Grid.SetColumn(_leftRule, 1);
        content.Children.Add(_leftRule);
        Grid.SetColumn(_scroller, 2);
        content.Children.Add(_scroller);
        Grid.SetColumn(_allButton, 3);
        content.Children.Add(_allButton);
        Grid.SetColumn(_rightRule, 4);
        content.Children.Add(_rightRule);
        Grid.SetColumn(_newChatButton, 5);
        content.Children.Add(_newChatButton);

        _frame = new Border
        {
            Child = content,
            Padding = new Thickness(8, 0, 10, 0),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Content = _frame;

        // Subscribe only while in the tree. A detached control does not need to keep itself alive and should not
        // keep reacting to unrelated state changes.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SessionStripRules.Changed -= OnExternalChanged;
        SessionStripRules.Changed += OnExternalChanged;
        StateChanged -= OnExternalChanged;
        StateChanged += OnExternalChanged;
        ThemeService.Changed -= OnThemeChanged;
        ThemeService.Changed += OnThemeChanged;
        Refresh(force: true);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        SessionStripRules.Changed -= OnExternalChanged;
        StateChanged -= OnExternalChanged;
        ThemeService.Changed -= OnThemeChanged;
    }

    private void OnExternalChanged() => DispatcherQueue?.TryEnqueue(() => Refresh(force: true));
    private void OnThemeChanged() => DispatcherQueue?.TryEnqueue(() => Refresh(force: true));

    /// <summary>Show the strip for this bot and chat. The chat window calls this at open and from its live refresh.</summary>
    public void Configure(string profile, string? currentSessionId, bool isBotChat, bool isTaskChat = false, bool isGroupRoom = false)
    {
        _profile = SessionStripRules.NormalizeProfile(profile);
        _currentSessionId = currentSessionId;
        _isBotChat = isBotChat;
        _isTaskChat = isTaskChat;
        _isGroupRoom = isGroupRoom;
        _configured = true;
        Refresh(force: true);
    }

    /// <summary>Remove a chat's tab for this profile: it is no longer remembered as shown, it is marked as asked to close, and every
    /// open strip refreshes.</summary>
    public static void Forget(string profile, string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        var scope = ScopeKey(profile);
        if (ShownBefore.TryGetValue(scope, out var shown)) shown.Remove(sessionId);
        if (!Dismissed.TryGetValue(scope, out var dismissed)) Dismissed[scope] = dismissed = new HashSet<string>(System.StringComparer.Ordinal);
        dismissed.Add(sessionId);
        StateChanged?.Invoke();
    }

    public void Refresh(bool force = false)
    {
        if (!_configured || AppShutdown.Stopping) { Visibility = Visibility.Collapsed; return; }
        if (!SessionStripRules.ShouldShow(true, _isTaskChat, _isGroupRoom))
        {
            _lastFingerprint = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        var lists = ListsHub.Current;
        var bot = lists?.Bots.Bot(_profile);
        var summaries = lists?.Sessions.LiveSummaries() ?? new List<SessionSummary>();
        var botKey = bot?.RegistryId ?? bot?.OpenId;
        var scope = ScopeKey(_profile);
        if (!_isBotChat && !string.IsNullOrEmpty(_currentSessionId) && Dismissed.TryGetValue(scope, out var dismissed))
            dismissed.Remove(_currentSessionId);
        ShownBefore.TryGetValue(scope, out var known);
        TabOrder.TryGetValue(scope, out var saved);
        Dismissed.TryGetValue(scope, out var removed);
        var otherCount = SessionStripRules.ChatsForBot(_profile, summaries, botKey).Count;
        var (bot0, sessions) = SessionStripRules.Split(SessionStripRules.TabsForBot(
            _profile, summaries, _currentSessionId, removed,
            botName: bot?.Name, botCanonicalSessionId: botKey, botWorking: bot?.IsWorking ?? false, botUnread: bot?.Unread ?? false,
            onBotChat: _isBotChat,
            keptIds: known, previousOrder: saved));
        // Remember only what was on the strip (the pills) and keep its order; with no pills the saved order goes.
        if (sessions.Count > 0)
        {
            if (!ShownBefore.TryGetValue(scope, out var rememberedSet)) ShownBefore[scope] = rememberedSet = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var s in sessions) rememberedSet.Add(s.Id);
            TabOrder[scope] = sessions.Select(s => s.Id).ToList();
        }
        else TabOrder.Remove(scope);
        if (!SessionStripRules.DrawsStrip(bot0, sessions, otherCount, _isBotChat))
        {
            _lastFingerprint = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        var fingerprint = BuildFingerprint(bot0, sessions, otherCount);
        if (!force && fingerprint == _lastFingerprint) return;
        _lastFingerprint = fingerprint;

        _pinnedSlot.Children.Clear();
        if (bot0 is not null)
        {
            _pinnedSlot.Children.Add(BuildTab(bot0, index: -1));
            _pinnedSlot.Visibility = Visibility.Visible;
            _leftRule.Visibility = sessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            _pinnedSlot.Visibility = Visibility.Collapsed;
            _leftRule.Visibility = Visibility.Collapsed;
        }
        _row.Children.Clear();
        for (var i = 0; i < sessions.Count; i++)
        {
            if (i > 0) _row.Children.Add(MakeMiddot());
            _row.Children.Add(BuildTab(sessions[i], i));
        }
        var hasOther = otherCount > 0;
        _allButton.Visibility = hasOther ? Visibility.Visible : Visibility.Collapsed;
        _rightRule.Visibility = hasOther ? Visibility.Visible : Visibility.Collapsed;
        if (hasOther)
        {
            _allText.Text = $"All {otherCount}";
            AutomationProperties.SetName(_allButton, $"All chats, {otherCount}");
        }
    }

    private Button BuildTab(SessionStripEntry entry, int index)
    {
        var lit = entry.Working || entry.Unread; // a working or unread tab shows its title in primary
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (entry.Working)
        {
            // The state dot: live green while this chat is running.
            titleStack.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = ThemeBrushes.Get("HQGreenBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else if (entry.Unread)
        {
            titleStack.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = ThemeBrushes.Get("HQTintBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else if (entry.IsBotChat)
        {
            // The Bot Chat glyph, shown when there is no state dot.
            titleStack.Children.Add(new FontIcon
            {
                Glyph = "\uE99A",
                FontSize = 12,
                Foreground = ThemeBrushes.Get(entry.Current ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The markers come first so the title truncates before them.
        titleStack.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 12,
            FontWeight = entry.Current ? Microsoft.UI.Text.FontWeights.SemiBold : lit ? Microsoft.UI.Text.FontWeights.Medium : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = ThemeBrushes.Get(entry.Current || lit ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var pillRadius = new CornerRadius(ThemeService.State.DesktopLook ? 5 : 6); // tighter under the desktop look
        Brush restFill = entry.Current ? CurrentTabFill() : new SolidColorBrush(Colors.Transparent);
        var pill = new Border
        {
            Child = titleStack,
            CornerRadius = pillRadius,
            Background = restFill,
            Margin = new Thickness(1, 3, 1, 3),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        var cell = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
        cell.Children.Add(pill);
        if (entry.Current)
        {
            cell.Children.Add(new Border
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 8, 0),
                CornerRadius = new CornerRadius(1, 1, 0, 0),
                Background = ThemeBrushes.Get("HQTintBrush"),
                IsHitTestVisible = false,
            });
        }
        var button = new Button
        {
            Content = cell,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 30,
            MaxWidth = entry.IsBotChat ? 180 : 220,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        if (!entry.Current)
        {
            button.PointerEntered += (_, _) => pill.Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush");
            button.PointerExited += (_, _) => pill.Background = restFill;
        }
        ToolTipService.SetToolTip(button, entry.Detail.Length > 0 ? $"{entry.Title}\n{entry.Detail}" : (entry.IsBotChat ? $"{entry.Title} — Bot Chat" : entry.Title));
        AutomationProperties.SetAutomationId(button, entry.IsBotChat ? "chat.strip.bot" : $"chat.strip.pill.{index}");
        var parts = new List<string> { entry.Title };
        if (entry.IsBotChat) parts.Add("Bot Chat");
        if (entry.Working) parts.Add("Working");
        if (entry.Unread) parts.Add("New reply");
        AutomationProperties.SetName(button, string.Join(", ", parts));
        button.Click += (_, _) => OpenEntry(entry);
        if (!entry.IsBotChat)
        {
            var menu = new MenuFlyout();
            menu.Opening += (_, _) => FillTabMenu(menu, entry);
            button.ContextFlyout = menu;
        }
        return button;
    }

    private void FillTabMenu(MenuFlyout menu, SessionStripEntry entry)
    {
        menu.Items.Clear();
        if (!entry.Current) menu.Items.Add(MenuItem("Open", "\uE8BD", () => OpenEntry(entry)));
        if (entry.Unread) menu.Items.Add(MenuItem("Mark as Read", "\uE8C3", () => ActOnSession(entry, "Couldn’t Mark Chat as Read", (store, chat) => store.SetUnreadAsync(chat, false))));
        menu.Items.Add(MenuItem(entry.Pinned ? "Unpin" : "Pin", entry.Pinned ? "\uE77A" : "\uE718",
            () => ActOnSession(entry, entry.Pinned ? "Couldn’t Unpin Chat" : "Couldn’t Pin Chat", (store, chat) => store.SetPinnedAsync(chat, !entry.Pinned))));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The current chat and working, unread or pinned chats can't be removed from the tabs.
        if (!entry.Current && !entry.Working && !entry.Unread && !entry.Pinned)
            menu.Items.Add(MenuItem("Remove from Tabs", "\uE711", () => Forget(_profile, entry.Id)));
        menu.Items.Add(MenuItem("Archive", "\uE7B8", () => ArchiveSession(entry)));
    }

    /// <summary>Open a tab's chat (or the bot's). The current one is a no-op.</summary>
    private void OpenEntry(SessionStripEntry entry)
    {
        if (entry.Current) return;
        if (entry.IsBotChat)
        {
            var bot = ListsHub.Current?.Bots.Bot(_profile);
            if (bot is not null) Navigator.Go(new BotChatDestination(bot.Model));
            return;
        }
        Navigator.Go(new ChatDestination(_profile, entry.Id, entry.Title));
    }

    /// <summary>Run an action on one of this strip's chats. It is looked up again in the live feed in case its row changed since the
    /// strip's list was built; a failure is reported under the given title.</summary>
    private void ActOnSession(SessionStripEntry entry, string failureTitle, Func<SessionStore, SessionSummary, Task> action)
    {
        var hub = ListsHub.Current;
        if (hub is null) return;
        var summaries = hub.Sessions.LiveSummaries();
        var chat = summaries.FirstOrDefault(s => s.Id == entry.Id && SessionStripRules.SameBot(s.Profile, _profile));
        if (chat is null) return;
        _ = Prompts.RunAsync(XamlRoot, failureTitle, () => action(hub.Sessions, chat));
    }

    /// <summary>Archive a tab's chat. Archiving the open chat moves to the bot's chat.</summary>
    private async void ArchiveSession(SessionStripEntry entry)
    {
        var hub = ListsHub.Current;
        if (hub is null) return;
        var chat = hub.Sessions.LiveSummaries().FirstOrDefault(s => s.Id == entry.Id && SessionStripRules.SameBot(s.Profile, _profile));
        if (chat is null) return;
        if (!await Prompts.RunAsync(XamlRoot, "Couldn’t Archive Chat", () => hub.Sessions.SetArchivedAsync(chat, true))) return;
        if (entry.Current)
        {
            var bot = hub.Bots.Bot(_profile);
            if (bot is not null) Navigator.Go(new BotChatDestination(bot.Model));
        }
    }

    /// <summary>Start a new chat from the strip button. A host handling NewChatRequested starts it itself; otherwise a new chat is
    /// created for this bot and opened.</summary>
    private async void HandleNewChat()
    {
        if (NewChatRequested is not null)
        {
            NewChatRequested();
            return;
        }

        var hub = ListsHub.Current;
        if (hub is null) return;
        string? id = null;
        await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat",
            async () => id = await hub.Sessions.NewChatAsync(_profile));
        if (id is not null) Navigator.Go(new ChatDestination(_profile, id, "New Chat"));
    }

    /// <summary>The open pill's fill: the tint at low opacity, or a system fill under high contrast.</summary>
    private static Brush CurrentTabFill()
    {
        if (ThemeService.SystemHighContrast) return ThemeBrushes.Get("SubtleFillColorSecondaryBrush");
        var tint = ThemeService.ToColor(ThemeService.Tokens.Tint);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(31, tint.R, tint.G, tint.B));
    }

    private static Border MakeVerticalRule() => new()
    {
        Width = 1,
        Height = 12,
        Margin = new Thickness(4, 0, 4, 0),
        Background = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };

    private static TextBlock MakeMiddot() => new()
    {
        Text = "·",
        FontSize = 12,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
        Margin = new Thickness(1, 0, 1, 0),
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };

    private static MenuFlyoutItem MenuItem(string text, string glyph, Action onClick)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => onClick();
        return item;
    }

    private static string ScopeKey(string profile) => $"{AppState.Client?.AccountId}\u001f{SessionStripRules.NormalizeProfile(profile)}";

    /// <summary>Everything the rendered strip depends on, theme and desktop look included; an unchanged fingerprint skips the
    /// rebuild.</summary>
    private static string BuildFingerprint(SessionStripEntry? bot, IReadOnlyList<SessionStripEntry> sessions, int otherCount)
        => $"{ThemeService.Dark}|{ThemeService.State.DesktopLook}|{otherCount}|{Frm(bot)}|{string.Join(";", sessions.Select(Frm))}";

    internal static string Frm(SessionStripEntry? e) => e is null ? "-" : $"{e.Id}|{e.Title}|{e.Working}|{e.Unread}|{e.Current}|{e.Pinned}|{e.Detail}";
}
