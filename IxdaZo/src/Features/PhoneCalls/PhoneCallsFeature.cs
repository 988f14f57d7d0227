/*
 * Registers the phone-call feature with the shell and caches a call controller for the current
 * account. The controller is built over an API client, a key store, a history store and a setup
 * store that live for the whole app. Register adds or repoints the Phone Calls place and hooks
 * every opened chat. For each chat, AttachToChat adds a status chip and three more-menu items, and
 * passes finished call results back to the matching chat session. OnClientChanged and CloseForQuit
 * drop the cached controller and start ending its calls without awaiting them. The proposal link
 * handler, the card buttons and the menu items all lead into the same call window or history page.
 */
namespace IxdaZo.Features.PhoneCalls;

using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Composer;
using Taltedex.Core.Chat;
using Taltedex.Core.PhoneCalls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using static IxdaZo.Features.Kanban.PageKit;
using PageKit = IxdaZo.Features.Kanban.PageKit;

/// <summary>
/// Sets up the phone-call feature: its Phone Calls place, the chat chip, the proposal and result
/// cards, and the chat's more-menu entries.
/// </summary>
public static class PhoneCallsFeature
{
    /// <summary>
    /// Serves as both the place id in Places.All and the target passed to Navigator.Open.
    /// </summary>
    public const string HistoryPlaceId = "phone-calls";

    /// <summary>
    /// Guards Register so a second call neither adds the place again nor subscribes the client and
    /// chat handlers twice.
    /// </summary>
    private static bool _registered;

    // Shared across the place, the chips and the card buttons, for the whole app.
    private static readonly TelnyxApi SharedApi = new TelnyxApi();
    /// <summary>
    /// When either automation flag is set, keys are held in memory instead of the Windows key
    /// store.
    /// </summary>
    private static readonly IPhoneKeyStore SharedKeys = Automation.AppOnly || Automation.Enabled
        ? new MemoryPhoneKeyStore()
        : new WindowsPhoneKeyStore();
    private static readonly FilePhoneHistoryStore SharedHistory = new FilePhoneHistoryStore(AppPaths.Root);
    private static readonly JsonFileStore SharedSetupStore = new JsonFileStore(System.IO.Path.Combine(AppPaths.Root, "phone-setup.json"));

    /// <summary>
    /// The cached controller and the account it was built for; GetController compares them, and
    /// every reset clears both together.
    /// </summary>
    private static string? _controllerAccount;
    private static PhoneCallController? _controller;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;

        // An existing entry with this id only gets its page type set, so the list never holds two
        // Phone Calls places.
        var existing = Places.All.FirstOrDefault(p => p.Id == HistoryPlaceId);
        if (existing != null)
            existing.Page = typeof(PhoneHistoryPage);
        else
            Places.All.Add(new Place(HistoryPlaceId, "Phone Calls", "\uE717", "tools",
                typeof(PhoneHistoryPage),
                new[] { "phone", "calls", "telnyx", "voice", "dial", "voicemail" }));

        AppState.ClientChanged += OnClientChanged;
        ChatExtensions.OnOpen.Add(AttachToChat);
    }

    /// <summary>
    /// Profiles are separate worlds: another account's calls are not this one's business. Calls still
    /// open on the previous account are ended.
    /// </summary>
    private static void OnClientChanged(Taltedex.Core.TaltedexClient client)
    {
        // The cache is cleared before ending calls, so the next GetController builds a controller
        // for the new client. EndAllAsync runs fire-and-forget.
        var previous = _controller;
        _controller = null;
        _controllerAccount = null;
        if (previous != null) _ = previous.EndAllAsync();
    }

    /// <summary>App shutdown: closes the call window and ends any open call, since nothing else
    /// disposes the static controller.</summary>
    internal static void CloseForQuit()
    {
        // Unsubscribing first keeps a late client change from touching the controller while it is
        // being torn down.
        AppState.ClientChanged -= OnClientChanged;
        PhoneCallWindow.CloseOpen();
        var controller = _controller;
        _controller = null;
        _controllerAccount = null;
        if (controller != null) _ = controller.EndAllAsync();
    }

    public static PhoneCallController GetController()
    {
        // With no client the account is "local", so signed-out use shares one controller. If the
        // id differs from the cached one (say A then B), a new controller replaces the old; the
        // replaced one is not ended here.
        var account = AppState.Client?.AccountId ?? "local";
        if (_controller != null && _controllerAccount == account) return _controller;
        _controller = new PhoneCallController(account, SharedApi, SharedKeys, SharedHistory, SharedSetupStore);
        _controllerAccount = account;
        return _controller;
    }

    /// <summary>
    /// The shared instances are exposed through their interfaces, for use by code outside this
    /// class.
    /// </summary>
    internal static ITelnyxApi Api => SharedApi;
    internal static IPhoneKeyStore KeyStore => SharedKeys;

    public static void OpenHistoryPage() => Navigator.Open(HistoryPlaceId);

    public static void OpenCallWindow(PhoneStartIntent? prefill = null, string? callId = null, bool startInReview = false)
        => PhoneCallWindow.Show(GetController(), prefill, callId, startInReview);

    public static Task OpenSettingsAsync(XamlRoot root)
        => PhoneSettingsDialog.PresentAsync(root, GetController(), SharedApi, SharedKeys);

    /// <summary>
    /// Opens the call window in review for a phone proposal link. False when the link is not a proposal.
    /// </summary>
    public static bool TryHandleProposalUri(string uri, bool fromChat = true, string? chatProfile = null, string? chatSessionId = null)
    {
        // TryParse returning null means the link is not a proposal and nothing opens. Otherwise
        // the window opens in review with the chat profile and session carried on the intent.
        var proposal = PhoneProposal.TryParse(uri, fromChat);
        if (proposal == null) return false;
        OpenCallWindow(new PhoneStartIntent(proposal.To, proposal.Goal, proposal.Name, proposal.Voicemail,
            ChatProfile: chatProfile, ChatSessionId: chatSessionId), startInReview: true);
        return true;
    }

    /// <summary>
    /// The chat chip: a small status line above the composer while a call exists; it hides itself otherwise.
    /// </summary>
    public static FrameworkElement BuildChatChip(PhoneCallController? controller = null)
        => new PhoneChatChipControl(controller ?? GetController());

    /// <summary>
    /// The chat card for a phone proposal, with a button that opens the call window in review.
    /// </summary>
    public static FrameworkElement BuildProposalCard(PhoneProposal proposal, string? chatProfile = null, string? chatSessionId = null)
    {
        var body = new StackPanel { Spacing = 6 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new FontIcon { Glyph = "\uE717", FontSize = 15, Foreground = Accent });
        // The title is the name when one is given, else the formatted number. The next check then
        // adds the number beneath only when a name took the title, so the number is never shown
        // twice.
        header.Children.Add(Text(string.IsNullOrWhiteSpace(proposal.Name) ? PhoneFormatting.FormatShown(proposal.To) : proposal.Name,
            14, true, null, true));
        body.Children.Add(header);

        if (!string.IsNullOrWhiteSpace(proposal.Name))
            body.Children.Add(Text(PhoneFormatting.FormatShown(proposal.To), 12.0, false, Secondary, true));
        body.Children.Add(Text(proposal.Goal, 13, false, null, true));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        // Builds the same intent as TryHandleProposalUri, so the button and the link open an
        // identical review.
        actions.Children.Add(Push("Review & Call", () =>
            OpenCallWindow(new PhoneStartIntent(proposal.To, proposal.Goal, proposal.Name, proposal.Voicemail,
                ChatProfile: chatProfile, ChatSessionId: chatSessionId), startInReview: true), accent: true));
        body.Children.Add(actions);

        var card = PageKit.Card(body, 12);
        AutomationProperties.SetAutomationId(card, "phone.proposal-card");
        return card;
    }

    /// <summary>The chat card for a closed call.</summary>
    public static FrameworkElement BuildResultCard(PhoneResultCard result, string? callId = null)
    {
        var body = new StackPanel { Spacing = 4 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new FontIcon { Glyph = "\uE717", FontSize = 14, Foreground = Secondary });
        header.Children.Add(Text(result.Target, 14, true, null, true));
        body.Children.Add(header);

        if (!string.IsNullOrEmpty(result.OutcomeLine))
            body.Children.Add(Text(result.OutcomeLine, 12.0, true, Secondary, true));

        // The summary wins; the goal is shown, dimmed, only when there is no summary.
        if (!string.IsNullOrEmpty(result.Summary))
            body.Children.Add(Text(result.Summary, 13, false, null, true));
        else if (!string.IsNullOrEmpty(result.Goal))
            body.Children.Add(Text(result.Goal, 13, false, Secondary, true));

        // A known call id opens that call in the window; without one the button falls back to the
        // history page.
        var open = Quiet("Open Call History", () =>
        {
            if (!string.IsNullOrEmpty(callId)) OpenCallWindow(callId: callId);
            else OpenHistoryPage();
        });
        open.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(open);

        var card = PageKit.Card(body, 12);
        AutomationProperties.SetAutomationId(card, "phone.result-card");
        return card;
    }

    /// <summary>
    /// The composer chip. Collapsed unless there is a call; a tap opens the call window.
    /// </summary>
    private sealed class PhoneChatChipControl : UserControl, IDisposable
    {
        private readonly PhoneCallController _controller;
        /// <summary>
        /// Captured on the constructing thread; OnChanged hands Refresh back through this queue
        /// before it touches any controls.
        /// </summary>
        private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
        /// <summary>
        /// Ticks each second only while the chip is visible, so the status text is re-read with a
        /// fresh time.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock _label = Text("", 13, true, null, false);
        private readonly Ellipse _dot = Dot(Green, 8);
        private readonly Border _frame;
        private string? _callId;
        private bool _disposed;

        public PhoneChatChipControl(PhoneCallController controller)
        {
            _controller = controller;
            Margin = new Thickness(0, 0, 0, 6);
            HorizontalAlignment = HorizontalAlignment.Left;
            Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(this, "phone.chat-chip");

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(_dot);
            row.Children.Add(_label);
            row.Children.Add(Text("Open ›", 12, false, Secondary, false));

            _frame = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 6, 12, 6),
                BorderThickness = new Thickness(1), Child = row };
            Content = _frame;
            // Uses whatever call id the last Refresh stored; a null id opens the window without a
            // specific call.
            Tapped += (_, _) => PhoneCallWindow.Show(_controller, callId: _callId);

            _controller.Changed += OnChanged;
            _timer.Tick += (_, _) => Refresh();
            // The first refresh shows a call that already exists when the chip is built, without
            // waiting for a Changed event.
            Refresh();
        }

        private void OnChanged()
        {
            // Events after disposal or during shutdown are ignored, so no work is queued to a
            // dismantled UI.
            if (_disposed || AppShutdown.Stopping) return;
            _ui.TryEnqueue(Refresh);
        }

        private void Refresh()
        {
            if (_disposed || AppShutdown.Stopping) return;
            // The chip's visibility, text, call id and colour flags are all derived from the
            // active call and the current time.
            var state = PhoneChipWords.From(_controller.ActiveCall, DateTimeOffset.UtcNow);
            Visibility = state.Visible ? Visibility.Visible : Visibility.Collapsed;
            _callId = state.CallId;
            // Hiding also stops the timer, and the early return leaves the label and colours as
            // they were.
            if (!state.Visible) { _timer.Stop(); return; }

            if (!_timer.IsEnabled) _timer.Start();
            _label.Text = state.Text;
            // Attention takes priority: a call that is both live and needs attention is shown red,
            // not green; blue covers the rest.
            var color = state.NeedsAttention ? Red : (state.IsLive ? Green : Blue);
            _dot.Fill = Solid(color);
            // Alpha 26 out of 255 gives a faint tint of the same colour behind the text.
            _frame.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, color.R, color.G, color.B));
            _frame.BorderBrush = Solid(color);
            _frame.BorderThickness = new Thickness(1);
            AutomationProperties.SetName(this, state.Text);
        }

        public void Dispose()
        {
            // Repeated calls return early, so the timer and the event are only released once.
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            _controller.Changed -= OnChanged;
        }
    }

    private static void AttachToChat(ChatContext ctx)
    {
        // The controller is captured when the chat opens; this chat keeps using it even if
        // GetController later builds another.
        var controller = GetController();
        var chip = new PhoneChatChipControl(controller);
        ctx.Shelf.Children.Add(chip);

        var call = new MenuFlyoutItem
        {
            Text = "Place Phone Call…",
            Icon = new FontIcon { Glyph = "\uE717" },
        };
        // Starts with an empty number and goal and a default voicemail value, but tied to this
        // chat's profile and session.
        call.Click += (_, _) => OpenCallWindow(new PhoneStartIntent("", "", null, default,
            ChatProfile: ctx.Session.Profile, ChatSessionId: ctx.Session.StoredId));
        ctx.MoreMenu.Items.Add(call);

        var history = new MenuFlyoutItem { Text = "Phone Call History", Icon = new FontIcon { Glyph = "\uE81C" } };
        history.Click += (_, _) => OpenHistoryPage();
        ctx.MoreMenu.Items.Add(history);

        var settings = new MenuFlyoutItem { Text = "Phone Settings…", Icon = new FontIcon { Glyph = "\uE713" } };
        settings.Click += (_, _) => _ = OpenSettingsAsync(ctx.Page.XamlRoot);
        ctx.MoreMenu.Items.Add(settings);

        // Hands pending call results back to this chat, only when it is on the same profile and session.
        Action changed = () => _ = controller.DeliverPendingResultsAsync(async (profile, sessionId, message) =>
        {
            // Returns false when the result belongs to another profile or session, compared
            // ordinally, or when this session refuses the message.
            if (!string.Equals(profile, ctx.Session.Profile, StringComparison.Ordinal)) return false;
            if (!string.Equals(sessionId, ctx.Session.StoredId, StringComparison.Ordinal)) return false;
            return await ctx.Session.SendAsync(message) != SendOutcome.Refused;
        });
        // Every controller change triggers another delivery attempt, and the attempt is not
        // awaited.
        controller.Changed += changed;

        // Closing the chat unsubscribes the delivery hook and disposes the chip, stopping its
        // timer and its own subscription. The chip is then removed from the shelf.
        ctx.Closed += () =>
        {
            controller.Changed -= changed;
            chip.Dispose();
            ctx.Shelf.Children.Remove(chip);
        };
    }
}
