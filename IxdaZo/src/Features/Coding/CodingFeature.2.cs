/*
 * Registers the coding pipeline and repository places in the shell, and opens pull-request cards,
 * diff viewers and project settings in dialogs. Register runs its setup once: it adds both places,
 * drops cached stores whenever the client changes, and adds a pull-request menu item to each
 * opened chat. GetStore and GetCommentStore build stores on first use and cache them, per account
 * and per session, backed by JSON files under the app root; ResetStore empties both caches. Card
 * actions go through ExecuteDefaultAction unless the caller passes its own handler, as the chat
 * menu does to fill the composer instead of navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Coding;
using Taltedex.Core.Kanban;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Coding;

public static class CodingFeature
{
    public const string PipelinePlaceId = "coding-pipeline";
    public const string RepositoryPlaceId = "coding-repository";

    /// <summary>
    /// Set on the first Register call so the client-change handler and chat extension are never
    /// attached twice, which would add duplicate menu items to each chat.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Account the cached _store was built for, or "offline" when there was no client; used to
    /// decide whether the cache can be reused.
    /// </summary>
    private static string? _storeAccount;
    private static CodingStore? _store;
    /// <summary>
    /// Comment stores keyed by session key with ordinal comparison; emptied together with _store on
    /// client change.
    /// </summary>
    private static readonly Dictionary<string, DiffCommentStore> CommentStores = new(StringComparer.Ordinal);

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        RegisterPlace(PipelinePlaceId, "Coding Pipeline", "\uE943", "tools", typeof(CodingPipelinePage),
            ["coding", "pipeline", "pr", "pull requests", "review", "diff", "projects"]);
        RegisterPlace(RepositoryPlaceId, "Project Repository", "\uE8B7", "tools", typeof(ProjectRepositoryPage),
            ["repository", "git", "github", "repo"]);
        // A new client makes the next GetStore and GetCommentStore calls build fresh stores for
        // that account.
        AppState.ClientChanged += _ => ResetStore();
        ChatExtensions.OnOpen.Add(AttachToChat);
    }

    public static CodingStore GetStore()
    {
        var client = AppState.Client;
        var account = client?.AccountId ?? "offline";
        // The cache is reused only for the same account, e.g. switching from account A to account
        // B builds a new store, while repeated offline calls share one.
        if (_store is not null && _storeAccount == account) return _store;
        // With no client the store gets a null API and works from the local file alone.
        var api = client is null ? null : new CodingApi(new GatewaySessionRest(client.Session));
        var path = System.IO.Path.Combine(AppPaths.Root, "coding-projects.json");
        _store = new CodingStore(api, new JsonFileStore(path));
        _storeAccount = account;
        return _store;
    }

    public static DiffCommentStore GetCommentStore(string sessionKey)
    {
        if (CommentStores.TryGetValue(sessionKey, out var existing)) return existing;
        // Every session writes to the same file; the "diff." plus session key prefix keeps each
        // session's comments apart.
        var store = new DiffCommentStore(new JsonFileStore(System.IO.Path.Combine(AppPaths.Root, "coding-diff-comments.json")), "diff." + sessionKey);
        CommentStores[sessionKey] = store;
        return store;
    }

    public static void OpenProjectPipeline(CodingProjectContext project) => Navigator.Open(PipelinePlaceId, project);

    /// <summary>
    /// Converts a session project into a context keyed by SessionProjects.KeyOf with the given
    /// profile, which defaults to "default".
    /// </summary>
    public static void OpenProjectPipeline(Taltedex.Core.Sessions.SessionProject project, string profile = "default",
        IReadOnlyList<Taltedex.Core.Sessions.SessionSummary>? sessions = null)
        => OpenProjectPipeline(new CodingProjectContext(Taltedex.Core.Sessions.SessionProjects.KeyOf(project, profile), project.Label, project.Root, sessions));

    public static PullRequestCardView BuildPullRequestCard(
        Taltedex.Core.Sessions.SessionSummary session,
        SessionPRStatus status,
        CodingStore? store = null,
        DiffCommentStore? comments = null,
        Action<PullRequestActionItem>? onAction = null,
        Action? onClose = null)
    {
        // Falling back to the shared cached stores means the card and its default action read and
        // write the same instances.
        var activeStore = store ?? GetStore();
        var activeComments = comments ?? GetCommentStore(session.Key);
        // The default handler captures the resolved stores, so actions apply to exactly the stores
        // the card shows.
        return new PullRequestCardView(
            session,
            status,
            activeStore,
            activeComments,
            onAction ?? (action => ExecuteDefaultAction(session, status, action, activeStore, activeComments)),
            onClose);
    }

    public static async Task OpenPullRequestCardAsync(
        XamlRoot root,
        Taltedex.Core.Sessions.SessionSummary session,
        SessionPRStatus status,
        CodingStore? store = null,
        DiffCommentStore? comments = null,
        Action<PullRequestActionItem>? onAction = null)
    {
        var activeStore = store ?? GetStore();
        var activeComments = comments ?? GetCommentStore(session.Key);
        // Stores are resolved here and passed on, so the card and this dialog use the same ones.
        var card = BuildPullRequestCard(session, status, activeStore, activeComments, onAction);
        card.MinWidth = 520;
        card.MaxHeight = 640;
        // Title shows the number when known, e.g. "Pull Request #42", otherwise just "Pull
        // Request".
        var dialog = new ContentDialog
        {
            Title = status.Number.HasValue ? $"Pull Request #{status.Number.Value}" : "Pull Request",
            Content = card,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        // Completes only after the user dismisses the dialog.
        await PageKit.ShowAsync(root, dialog);
    }

    public static void OpenProjectRepository(CodingProjectContext project) => Navigator.Open(RepositoryPlaceId, project);

    /// <summary>
    /// Returns whatever the settings dialog yields, null included; the store falls back to the
    /// shared cached one.
    /// </summary>
    public static Task<Taltedex.Core.Coding.ProjectSettings?> OpenProjectSettingsAsync(
        XamlRoot root,
        string projectKey,
        string? projectLabel,
        string? defaultFolder = null,
        CodingStore? store = null)
        => ProjectSettingsDialog.PresentAsync(root, projectKey, projectLabel, defaultFolder, store ?? GetStore());

    public static async Task OpenDiffViewerAsync(
        XamlRoot root,
        SessionPRFile file,
        DiffCommentStore comments,
        string? prLabel = null,
        Action<string>? onSendReview = null)
    {
        var view = new InteractiveDiffView(file, comments, prLabel, onSendReview);
        view.MinWidth = 640;
        view.MaxHeight = 640;
        var dialog = new ContentDialog
        {
            Title = file.Path,
            Content = view,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(root, dialog);
    }

    internal static void ExecuteDefaultAction(
        Taltedex.Core.Sessions.SessionSummary session,
        SessionPRStatus status,
        PullRequestActionItem action,
        CodingStore store,
        DiffCommentStore comments)
    {
        switch (action.Kind)
        {
            case PullRequestQuickAction.OpenGitHub:
                // Only a URL accepted by ValidGitHubPullUrl that also parses as absolute is
                // launched; anything else does nothing, and the launch is not awaited.
                var url = PRFacts.ValidGitHubPullUrl(status.Url);
                if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
                break;
            case PullRequestQuickAction.OpenSession:
                // Opens the session's chat with an empty draft.
                Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title, ""));
                break;
            case PullRequestQuickAction.MarkMerged:
                // Not awaited, so a failure here is not seen by the caller; true marks merged,
                // false on the next case marks closed.
                _ = store.MarkClosedAsync(session.Profile, session.Id, true);
                break;
            case PullRequestQuickAction.MarkClosed:
                _ = store.MarkClosedAsync(session.Profile, session.Id, false);
                break;
            case PullRequestQuickAction.SendReview:
                // If the formatted review is blank, the chat opens with the bot prompt, or an
                // empty draft when that is null too.
                var text = comments.FormatReviewMessage(status.Label, action.BotPrompt);
                Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title,
                    string.IsNullOrWhiteSpace(text) ? action.BotPrompt ?? "" : text));
                break;
            default:
                // Any other action kind navigates only when it carries a non-blank prompt.
                if (!string.IsNullOrWhiteSpace(action.BotPrompt))
                    Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title, action.BotPrompt));
                break;
        }
    }

    private static void AttachToChat(ChatContext ctx)
    {
        var item = new MenuFlyoutItem
        {
            Text = "Pull Request Details…",
            Icon = new FontIcon { Glyph = "\uE943" },
        };
        item.Click += async (_, _) =>
        {
            var store = GetStore();
            // Rebuilds a session summary from the chat so its Key matches the keys the store and
            // comment cache use.
            var session = new Taltedex.Core.Sessions.SessionSummary
            {
                Id = ctx.Session.StoredId,
                Profile = ctx.Session.Profile,
                Title = ctx.Session.Title,
                Cwd = ctx.Session.Cwd,
            };
            // Refreshes status for this one session before reading it, so the card reflects
            // current data.
            await store.RefreshPRStatusAsync(new[] { (session.Profile, session.Id) }, true, true);
            // When the store has no status, an Unknown/Unsupported placeholder still lets the card
            // open.
            var status = store.StatusFor(session.Key) ?? new SessionPRStatus(SessionPRState.Unknown, SessionPRUnknownReason.Unsupported);
            await OpenPullRequestCardAsync(ctx.Page.XamlRoot, session, status, store, GetCommentStore(session.Key),
                onAction: action =>
                {
                    // Inside a chat these prompt actions put the prompt into the current composer
                    // instead of navigating; a blank prompt leaves the composer unchanged.
                    if (action.Kind is PullRequestQuickAction.Investigate or PullRequestQuickAction.Verify or PullRequestQuickAction.FixChecks or PullRequestQuickAction.Respond or PullRequestQuickAction.ResolveConflicts)
                    {
                        if (!string.IsNullOrWhiteSpace(action.BotPrompt))
                        {
                            ctx.Composer.Text = action.BotPrompt;
                            ctx.RefreshComposer();
                        }
                        return;
                    }
                    // Same blank-text fallback as the default SendReview path, but the text goes
                    // into the composer.
                    if (action.Kind == PullRequestQuickAction.SendReview)
                    {
                        var text = GetCommentStore(session.Key).FormatReviewMessage(status.Label, action.BotPrompt);
                        ctx.Composer.Text = string.IsNullOrWhiteSpace(text) ? action.BotPrompt ?? "" : text;
                        ctx.RefreshComposer();
                        return;
                    }
                    // Every other kind, such as marking merged or opening GitHub, takes the shared
                    // default path.
                    ExecuteDefaultAction(session, status, action, store, GetCommentStore(session.Key));
                });
        };
        ctx.MoreMenu.Items.Add(item);
    }

    private static void RegisterPlace(string id, string title, string glyph, string section, Type page, string[] keywords)
    {
        // An existing place with this id keeps its title, glyph and keywords and only gets the new
        // page type.
        var existing = Places.All.FirstOrDefault(p => p.Id == id);
        if (existing is not null)
        {
            existing.Page = page;
            return;
        }
        Places.All.Add(new Place(id, title, glyph, section, page, keywords));
    }

    private static void ResetStore()
    {
        // Clearing the account too forces GetStore to rebuild even when the next account id
        // matches the old one.
        _store = null;
        _storeAccount = null;
        CommentStores.Clear();
    }
}
