using Taltedex.Core.Composer;
using Taltedex.Core.Kanban;

namespace Taltedex.Core.Coding;

/// <summary>The Coding repository and PR-status cache.</summary>
public sealed class CodingStore
{
    /// <summary>
    /// Keys are "profile:sessionId", as built in RefreshPRStatusAsync and MarkClosedAsync; lookups
    /// through StatusFor must use the same form.
    /// </summary>
    private readonly Dictionary<string, SessionPRStatus> _statuses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _refreshedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SessionPRRepo> _repos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProjectSettings> _settings = new(StringComparer.Ordinal);
    private readonly IKeyValueStore? _prefs;

    public CodingStore(CodingApi api, IKeyValueStore? prefs = null)
    {
        _prefs = prefs;
        Api = api;
    }

    public CodingApi Api { get; }

    // ── Observable state ───────────────────────────────────────────────────────

    public event Action? Changed;

    public IReadOnlyDictionary<string, SessionPRStatus> Statuses => _statuses;
    public IReadOnlyDictionary<string, SessionPRRepo> Repos => _repos;
    public SessionPRReposState ReposState { get; private set; } = SessionPRReposState.Unknown;
    public string? ReposError { get; private set; }

    /// <summary>The gateway answered a PR-status read with an unknown route: it has no PR status
    /// at all, so nothing on a project page can be checked.</summary>
    public bool IsPRRouteUnsupported { get; private set; }

    /// <summary>Projects whose own folder was tried as their repository and refused, so the try
    /// isn't made again on every refresh.</summary>
    private readonly HashSet<string> _autoLinkFailed = new(StringComparer.Ordinal);

    public bool HasAutoLinkFailed(string projectKey) => _autoLinkFailed.Contains(projectKey);

    public SessionPRStatus? StatusFor(string sessionKey) =>
        _statuses.TryGetValue(sessionKey, out var status) ? status : null;

    public DateTimeOffset? RefreshedAt(string sessionKey) =>
        _refreshedAt.TryGetValue(sessionKey, out var at) ? at : null;

    public SessionPRRepo? RepoFor(string projectKey) =>
        _repos.TryGetValue(projectKey, out var repo) ? repo : null;

    /// <summary>Preview/debug seed — replace one session's status without a request.</summary>
    public void PutStatus(string sessionKey, SessionPRStatus status, DateTimeOffset? at = null)
    {
        _statuses[sessionKey] = status;
        _refreshedAt[sessionKey] = at ?? DateTimeOffset.UtcNow;
        Changed?.Invoke();
    }

    // ── Settings ───────────────────────────────────────────────────────────────

    public ProjectSettings SettingsFor(string projectKey)
    {
        // Each project is loaded once and then served from the cache; later reads never touch the
        // preferences store.
        if (_settings.TryGetValue(projectKey, out var cached)) return cached;

        var loaded = new ProjectSettings(projectKey);
        var rawText = _prefs?.Get(SettingsStorageKey(projectKey));
        // Missing, empty or unparsable stored text leaves the defaults from the ProjectSettings
        // constructor.
        if (!string.IsNullOrEmpty(rawText) && J.Parse(rawText) is { } raw)
            loaded = ProjectSettings.FromJson(projectKey, raw);

        // a linked repo implies a Coding project
        if (_repos.ContainsKey(projectKey) && !loaded.CodingProject)
            loaded = loaded with { CodingProject = true };

        _settings[projectKey] = loaded;
        return loaded;
    }

    public void SaveSettings(ProjectSettings settings)
    {
        _settings[settings.ProjectKey] = settings;
        _prefs?.Set(SettingsStorageKey(settings.ProjectKey), settings.ToJson().ToJsonString());
        Changed?.Invoke();
    }

    // ── PR status ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Batch-refresh the PR badge for several sessions at once. Cached badges are
    /// deliberately left alone on failure; only sessions without a badge are marked unknown.
    /// </summary>
    public async Task RefreshPRStatusAsync(
        IReadOnlyList<(string Profile, string SessionId)> sessions,
        bool fresh = false, bool detail = false, CancellationToken ct = default)
    {
        // An empty batch sends no request and raises no Changed.
        if (Api is null || sessions.Count == 0) return;
        try
        {
            var results = await Api.FetchPRStatusAsync(sessions, fresh, detail, ct);
            var now = DateTimeOffset.UtcNow;
            // Sessions absent from the reply keep their previous badge and timestamp.
            foreach (var (key, status) in results)
            {
                _statuses[key] = status;
                _refreshedAt[key] = now;
            }
            IsPRRouteUnsupported = false;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A 404 means a server without the PR-status feature; anything else is transient.
            var reason = KanbanRest.IsUnknownRoute(ex)
                ? SessionPRUnknownReason.FeatureUnavailable
                : SessionPRUnknownReason.Unreachable;
            IsPRRouteUnsupported = reason == SessionPRUnknownReason.FeatureUnavailable;
            // Only sessions with no cached badge get an Unknown one, and no refresh time is
            // recorded for them.
            foreach (var (profile, sessionId) in sessions)
            {
                var key = $"{profile}:{sessionId}";
                if (!_statuses.ContainsKey(key))
                    _statuses[key] = new SessionPRStatus(SessionPRState.Unknown, UnknownReason: reason);
            }
            Changed?.Invoke();
        }
    }

    // ── Repositories ───────────────────────────────────────────────────────────

    public async Task RefreshReposAsync(CancellationToken ct = default)
    {
        if (Api is null) return;
        // Changed is raised before the request so observers can show the loading state, and again
        // when it settles.
        ReposState = SessionPRReposState.Loading;
        ReposError = null;
        Changed?.Invoke();
        try
        {
            var rows = await Api.ListReposAsync(ct);
            // The old links are cleared only after a successful fetch, so a failed refresh keeps
            // showing the previous repos.
            _repos.Clear();
            foreach (var repo in rows) _repos[repo.Project] = repo;
            ReposState = SessionPRReposState.Ready;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReposState = SessionPRReposState.Failed;
            ReposError = KanbanRest.Reason(ex);
        }
        Changed?.Invoke();
    }

    /// <summary>Save a project↔repo link, marking the project as a Coding project.</summary>
    public async Task<SessionPRRepo> LinkRepoAsync(SessionPRRepo repo, CancellationToken ct = default)
    {
        // Without an Api the link is kept only in memory.
        var saved = Api is null ? repo : await Api.SaveRepoAsync(repo, ct);
        _repos[saved.Project] = saved;
        ReposState = SessionPRReposState.Ready;

        // SaveSettings raises Changed itself, so each branch notifies exactly once.
        var settings = SettingsFor(saved.Project);
        if (!settings.CodingProject)
            SaveSettings(settings with { CodingProject = true });
        else
            Changed?.Invoke();
        return saved;
    }

    /// <summary>
    /// A coding project with no link gets its own folder linked, when that folder is an absolute
    /// path. A folder the gateway refuses (not a repository, or a bad entry) is remembered as a
    /// failed auto-link; an offline gateway or an old add-on is not, so a later refresh tries again.
    /// </summary>
    public async Task LinkOwnFolderIfUnlinkedAsync(string projectKey, string? folder, CancellationToken ct = default)
    {
        var path = RepoPathHelpers.NormalizeFolderPath(folder);
        if (RepoFor(projectKey) is not null || _autoLinkFailed.Contains(projectKey)
            || !RepoPathHelpers.IsAbsoluteFolderPath(path)) return;
        try { await LinkRepoAsync(new SessionPRRepo(projectKey, path), ct); }
        catch (SessionPRRepoException ex) when (ex.Kind is not (SessionPRRepoErrorKind.Offline or SessionPRRepoErrorKind.OlderAddOn))
        {
            _autoLinkFailed.Add(projectKey);
            Changed?.Invoke();
        }
        catch (SessionPRRepoException) { }
    }

    /// <summary>
    /// The folders offered for a project's repository: its own root and the folders its sessions'
    /// project holds ("here"), then the folders other projects link ("elsewhere"), each once.
    /// </summary>
    public RepositoryFolderChoiceSet RepositoryFolderChoices(string projectKey,
        IReadOnlyDictionary<string, List<Taltedex.Core.Sessions.SessionProject>>? projectsByProfile, string? rootFolder)
    {
        var here = new List<string>();
        void AddHere(string? path)
        {
            var p = RepoPathHelpers.NormalizeFolderPath(path);
            if (RepoPathHelpers.IsAbsoluteFolderPath(p) && !here.Contains(p, StringComparer.Ordinal)) here.Add(p);
        }
        AddHere(rootFolder);
        foreach (var (profile, projects) in projectsByProfile ?? new Dictionary<string, List<Taltedex.Core.Sessions.SessionProject>>())
            foreach (var project in projects.Where(p => Taltedex.Core.Sessions.SessionProjects.KeyOf(p, profile) == projectKey))
            {
                AddHere(project.Root);
                foreach (var path in project.Paths) AddHere(path);
            }
        var elsewhere = _repos.Values.Where(r => r.Project != projectKey)
            .Select(r => RepoPathHelpers.NormalizeFolderPath(r.Path))
            .Where(p => p.Length > 0 && !here.Contains(p, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList();
        return new RepositoryFolderChoiceSet(here, elsewhere);
    }

    /// <summary>The public repositories any linked project names, each once, in order.</summary>
    public IReadOnlyList<string> PublicRepoChoices() => _repos.Values
        .Select(r => r.PublicRepo).OfType<string>().Where(p => p.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    public async Task UnlinkRepoAsync(string projectKey, CancellationToken ct = default)
    {
        // The server delete runs first; if it throws, the local link stays. The project's
        // CodingProject setting is left as it is.
        if (Api is not null) await Api.DeleteRepoAsync(projectKey, ct);
        _repos.Remove(projectKey);
        Changed?.Invoke();
    }

    // ── PR manual close ────────────────────────────────────────────────────────

    /// <summary>
    /// Manual close/reopen. Returns whether the server accepted it; when it did, the
    /// cache is updated from what the server returned.
    /// </summary>
    public async Task<bool> MarkClosedAsync(string profile, string sessionId, bool closed,
        CancellationToken ct = default)
    {
        var key = $"{profile}:{sessionId}";
        if (Api is null)
        {
            // preview / debug — flip the badge locally
            var current = StatusFor(key) ?? new SessionPRStatus(SessionPRState.Open);
            // Manual is set only when closing; reopening clears it.
            PutStatus(key, current with { State = closed ? SessionPRState.Closed : SessionPRState.Open, Manual = closed });
            return true;
        }
        var result = await Api.MarkClosedAsync(profile, sessionId, closed, ct);
        // A null result means the server refused, and the cached badge is left unchanged.
        if (result is not null) PutStatus(key, result);
        return result is not null;
    }

    /// <summary>
    /// For example, project key "web" is stored under "project.settings.web".
    /// </summary>
    private static string SettingsStorageKey(string projectKey) => "project.settings." + projectKey;
}
