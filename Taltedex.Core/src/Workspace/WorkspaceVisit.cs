using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Workspace;

/// <summary>
/// Live state for the Files and Changes pages. Mutable on purpose: the
/// profile and the chosen folder can change while the page is open.
/// </summary>
public sealed class WorkspaceVisit
{
    readonly IWorkspaceRest _rest;
    readonly IPreferences _prefs;
    readonly Func<ChatFolderRecord?> _lastChat;

    public WorkspaceVisit(IWorkspaceRest rest, IPreferences prefs, string account, Kind kind,
                          IReadOnlyList<Bot> bots, Func<ChatFolderRecord?> lastChat)
    {
        _rest = rest;
        _prefs = prefs;
        _lastChat = lastChat;
        Account = account;
        PageKind = kind;
        Bots = bots;
        // Read from the preferences alone. The saved bot wins, else the
        // default bot, else the first, else `default` itself.
        Profile = ReadBot(prefs, account, bots);
    }

    public enum Kind
    {
        Files,
        Review,
    }

    /// The preference key for an account's bot: `pages.more.bot.workspace.<acct>`.
    public static string BotKey(string account) => "pages.more.bot.workspace." + account;

    /// The profile this visit settles on -- the saved one when it is
    /// still a real bot on the account, else the default bot, else
    /// the first, else `default` itself.
    public static string ReadBot(IPreferences prefs, string account, IReadOnlyList<Bot> bots)
    {
        var saved = prefs.Get(BotKey(account));
        // Names compare ordinally and case-sensitively. A saved bot no longer on the account falls
        // through to the default.
        if (saved is not null && bots.Any(b => b.Name == saved)) return saved;
        return bots.FirstOrDefault(b => b.IsDefault)?.Name
            ?? bots.FirstOrDefault()?.Name
            ?? "default";
    }

    public string Account { get; }
    public Kind PageKind { get; }
    /// The lightweight row name: "files" or "review".
    public string Row => PageKind == Kind.Review ? "review" : "files";
    /// The head's title: "Files" or "Changes".
    public string Title => PageKind == Kind.Review ? "Changes" : "Files";
    public string Profile { get; private set; }
    public IReadOnlyList<Bot> Bots { get; }

    /// The display name of a profile, else the profile itself.
    public string BotName(string profile) =>
        Bots.FirstOrDefault(b => b.Name == profile)?.DisplayName ?? profile;

    /// The resolved root; null until resolved, and again after the
    /// profile or the chosen folder changes.
    public WorkspaceRoot.Root? Root { get; private set; }
    public string? ChatTitle { get; private set; }

    /// <summary>
    /// A new ChatWorkspace is built on each access, bound to the current Profile, so after
    /// SetProfile the calls go to the new profile.
    /// </summary>
    public ChatWorkspace Workspace => new(_rest, Profile);

    /// The home, fetched on demand. Null until known.
    public string? Home { get; private set; }

    /// The user's own pick for this account and profile.
    public string? Chosen => WorkspaceRoot.Chosen(_prefs, Account, Profile);

    public void SetProfile(string next)
    {
        Profile = next;
        // Saved per account, not per profile, so the next visit starts on this bot if it still
        // exists.
        _prefs.Set(BotKey(Account), next);
        Root = null;
    }

    // The user's own pick for this account and profile.
    public void SetChosen(string path)
    {
        WorkspaceRoot.SetChosen(_prefs, path, Account, Profile);
        Root = null;
    }

    /// Resolves the root from the user's pick, the last chat's folder
    /// for this profile and, when needed, the gateway's default folder.
    public async Task<WorkspaceRoot.Root> ResolveRootAsync(CancellationToken ct = default)
    {
        var chat = _lastChat();
        var chatFolder = chat?.FolderFor(Profile);
        // Set before any await, and only when the last chat has a folder for this profile. The
        // title never names a chat whose folder played no part.
        ChatTitle = chatFolder is null ? null : chat?.Title;

        // The gateway's default is only asked for when it is needed.
        string? gatewayDefault = null;
        if (WorkspaceRoot.NeedsGatewayDefault(Chosen, chatFolder))
            gatewayDefault = await Workspace.DefaultCwdAsync(ct);

        // Root is assigned only when resolving finishes. If the default fetch fails or is
        // cancelled, Root keeps its old value.
        return Root = WorkspaceRoot.Resolve(Chosen, chatFolder, gatewayDefault);
    }

    public async Task AskHomeAsync(CancellationToken ct = default)
    {
        // Fetched once per visit. A failed fetch leaves Home null, so the next call asks again.
        if (Home is not null) return;
        Home = await Workspace.HomeAsync(ct);
    }

    public string Display(string path) => WorkspaceRoot.Display(path, Home);

    /// The folder a browsing chooser opens in: one level above the root
    /// when there is one, else the root itself when it has no parent.
    /// The home when there is no root yet, else `/`.
    public string ChooserStart =>
        Root is { } root ? WorkspaceRoot.Parent(root.Path) ?? root.Path : Home ?? "/";
}
