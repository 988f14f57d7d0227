using Taltedex.Core.Bots;

namespace Taltedex.Core.BotPages;

// Source of truth for the "Read other agents" tab: the other agents' local
// sessions the user can pull into Taltedex. Orders the first page once and pages
// from there, so a busy profile never tries to parse every transcript on its
// device at once.
public sealed class ForeignSessionsStore
{
    private readonly ForeignSessionsApi _api;

    public ForeignSessionsStore(IPagesGateway gw, string profile)
    {
        _api = new ForeignSessionsApi(gw);
        Current = new Phase.Loading();
        Rows = [];
        Profile = profile;
        Query = "";
    }

    // The segmented control's only sources. Stored as a server value rather
    // than the raw picker index, so "All" sends no filter at all.
    public enum SourceKind
    {
        All,
        Claude,
        Codex,
    }

    public static string SourceTitle(SourceKind s) =>
        s switch
        {
            SourceKind.All => "All",
            SourceKind.Claude => "Claude Code",
            _ => "Codex",
        };

    /// <summary>
    /// All maps to null, so no source filter is sent.
    /// </summary>
    private static string? Wire(SourceKind s) =>
        s switch
        {
            SourceKind.Claude => "claude",
            SourceKind.Codex => "codex",
            _ => null,
        };

    public abstract record Phase
    {
        public sealed record Loading : Phase;

        public sealed record Loaded : Phase;

        public sealed record Failed(string Help, string Reason) : Phase;
    }

    public Phase Current { get; private set; }

    /// <summary>Everything paged in so far, one concatenation across reloads.</summary>
    public IReadOnlyList<ForeignSession> Rows { get; private set; }

    /// <summary>What <see cref="LoadMore"/> will ask for.</summary>
    public int? NextOffset { get; private set; }

    /// <summary>The profile directory the server resolved "user's own" to.</summary>
    public string? Host { get; private set; }

    /// <summary>Files that failed to parse on this page: present but not listable.</summary>
    public int Unreadable { get; private set; }

    public bool LoadingMore { get; private set; }

    public string? MoreError { get; private set; }

    public SourceKind Source { get; private set; }

    public string Profile { get; private set; }

    public string Query { get; set; }

    /// <summary><see cref="Rows"/> narrowed to the current search.</summary>
    public IReadOnlyList<ForeignSession> Visible => ForeignWords.Filter(Rows, Query);

    public bool HasMore => NextOffset != null;

    public bool Searching => Query.Trim().Length > 0;

    public event Action? Changed;

    /// <summary>
    /// One-shot: fires with <c>null</c> when the first page lands and with the
    /// fault when it doesn't, so the caller can say "couldn't read" only when
    /// there was no cache to fall back on.
    /// </summary>
    public event Action<Exception?>? FirstRead;

    /// <summary>The finished load in flight, for a caller that needs to await it.</summary>
    public Task Settle() => _task;

    // The load in flight. Completes on success and on a handled failure, so
    // Settle() never waits on anything but the request itself.
    private Task _task = Task.CompletedTask;

    // A racing Reload/LoadMore must not let an older answer overwrite a newer
    // one, and a page still walking transcripts shouldn't finish first.
    private int _generation;

    public Task Reload(bool keeping = false)
    {
        // Bumping the generation makes any Reload or LoadMore still in flight drop its answer.
        // LoadMore only reads the counter, so a reload supersedes paging but never the other way
        // round.
        var mine = ++_generation;
        // A superseded LoadMore returns early without clearing this flag, so the reload clears it
        // here.
        LoadingMore = false;
        MoreError = null;
        if (!keeping || Rows.Count == 0)
        {
            Current = new Phase.Loading();
            Rows = [];
            NextOffset = null;
            Unreadable = 0;
        }
        // else: a re-read that should be invisible. Keep what the modal is
        // showing; if it fails, keep that too, so a retry neither blanks the
        // drawer nor lands on the same error it just produced.

        Changed?.Invoke();
        // Captured before the await so the request matches the settings this generation was
        // started for.
        var p = Profile;
        var source = Wire(Source);
        return _task = Run();

        async Task Run()
        {
            try
            {
                var page = await _api.ListAsync(p, source, 0, 50);
                if (_generation != mine)
                {
                    return;
                }
                // Rebuilt from an empty list rather than appended, so a reload never carries rows
                // over from an earlier page set.
                Rows = ForeignWords.Merge([], page.Sessions);
                NextOffset = page.NextOffset;
                // Keeps the last known host when the server leaves it out.
                Host = page.Host ?? Host;
                Unreadable = page.Unreadable;
                Current = new Phase.Loaded();
                FirstRead?.Invoke(null);
            }
            catch (Exception ex)
            {
                if (_generation != mine)
                {
                    return;
                }
                FirstRead?.Invoke(ex);
                // A kept reload that fails stays Loaded and leaves rows, cursor and unreadable
                // count exactly as they were.
                if (keeping && Rows.Count > 0)
                {
                    Current = new Phase.Loaded();
                }
                else
                {
                    Rows = [];
                    NextOffset = null;
                    Current = new Phase.Failed(ForeignWords.ScanHelp(ex), PagesRest.Reason(ex));
                }
            }
            Changed?.Invoke();
        }
    }

    public Task LoadMore()
    {
        // Paging runs only after a first page has loaded, one request at a time, and only while
        // the server has handed back a cursor.
        if (Current is not Phase.Loaded || LoadingMore || NextOffset is not { } offset)
        {
            return Task.CompletedTask;
        }

        LoadingMore = true;
        MoreError = null;
        Changed?.Invoke();
        // A keeping reload stays Loaded, so a LoadMore can run alongside it. That reload's answer
        // then replaces Rows wholesale.
        var mine = _generation;
        var p = Profile;
        var source = Wire(Source);
        return _task = Run();

        async Task Run()
        {
            try
            {
                var page = await _api.ListAsync(p, source, offset, 50);
                if (_generation != mine)
                {
                    return;
                }
                var before = Rows.Count;
                Rows = ForeignWords.Merge(Rows, page.Sessions);
                // Honor the server's cursor only while it advances. A page of
                // already-known rows, or a cursor that doesn't move, would
                // otherwise loop forever against a misbehaving proxy.
                NextOffset = page.NextOffset is { } next && next > offset ? next : null;
                // An empty page ends paging even when the cursor advanced.
                if (Rows.Count == before && page.Sessions.Count == 0)
                {
                    NextOffset = null;
                }
                // Accumulates across pages, whereas Reload replaces it.
                Unreadable += page.Unreadable;
            }
            catch (Exception ex)
            {
                if (_generation != mine)
                {
                    return;
                }
                // A cancelled page shows no error, but LoadingMore is still cleared below.
                if (ex is not OperationCanceledException)
                {
                    MoreError = PagesRest.Reason(ex);
                }
            }
            LoadingMore = false;
            Changed?.Invoke();
        }
    }

    public Task SetSource(SourceKind next)
    {
        if (next == Source)
        {
            return Task.CompletedTask;
        }
        // Set before Reload, which reads Source when it builds the request.
        Source = next;
        return Reload();
    }

    public Task SetProfile(string next)
    {
        if (next == Profile)
        {
            return Task.CompletedTask;
        }
        Profile = next;
        return Reload();
    }

    public Task<ForeignPreview> PreviewAsync(ForeignSession s) => _api.PreviewAsync(Profile, s.Id);

    public Task<ForeignImportResult> ImportAsync(ForeignSession s) => _api.ImportAsync(Profile, s.Id);
}
