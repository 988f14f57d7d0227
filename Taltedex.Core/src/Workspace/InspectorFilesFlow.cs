namespace Taltedex.Core.Workspace;

// The Files inspector tab's navigation and resolution as a platform-free flow model. The callers
// keep only their renderers; the decisions about what to show are made here once.
//
// Generations, because navigation cancels rather than waits: each list/open is cancelled when the
// user navigates away and the callback's `navigation != _navigation` identity check refuses a
// superseded answer, so a slow listing for one folder can never land over the folder the user has
// since opened.
//
// The content is modelled as one state, not a bag of nullable fields, so the window can show at
// most one pane at a time.

/// <summary>What the Files tab is showing, as data thin callers render. One state at a time.</summary>
public abstract record InspectorFilesContent
{
    /// <summary>There is no project folder.</summary>
    public sealed record NoFolder : InspectorFilesContent;

    /// <summary>A listing of <paramref name="Folder"/> has been asked for and has not answered
    /// yet, or there was no reader to ask.</summary>
    public sealed record Loading(string Folder) : InspectorFilesContent;

    /// <summary>Pane A: a folder's rows, the folder above it (null at the root), and the words to
    /// show when the listing failed.</summary>
    public sealed record Listing(
        string Folder, string Up, IReadOnlyList<WorkspaceEntry> Rows, WorkspaceRoot.Words? Failure)
        : InspectorFilesContent;

    /// <summary>Pane B. Back returns to <paramref name="Under"/>, the listing the file was opened
    /// from.</summary>
    public sealed record Text(string Name, WorkspaceFileText File, Listing Under) : InspectorFilesContent;
}

/// <summary>
/// Navigation and resolution for the Files tab. The flow owns the wire, the cancellation, the
/// generations and the decisions (what to show, which answer to discard, what to say on failure);
/// a thin caller reads <see cref="Content"/>, hands over navigation gestures, and renders.
///
/// Carries no platform types: the current folder comes from a delegate, and the two threading
/// seams are callbacks.
/// </summary>
public sealed class InspectorFilesFlow
{
    private readonly Func<string?> _folderOf;                    // the window's current project folder
    private readonly Func<IInspectorFilesReader?> _reader;       // null when no window is attached
    private readonly Action<Action> _post;                       // marshal a continuation to the UI thread
    private readonly Func<Func<Task>, Task> _background;          // run the network work off the UI thread

    private CancellationTokenSource? _load;                      // the in-flight listing, if any
    private CancellationTokenSource? _opening;                   // the in-flight open, if any
    private long _navigation;                                    // bumps whenever the folder we present changes
    private long _openId;                                        // orders overlapping opens on one folder

    // Set when a listing was interrupted (hidden mid-load, or no reader to ask), so the next
    // Attach lists the folder again.
    private bool _interrupted;
    public string? Root { get; private set; }                    // the project folder, as last resolved

    // The folder the user has navigated to, or null before the first listing and whenever no
    // folder is showing. Owned here rather than re-read off the record so Retry re-asks for
    // exactly the folder that failed.
    public string? Folder { get; private set; }

    public bool IsAttached { get; private set; }

    public InspectorFilesContent Content { get; private set; } = new InspectorFilesContent.NoFolder();

    public bool IsBusy => _load is not null || _opening is not null;

    /// <summary>Fires after every change of <see cref="Content"/>. The caller renders from it.</summary>
    public event Action? Changed;

    /// <summary>A downloaded file to hand to the operating system: the local path and the
    /// entry's name.</summary>
    public event Action<string /*path*/, string /*name*/>? OpenExternally;

    /// <summary>An open failed; carries the reason to show.</summary>
    public event Action<string /*words*/>? OpenFailed;

    public InspectorFilesFlow(
        Func<string?> folderOf,
        Func<IInspectorFilesReader?> reader,
        Action<Action> post,
        Func<Func<Task>, Task>? background = null)
    {
        _folderOf = folderOf;
        _reader = reader;
        _post = post;
        // By default the work runs on the thread pool; callers may pass their own runner.
        _background = background ?? (work => Task.Run(work));
    }

    /// <summary>The tab was shown. A folder that moved while the tab was hidden, an interrupted
    /// listing, or a failed one earns a fresh listing.</summary>
    public void Attach()
    {
        IsAttached = true;
        Refresh(returning: true);
    }

    /// <summary>The tab was hidden. Requests in flight are cancelled and their answers refused;
    /// an interrupted listing is remembered so Attach asks again.</summary>
    public void Detach()
    {
        IsAttached = false;
        // Only an in-flight listing is remembered; an interrupted open is simply dropped.
        if (_load is not null)
        {
            _interrupted = true;
        }
        Supersede();
        // Current also checks IsAttached, but an answer already queued by _post could run after a
        // later Attach. Bumping the generation here refuses it then too.
        _navigation++;
    }

    public void FolderChanged()
    {
        if (IsAttached)
        {
            Refresh(returning: false);
        }
    }

    // No folder blanks the tab; a new project folder lists its root; otherwise the current
    // folder is listed again only when it was interrupted, or failed and the tab is returning.
    private void Refresh(bool returning)
    {
        var folder = _folderOf();

        if (folder is null)
        {
            Supersede();
            _navigation++;
            _interrupted = false;
            Root = null;
            Folder = null;
            Show(new InspectorFilesContent.NoFolder());
            return;
        }

        // Folder is null before the first listing and after NoFolder, so the root is listed even
        // when Root itself has not changed.
        if (folder != Root || Folder is null)
        {
            Root = folder;
            List(folder);     // Folder is set here, atomically with the request
            return;
        }

        // The folder is kept when nothing was interrupted and either this is a folder change or
        // the content is not a failed listing. A failed listing is therefore listed again only
        // when the tab is shown again.
        if (!_interrupted
            && (!returning || Content is not InspectorFilesContent.Listing { Failure: not null }))
        {
            return;
        }

        List(Folder);
    }

    /// <summary>Shows a folder: the folder above it (none at the root), and that folder's own
    /// rows. Pane A goes loading before the reader answers; a failed fetch becomes a listing with
    /// no rows and the failure's words.</summary>
    public void List(string folder)
    {
        // Ignored while hidden or with no project folder, which also makes Retry a no-op then.
        if (!IsAttached || Root is null)
        {
            return;
        }

        Supersede();
        // The bump comes before the request, so any listing or open already queued fails Current.
        var navigation = ++_navigation;
        Folder = folder;

        var reader = _reader();
        if (reader is null)
        {
            // No reader to ask: stay loading and mark the listing interrupted so the next
            // Attach asks again.
            _interrupted = true;
            Show(new InspectorFilesContent.Loading(folder));
            return;
        }

        _interrupted = false;
        var cts = _load = new CancellationTokenSource();
        // At the root Up stays null, so Back from the root listing does nothing.
        var up = folder == Root ? null : WorkspaceRoot.Parent(folder);
        var chatFolder = folder == Root;
        Show(new InspectorFilesContent.Loading(folder));

        _ = _background(async () =>
        {
            InspectorFilesContent.Listing answer;
            try
            {
                // The same entry can turn up more than once; dedupe so thin callers render each
                // row once.
                var rows = WorkspaceRoot.Deduped(await reader.ListAsync(folder, cts.Token));
                answer = new InspectorFilesContent.Listing(folder, up, rows, Failure: null);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Nothing is posted: _load already belongs to whoever cancelled.
                return;     // cancelled; whoever cancelled has begun its own
            }
            catch (Exception error)
            {
                // Whether this is the project's root folder decides which words the failure gets.
                answer = new InspectorFilesContent.Listing(
                    folder,
                    up,
                    Array.Empty<WorkspaceEntry>(),
                    WorkspaceRoot.FolderErrorText(ChatWorkspace.Reason(error), chatFolder));
            }

            _post(() =>
            {
                if (!Current(navigation, cts))
                {
                    return;
                }

                // _load is cleared before Show, so IsBusy is already false when Changed fires.
                _load = null;
                cts.Dispose();
                Show(answer);
            });
        });
    }

    /// <summary>A file back to the listing it was opened from, and a listing up to the folder
    /// above it. While a folder below the root is loading, Back lists the folder above it.</summary>
    public void Back()
    {
        if (!IsAttached)
        {
            return;
        }

        switch (Content)
        {
            case InspectorFilesContent.Text text:
                // Back from a file does not ask the reader again; it re-shows the stored listing
                // record. Supersede drops any open still running.
                Supersede();
                _navigation++;
                Folder = text.Under.Folder;
                Show(text.Under);
                break;

            case InspectorFilesContent.Listing { Up: { } up }:
                List(up);
                break;

            // Back from a root folder that is still loading does nothing, and neither does a
            // folder with no parent.
            case InspectorFilesContent.Loading { Folder: var folder } when folder != Root:
                if (WorkspaceRoot.Parent(folder) is { } supersededUp)
                {
                    List(supersededUp);
                }
                break;
        }
    }

    public void Retry()
    {
        if (Folder is not null)
        {
            List(Folder);
        }
    }

    /// <summary>A folder descends in place; a file that can be read is read and shown as text,
    /// otherwise (binary, too large, or not a readable kind) it is downloaded and handed to the
    /// operating system.</summary>
    public void Open(WorkspaceEntry entry)
    {
        // Opens are accepted only from a settled, successful listing. While loading or showing
        // text the press is ignored.
        if (!IsAttached || Content is not InspectorFilesContent.Listing under || under.Failure is not null)
        {
            return;         // the listing failed, or the content is not a folder we can open
        }

        if (entry.IsDirectory)
        {
            List(entry.Path);
            return;
        }

        var reader = _reader();
        if (reader is null)
        {
            return;         // no window behind us
        }

        // The tab shows one file at a time, so a second press stops the one before it rather than
        // racing it.
        _opening?.Cancel();
        var cts = _opening = new CancellationTokenSource();
        // A file open does not bump the generation, because it leaves the folder as it is. It
        // captures the current one so that any List, Back or Detach after this press refuses its
        // answer.
        var navigation = _navigation;
        // Each press takes a new id, so only the latest open on this listing may land, even when
        // an earlier one finished first.
        var id = ++_openId;

        _ = _background(async () =>
        {
            // Picked on the background thread, invoked on the UI thread.
            Action land;
            try
            {
                // Read only what can be shown; else download.
                WorkspaceFileText? file = null;
                if (WorkspaceRoot.Opening(entry.Name) == WorkspaceRoot.OpeningKind.Text)
                {
                    try
                    {
                        file = await reader.ReadTextAsync(entry.Path, cts.Token);
                    }
                    catch (ChatWorkspace.TooLargeException)
                    {
                        // Too large to display; download and hand off (below).
                    }
                }

                // A text answer marked Binary is downloaded as well, just like a file that was
                // never read.
                if (file is { Binary: false } readable)
                {
                    land = () => Show(new InspectorFilesContent.Text(entry.Name, readable, under));
                }
                else
                {
                    var path = await reader.DownloadAsync(entry, cts.Token);
                    land = () => OpenExternally?.Invoke(path, entry.Name);
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                return;     // detached or superseded by a second open
            }
            catch (Exception error)
            {
                var reason = ChatWorkspace.Reason(error);
                land = () => OpenFailed?.Invoke(reason);
            }

            _post(() =>
            {
                // Content must still be the very Listing instance the file was opened from.
                // Records compare by value, so ReferenceEquals is needed: a fresh listing of the
                // same folder with the same rows would pass ==, but the user has moved on since.
                if (!Current(navigation, cts) || id != _openId || !ReferenceEquals(Content, under))
                {
                    return;
                }

                // _opening is cleared before land runs, so IsBusy is false when Changed or the
                // events fire.
                _opening = null;
                cts.Dispose();
                land();
            });
        });
    }

    // IsAttached drops an answer that outlived a Detach; the generation and the cancellation drop
    // one the user has since navigated away from.
    private bool Current(long navigation, CancellationTokenSource cts) =>
        IsAttached && navigation == _navigation && !cts.IsCancellationRequested;

    private void Supersede()
    {
        _load?.Cancel();
        _load = null;
        _opening?.Cancel();
        _opening = null;
        _openId++;      // an answer from before the supersede, even one that already posted
    }

    private void Show(InspectorFilesContent content)
    {
        Content = content;
        Changed?.Invoke();
    }
}
