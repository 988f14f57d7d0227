/*
 * Wires a coding area into the app shell. It registers two navigation places, clears cached stores
 * on client changes and hooks every chat as it opens. GetStore keeps one CodingStore per gateway
 * account and GetCommentStore keeps one DiffCommentStore per session key, and both caches are
 * rebuilt after a client change. Pull request cards either use ExecuteDefaultAction or, inside a
 * dialog, ExecuteActionAsync, which acts directly or confirms a prompt and hands it to
 * DeliverToChatAsync. Delivery depends on the OpenChats list that AttachToChat fills, so Register
 * must run before chats open for them to be found.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Coding;
using Windows.System;
using Taltedex.Core.Sessions;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.Coding;

public static class CodingFeature
{
    public const string PipelinePlaceId = "coding-pipeline";
    public const string RepositoryPlaceId = "coding-repository";

    /// <summary>
    /// Guards Register so repeated calls neither add places twice nor subscribe the client and chat
    /// handlers twice.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Account id the cached _store was built for: "offline" when built without a client, and null
    /// after a reset so the next GetStore rebuilds.
    /// </summary>
    private static string? _storeAccount;
    private static CodingStore? _store;
    /// <summary>
    /// One comment store per session key, compared ordinally; emptied by ResetStore.
    /// </summary>
    private static readonly Dictionary<string, DiffCommentStore> CommentStores = new(StringComparer.Ordinal);
    /// <summary>
    /// Chats in the order they opened; FindOpenChat searches from the end so the latest match wins.
    /// </summary>
    private static readonly List<ChatContext> OpenChats = [];

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        RegisterPlace(PipelinePlaceId, "Coding Pipeline", "\uE943", "tools", typeof(CodingPipelinePage),
            ["coding", "pipeline", "pr", "pull requests", "review", "diff", "projects"]);
        RegisterPlace(RepositoryPlaceId, "Project Repository", "\uE8B7", "tools", typeof(ProjectRepositoryPage),
            ["repository", "git", "github", "repo"]);
        // Any client change drops every cached store; the new client argument itself is not used
        // here.
        AppState.ClientChanged += _ => ResetStore();
        // Each chat opened from now on is tracked for delivery and gets the pull request menu
        // item.
        ChatExtensions.OnOpen.Add(AttachToChat);
    }

    /// <summary>Store for the active gateway account; without a client the
    /// store runs with no API.</summary>
    public static CodingStore GetStore()
    {
        var client = AppState.Client;
        // A missing client maps to "offline", so moving from account "a" to no client gives a
        // different key and forces a rebuild without an API.
        var account = client?.AccountId ?? "offline";
        if (_store is not null && _storeAccount == account) return _store;
        // With no client the store gets a null API and works only from its local file.
        var api = client is null ? null
            : new CodingApi(new Taltedex.Core.Kanban.GatewaySessionRest(client.Session));
        // Every account reads the same projects file; only the API differs between rebuilds.
        var file = Path.Combine(AppPaths.Root, "coding-projects.json");
        _store = new CodingStore(api, new JsonFileStore(file));
        _storeAccount = account;
        return _store;
    }

    /// <summary>Diff comments are stored per session under their own key.</summary>
    public static DiffCommentStore GetCommentStore(string sessionKey)
    {
        if (CommentStores.TryGetValue(sessionKey, out var existing)) return existing;
        // All sessions share one comments file, each under its own key: session "abc" is stored
        // under "diff.abc".
        var left = new DiffCommentStore(
            new JsonFileStore(Path.Combine(AppPaths.Root, "coding-diff-comments.json")),
            "diff." + sessionKey);
        CommentStores[sessionKey] = left;
        return left;
    }

    // ---- Open destinations ----

    public static void OpenProjectPipeline(CodingProjectContext project)
        => Navigator.Open(PipelinePlaceId, project);

    /// <summary>
    /// Builds the context key from project and profile with SessionProjects.KeyOf, then opens the
    /// pipeline with label, root and the optional session list.
    /// </summary>
    public static void OpenProjectPipeline(SessionProject project, string profile = "default",
        IReadOnlyList<SessionSummary>? sessions = null)
        => OpenProjectPipeline(new CodingProjectContext(
            SessionProjects.KeyOf(project, profile), project.Label, project.Root, sessions));

    public static void OpenProjectRepository(CodingProjectContext project)
        => Navigator.Open(RepositoryPlaceId, project);

    /// <summary>
    /// Falls back to the shared store when the caller passes none.
    /// </summary>
    public static Task<ProjectSettings?> OpenProjectSettingsAsync(XamlRoot root,
        string projectKey, string projectLabel, string? defaultFolder = null,
        CodingStore? store = null)
        => ProjectSettingsDialog.PresentAsync(root, projectKey, projectLabel, defaultFolder,
            store ?? GetStore());

    // ---- PR card ----

    private static ChatContext? FindOpenChat(string profile, string storedId)
    {
        // Walks backwards so the most recently opened chat matching both profile and stored id is
        // returned; null when none matches.
        for (var i = OpenChats.Count - 1; i >= 0; i--)
        {
            var chat = OpenChats[i];
            if (string.Equals(chat.Session.Profile, profile, StringComparison.Ordinal)
                && string.Equals(chat.Session.StoredId, storedId, StringComparison.Ordinal))
                return chat;
        }
        return null;
    }

    public static PullRequestCardView BuildPullRequestCard(SessionSummary session,
        SessionPRStatus status, CodingStore? store = null, DiffCommentStore? comments = null,
        Action<PullRequestActionItem>? onAction = null, Action? onClose = null,
        PullRequestCardFocus? initialFocus = null, string? botName = null, bool? chatWorking = null,
        Action? onRepository = null)
    {
        // Each omitted argument falls back to the cached store, the session's comment store, the
        // profile's bot name and the IsChatWorking result.
        var activeStore = store ?? GetStore();
        var activeComments = comments ?? GetCommentStore(session.Key);
        var name = botName ?? BotName(session.Profile);
        var working = chatWorking ?? IsChatWorking(session);
        // Without onAction, clicks go to ExecuteDefaultAction, which acts without any
        // confirmation.
        return new PullRequestCardView(session, status, activeStore, activeComments,
            onAction ?? new Action<PullRequestActionItem>(action => ExecuteDefaultAction(session, status, action,
                activeStore, activeComments)),
            onClose, initialFocus, name, working, onRepository);
    }

    public static async Task OpenPullRequestCardAsync(XamlRoot root, SessionSummary session,
        SessionPRStatus status, CodingStore? store = null, DiffCommentStore? comments = null,
        Action<PullRequestActionItem>? onAction = null, PullRequestCardFocus? initialFocus = null,
        Action? openChat = null, Action? onRepository = null)
    {
        var activeStore = store ?? GetStore();
        var activeComments = comments ?? GetCommentStore(session.Key);
        // Declared before the card so the lambdas can capture it; it is assigned only after the
        // card is built, and the null-conditional Hide covers clicks before that.
        ContentDialog? dialog = null;
        // At click time the handler reads the latest status from the store and falls back to the
        // status passed in; the returned task is discarded.
        var acting = onAction ?? new Action<PullRequestActionItem>(action => _ = ExecuteActionAsync(root, session,
            activeStore.StatusFor($"{session.Profile}:{session.Id}") ?? status, action,
            activeStore, activeComments, () => dialog?.Hide(), openChat));
        var card = BuildPullRequestCard(session, status, activeStore, activeComments,
            acting, onClose: () => dialog?.Hide(), initialFocus: initialFocus,
            botName: BotName(session.Profile),
            chatWorking: IsChatWorking(session),
            onRepository: onRepository is null ? null
                : () => { dialog?.Hide(); onRepository(); });
        card.MinWidth = 520;
        card.MaxHeight = 640;
        dialog = new ContentDialog
        {
            Title = status.Number is int number ? $"Pull Request #{number}" : "Branch",
            Content = card,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close
        };
        await ShowAsync(root, dialog);
    }

    public static async Task OpenDiffViewerAsync(XamlRoot root, SessionPRFile file,
        DiffCommentStore comments, string? prLabel = null, Action<string>? onSendReview = null)
    {
        // The diff sits in a scroll viewer that scrolls both ways, so wide lines and long files
        // stay within the 640 pixel height.
        var view = new InteractiveDiffView(file, comments, prLabel, onSendReview);
        var scroll = new ScrollViewer
        {
            Content = view,
            MinWidth = 640,
            MaxHeight = 640,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto
        };
        var dialog = new ContentDialog
        {
            Title = file.Path,
            Content = scroll,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await ShowAsync(root, dialog);
    }

    /// <summary>
    /// Executes a PR quick action. Prompts are confirmed (when a root is
    /// given) and delivered to the session's chat.
    /// Returns true when the action completed; false when nothing was sent.
    /// </summary>
    public static async Task<bool> ExecuteActionAsync(XamlRoot? root, SessionSummary session,
        SessionPRStatus status, PullRequestActionItem action, CodingStore store,
        DiffCommentStore comments, Action? closeCard = null, Action? openChat = null)
    {
        // The four kinds below act and return true; every other kind falls through to the prompt
        // path.
        switch (action.Kind)
        {
            case PullRequestQuickAction.OpenInBrowser:
            {
                // Only a non-null result of ValidGitHubPullUrl that parses as an absolute URI is
                // launched; the launch is not awaited and true is returned even when nothing
                // opened.
                var trusted = PRFacts.ValidGitHubPullUrl(status.Url);
                if (trusted != null && Uri.TryCreate(trusted, UriKind.Absolute, out var uri))
                    _ = Launcher.LaunchUriAsync(uri);
                return true;
            }
            case PullRequestQuickAction.OpenChat:
                // The card closes before the chat opens, so the chat is not hidden behind the
                // dialog.
                closeCard?.Invoke();
                if (openChat != null) openChat();
                else Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title));
                return true;
            case PullRequestQuickAction.Reopen:
                // Awaited here, unlike ExecuteDefaultAction, so the caller sees the store update
                // before true returns.
                await store.MarkClosedAsync(session.Profile, session.Id, closed: false);
                return true;
            case PullRequestQuickAction.MarkClosed:
                await store.MarkClosedAsync(session.Profile, session.Id, closed: true);
                return true;
        }

        // RequestChanges formats the stored diff comments with the PR label and bot prompt; other
        // kinds use the bot prompt unchanged. Blank text falls back to BotPrompt, and text still
        // empty after trimming returns false with no dialog.
        var raw = action.Kind == PullRequestQuickAction.RequestChanges
            ? comments.FormatReviewMessage(status.Label, action.BotPrompt) : action.BotPrompt ?? "";
        var words = string.IsNullOrWhiteSpace(raw) ? action.BotPrompt ?? "" : raw;
        words = words.Trim();
        if (words.Length == 0) return false;

        // Prefers ConfirmationTitle over Label and strips the ellipsis character: "Ask to fix…"
        // becomes "Ask to fix".
        var confirmTitle = (action.ConfirmationTitle ?? action.Label).Replace("…", "").Trim();
        // A confirmation message appears above the prompt after a blank line, unless it is blank
        // or equals the prompt, in which case only the prompt is shown.
        var confirmBody = !string.IsNullOrWhiteSpace(action.ConfirmationMessage)
            && action.ConfirmationMessage != words
            ? action.ConfirmationMessage + "\n\n" + words : words;
        if (root is not null)
        {
            // Close the card before the confirmation is shown; without a root
            // no confirmation is asked.
            if (closeCard != null) { closeCard(); await Task.Delay(50); }
            // Cancelling returns false and nothing is sent.
            if (!await ConfirmAsync(root, confirmTitle, confirmBody, "Send", "Cancel"))
                return false;
        }
        else closeCard?.Invoke();
        return await DeliverToChatAsync(root, session, words, openChat);
    }

    /// <summary>
    /// Deliver a prompt into the session's chat: an open chat sends it at
    /// once; otherwise the chat is opened and the prompt is sent once it
    /// appears; if it never does, the user is told and may copy the message.
    /// </summary>
    public static async Task<bool> DeliverToChatAsync(XamlRoot? root, SessionSummary session,
        string words, Action? openChat = null)
    {
        // Trimmed again because public callers may pass untrimmed or blank text.
        words = words.Trim();
        if (words.Length == 0) return false;
        var chat = FindOpenChat(session.Profile, session.Id);
        if (chat is null)
        {
            if (openChat != null) openChat();
            else Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title));
            // Polls up to 40 times at 50 ms, about two seconds, for AttachToChat to register the
            // newly opened chat.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                await Task.Delay(50);
                chat = FindOpenChat(session.Profile, session.Id);
                if (chat != null) break;
            }
        }
        if (chat is not null)
        {
            // A busy chat first tries its own send handler; otherwise the
            // session sends directly, bypassing the busy flag when busy.
            if (!chat.Session.Busy || chat.SendHandler == null || !chat.SendHandler(words))
                _ = chat.Session.SendAsync(words, queued: chat.Session.Busy);
            AppLog.Note("coding", $"pr card: delivered prompt ({words.Length} chars)");
            return true;
        }
        // The chat did not open: say so and offer to copy the message.
        AppLog.Note("coding", $"pr card: chat did not open in time ({words.Length} chars)");
        // Without a root the failure is only logged.
        if (root is not null)
        {
            var refused = new ContentDialog
            {
                Title = "Couldn’t Send Message",
                Content = Text("The chat didn’t open in time, so nothing was sent:\n\n" + words, 14, wrap: true),
                PrimaryButtonText = "Copy Message",
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Primary
            };
            // The message is copied only when the primary button is pressed.
            if (await ShowAsync(root, refused) == ContentDialogResult.Primary)
                Copy(words);
        }
        return false;
    }

    // ---- Internals ----

    internal static void ExecuteDefaultAction(SessionSummary session, SessionPRStatus status,
        PullRequestActionItem action, CodingStore store, DiffCommentStore comments)
    {
        // Fire-and-forget counterpart of ExecuteActionAsync: nothing is confirmed or awaited, and
        // prompts are delivered with a null root, so a chat that fails to open is only logged.
        switch (action.Kind)
        {
            case PullRequestQuickAction.OpenInBrowser:
                var trusted = PRFacts.ValidGitHubPullUrl(status.Url);
                if (trusted != null && Uri.TryCreate(trusted, UriKind.Absolute, out var uri))
                    _ = Launcher.LaunchUriAsync(uri);
                break;
            case PullRequestQuickAction.OpenChat:
                Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title));
                break;
            case PullRequestQuickAction.Reopen:
                _ = store.MarkClosedAsync(session.Profile, session.Id, closed: false);
                break;
            case PullRequestQuickAction.MarkClosed:
                _ = store.MarkClosedAsync(session.Profile, session.Id, closed: true);
                break;
            case PullRequestQuickAction.RequestChanges:
                var raw = comments.FormatReviewMessage(status.Label, action.BotPrompt);
                // A blank formatted review falls back to BotPrompt; DeliverToChatAsync returns
                // false when that is empty too.
                _ = DeliverToChatAsync(null, session, string.IsNullOrWhiteSpace(raw)
                    ? action.BotPrompt ?? "" : raw);
                break;
            default:
                // Other kinds send their bot prompt only when it is not blank.
                if (!string.IsNullOrWhiteSpace(action.BotPrompt))
                    _ = DeliverToChatAsync(null, session, action.BotPrompt);
                break;
        }
    }

    /// <summary>
    /// Working when the session runs, has Working status, or has an open chat that is busy.
    /// </summary>
    private static bool IsChatWorking(SessionSummary session)
        => session.IsRunning || session.Status == SessionStatus.Working
            || FindOpenChat(session.Profile, session.Id)?.Session.Busy == true;

    /// <summary>Track open work chats (for delivery) and add a pull request
    /// details item to each chat's more menu.</summary>
    private static void AttachToChat(ChatContext ctx)
    {
        OpenChats.Add(ctx);
        // Removing on Closed keeps FindOpenChat from returning chats that have closed.
        ctx.Closed += () => OpenChats.Remove(ctx);

        var item = new MenuFlyoutItem
        {
            Text = "Pull Request Details…",
            Icon = new FontIcon { Glyph = "\uE943" }
        };
        item.Click += async (_, _) =>
        {
            // The click handler is async void, so this catch keeps failures inside it and logs
            // only the exception type; cancellation still propagates.
            try
            {
                var store = GetStore();
                // The summary is built from the live chat session, where a busy chat counts as
                // running and Working.
                var session = new SessionSummary
                {
                    Id = ctx.Session.StoredId,
                    Profile = ctx.Session.Profile,
                    Title = ctx.Session.Title,
                    Cwd = ctx.Session.Cwd,
                    IsRunning = ctx.Session.Busy,
                    Status = ctx.Session.Busy ? SessionStatus.Working : SessionStatus.Idle
                };
                // Refresh this session's PR status before the card opens.
                await store.RefreshPRStatusAsync(new[] { (session.Profile, session.Id) }, fresh: true, detail: true);
                // When the store has no status, the card opens with a None state instead of
                // failing.
                var status = store.StatusFor($"{session.Profile}:{session.Id}") ?? new SessionPRStatus(SessionPRState.None);
                await OpenPullRequestCardAsync(ctx.Page.XamlRoot, session, status, store,
                    GetCommentStore(session.Key));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                AppLog.Note("coding", "open PR details failed: " + e.GetType().Name);
            }
        };
        ctx.MoreMenu.Items.Add(item);
    }

    /// <summary>Registers a place, or updates the page of one already
    /// registered under the same id.</summary>
    private static void RegisterPlace(string id, string title, string glyph, string section,
        Type page, string[] keywords)
    {
        // Places match by id; registering an existing id again only swaps its page type and keeps
        // its title, glyph and keywords.
        var existing = Places.All.FirstOrDefault(p => p.Id == id);
        if (existing is not null) { existing.Page = page; return; }
        Places.All.Add(new Place(id, title, glyph, section, page, keywords));
    }

    private static void ResetStore()
    {
        // Clearing both fields forces GetStore to rebuild, and emptying CommentStores makes
        // GetCommentStore create fresh stores.
        _store = null;
        _storeAccount = null;
        CommentStores.Clear();
    }
}
