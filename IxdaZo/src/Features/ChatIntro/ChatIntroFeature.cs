/*
 * Shows a welcome card for a chat's bot in the transcript's empty area, and a hidden "No messages
 * yet" label, depending on the mode that Core's ChatIntro rules choose. Register hooks Attach into
 * chat opening. Attach builds one IntroView per chat and reruns Update through the page's
 * dispatcher whenever the transcript, the intro rules, the session title or the lists hub change.
 * Attach also detaches all of these handlers when the chat closes. Update picks the mode, shows or
 * collapses the layers, and refills the card from the bot's row only in Empty mode. Bot Info and
 * Name Chat are handed to the shell's bot actions and to TranscriptFeature.
 */
using Taltedex.Core.Chat;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
namespace IxdaZo.Features.ChatIntro;
// The feature's namespace shares its name with Core's ChatIntro rules: this names the class.
using ChatIntro = Taltedex.Core.Chat.ChatIntro;
/// <summary>The chat intro: a bot's welcome, shown while a session has no
/// messages.</summary>
internal static class ChatIntroFeature
{
    public static void Register() => ChatExtensions.OnOpen!.Add(Attach);

    /// <summary>
    /// About is filled from the bot model's Description, and Model is kept so the head can draw
    /// that bot.
    /// </summary>
    sealed record BotRowRef(string Name, string Role, string About,
        Taltedex.Core.Model.Bot Model)
    {
        public BotRowRef(Taltedex.Core.Bots.BotRow row)
            : this(row.Name, row.Role, row.Model.Description, row.Model) { }
    }

    /// <summary>
    /// One per chat. Root stays collapsed until Update settles on Empty or Blank.
    /// </summary>
    sealed class IntroView
    {
        readonly ChatContext _ctx;

        /// <summary>
        /// The card stack and the off label share the root's single cell and are layered, not
        /// placed side by side.
        /// </summary>
        public readonly Grid Root = new() { IsHitTestVisible = true };
        readonly StackPanel _stack = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            MaxWidth = 520,
            Margin = new Thickness(24, 0, 24, 40)
        };
        readonly BotHead _head = new()
        {
            Width = 80,
            Height = 80,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        readonly TextBlock _title = new()
        {
            FontSize = 22,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        readonly TextBlock _role = new()
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2
        };
        readonly TextBlock _body = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        readonly Button _info = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 8, 18, 8),
            MinHeight = 36
        };
        readonly HyperlinkButton _name = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 36
        };
        /// <summary>
        /// Shown only in Blank mode. It has zero opacity and takes no hits, so it cannot be seen or
        /// clicked but stays reachable by its automation id and name.
        /// </summary>
        readonly TextBlock _off = new()
        {
            Text = "No messages yet",
            Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        public ChatIntroMode Mode { get; private set; }

        public IntroView(ChatContext ctx)
        {
            _ctx = ctx;
            // One secondary-text brush is shared by the role line and the body so that both are
            // muted alike.
            var muted = ThemeBrushes.Get("TextFillColorSecondaryBrush");
            _role.Foreground = muted;
            _body.Foreground = muted;
            AutomationProperties.SetAutomationId(_stack, "chat.intro");
            AutomationProperties.SetAutomationId(_title, "chat.intro.title");
            AutomationProperties.SetAutomationId(_role, "chat.intro.role");
            AutomationProperties.SetAutomationId(_body, "chat.intro.body");
            AutomationProperties.SetAutomationId(_off, "chat.intro.off");
            AutomationProperties.SetName(_off, "No messages yet");
            // The avatar is set to Raw so screen readers skip it, leaving the title to carry the
            // bot's name.
            AutomationProperties.SetAccessibilityView(_head, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            _info.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = "\uE946", FontSize = 14 },
                    new TextBlock { Text = "Bot Info", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
                }
            };
            AutomationProperties.SetAutomationId(_info, "chat.intro.info");
            AutomationProperties.SetName(_info, "Bot Info");
            _info.Click += (_, _) => ShowInfo();
            _name.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new FontIcon { Glyph = "\uE70F", FontSize = 13 },
                    new TextBlock { Text = "Name Chat" }
                }
            };
            AutomationProperties.SetAutomationId(_name, "chat.intro.name");
            AutomationProperties.SetName(_name, "Name Chat");
            AutomationProperties.SetHelpText(_name, "Names this chat");
            _name.Click += (_, _) =>
            {
                AppLog.Note("chatui", "intro Name Chat tapped");
                TranscriptFeature.RenameAsync(_ctx);
            };
            // The order of adding is the top-to-bottom order of the card.
            foreach (var child in new UIElement[] { _head, _title, _role, _body, _info, _name })
                _stack.Children.Add(child);
            Root.Children.Add(_stack);
            // Added after the stack, the off label sits above it in the shared cell, but Update
            // never shows both at once.
            Root.Children.Add(_off);
            // Stays collapsed until the first Update chooses a mode.
            Root.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null when there is no hub or the profile has no bot; a null row hides the Bot
        /// Info pill and leaves the head without a model.
        /// </summary>
        BotRowRef? Row()
        {
            var bot = ListsHub.Current?.Bots.Bot(_ctx.Session.Profile);
            return bot is null ? null : new BotRowRef(bot);
        }

        public void Update()
        {
            var mode = ChatIntro.ModeFor(
                _ctx.RowCount(), _ctx.HasHiddenRows(), false, _ctx.OpenPhase, ChatIntro.IsOn);
            // Only changes are logged; on the first call Mode still holds its default value.
            if (mode != Mode) AppLog.Note("chatui", $"intro {Mode} -> {mode}");
            Mode = mode;
            // Only Empty and Blank show anything. Any other mode collapses the whole intro.
            Root.Visibility = mode is ChatIntroMode.Empty or ChatIntroMode.Blank ? Visibility.Visible : Visibility.Collapsed;
            _stack.Visibility = mode == ChatIntroMode.Empty ? Visibility.Visible : Visibility.Collapsed;
            _off.Visibility = mode == ChatIntroMode.Blank ? Visibility.Visible : Visibility.Collapsed;
            // Outside Empty mode the card's text is left as it was and refreshed on the next
            // Empty pass.
            if (mode != ChatIntroMode.Empty) return;
            var row = Row();
            var name = ChatIntro.BotName(row?.Name, _ctx.Session.Profile);
            _head.DisplayName = _ctx.Session.Profile;
            _head.Bot = row?.Model;
            _title.Text = name;
            // A null role collapses the role line, and the same pair is then turned into the body
            // text.
            var (role, about) = ChatIntro.Lines(name, row?.Role, row?.About);
            _role.Text = role ?? "";
            _role.Visibility = role is null ? Visibility.Collapsed : Visibility.Visible;
            _body.Text = ChatIntro.Body((role, about));
            // With no about text the body is 14pt with MaxLines 0, which means no line limit; with
            // about text it drops to 12pt and stops at four lines.
            _body.FontSize = about is null ? 14 : 12;
            _body.MaxLines = about is null ? 0 : 4;
            // The Bot Info pill is only offered while the bot's row and the
            // shell's bot actions are both at hand.
            _info.Visibility = row is not null && ShellBotActions() is not null
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The pill depends only on the session's current title, which is why Attach also
            // refreshes on TitleChanged.
            _name.Visibility = ChatIntro.CanName(_ctx.Session.Title)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        static IxdaZo.Features.Bots.BotActions? ShellBotActions() =>
            IxdaZo.Pages.ShellPage.Current?.Actions;

        /// <summary>
        /// The bot is looked up again at click time, so the panel shows the current row; nothing
        /// happens if the bot is gone or the shell has no actions.
        /// </summary>
        void ShowInfo()
        {
            var bot = ListsHub.Current?.Bots.Bot(_ctx.Session.Profile);
            if (bot is not null) ShellBotActions()?.ShowInfoAsync(bot);
        }
    }

    static void Attach(ChatContext ctx)
    {
        var view = new IntroView(ctx);
        ctx.TranscriptEmpty.Children.Add(view.Root);
        // The hub is read once, so the Closed handler unsubscribes from the same instance even if
        // Current changes later.
        var hub = ListsHub.Current;
        // Update always runs on the page's dispatcher queue, even for events raised off the UI
        // thread; each event queues its own pass.
        void Refresh() => ctx.Page.DispatcherQueue.TryEnqueue(view.Update);
        // TitleChanged passes a string, so this named adapter lets the same delegate be removed
        // later.
        void TitleRefresh(string _) => Refresh();
        ctx.TranscriptChanged += Refresh;
        ChatIntro.Changed += Refresh;
        ctx.Session.TitleChanged += TitleRefresh;
        if (hub is not null) hub.Changed += Refresh;
        // ChatIntro.Changed is static; without this removal it would keep the view and context
        // reachable and updating after the chat closes.
        ctx.Closed += () =>
        {
            ctx.TranscriptChanged -= Refresh;
            ChatIntro.Changed -= Refresh;
            ctx.Session.TitleChanged -= TitleRefresh;
            if (hub is not null) hub.Changed -= Refresh;
        };
        // The first Update runs at once, so the mode is right before any event arrives.
        view.Update();
    }
}
