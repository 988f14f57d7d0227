/*
 * Keeps each conversation's unsent text and attachments for one account, saves them to
 * drafts.json, and uploads the attachments one at a time. Picks are first copied into a staging
 * folder named by their id. They then enter _queue, and Pump hands the first waiting entry to
 * Stager.StageAsync on a worker task. UploadFinished records the outcome and calls Pump again. A
 * send takes the draft with TakeForSend, parks in AwaitUploadedAsync until ResumeWaiters wakes it,
 * and afterwards calls Release and SendEnded, or ReturnToDraft if it didn't go through. All the
 * dictionaries and sets share _gate, and most events and Save calls run after the lock is left.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Attachments;

/// One per account. Owns the queue and the uploads' lifetime — exactly one upload runs at a time.
/// A running upload is cancelled only by removing its attachment or disposing the center.
public sealed partial class AttachmentCenter : IDisposable
{
    /// <summary>
    /// Only AddPicksAsync checks this limit. It counts every id already in the draft, including
    /// tiles that are still preparing.
    /// </summary>
    public const int MaxPerMessage = 16;
    public const int MaxPerPick = 8;

    /// <summary>
    /// Guards every mutable field below. Code that raises ItemChanged or DraftChanged takes its
    /// snapshot under this lock and raises the event after leaving it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Attachment id to its current record. Records are replaced with `with` copies rather than
    /// changed in place, so a snapshot handed out by GetDraft keeps its old state.
    /// </summary>
    private readonly Dictionary<string, DraftAttachment> _items = [];
    /// <summary>
    /// Profile each attachment was registered under. It is passed to Stager when the file is staged
    /// and when it is released.
    /// </summary>
    private readonly Dictionary<string, string> _profiles = [];
    private readonly Dictionary<string, Draft> _drafts = [];
    /// <summary>
    /// Upload order of ids. It may briefly hold ids that were removed or are not in a waiting
    /// state; Pump prunes or skips those.
    /// </summary>
    private readonly List<string> _queue = [];
    /// <summary>
    /// Completion sources for sends parked in AwaitUploadedAsync. ResumeWaiters removes and
    /// completes them per id.
    /// </summary>
    private readonly Dictionary<string, List<TaskCompletionSource>> _waiters = [];
    /// <summary>
    /// Cancel sources of picks still being copied or normalised. Sweep also uses membership here to
    /// leave their folders alone.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _preparations = [];
    /// <summary>
    /// Ids that already used their single automatic retry after a Retryable failure. A second such
    /// failure marks the item as Failed instead.
    /// </summary>
    private readonly HashSet<string> _autoRetried = [];
    /// <summary>
    /// Ids for which AwaitUploadedAsync already requeued one retryable failure during the current
    /// send. SendEnded and Release clear it.
    /// </summary>
    private readonly HashSet<string> _sendRetried = [];
    /// <summary>
    /// Ids whose waiting sends must throw Stopped. InterruptWaits sets these and SendEnded clears
    /// them.
    /// </summary>
    private readonly HashSet<string> _stopRequested = [];
    /// <summary>
    /// The single upload in flight and its cancel source. While it is non-null, Pump starts
    /// nothing.
    /// </summary>
    private (string Id, CancellationTokenSource Token)? _current;
    /// <summary>
    /// _socketReady mirrors the raw connection state. _connectionReady decides whether Pump may
    /// start uploads, and it stays false after a Waiting failure even while the socket is open.
    /// _shutDown is set once by Dispose.
    /// </summary>
    private bool _connectionReady, _socketReady, _shutDown;
    /// <summary>
    /// Index into WaitingBackoff. It is reset by a successful upload or a recovered connection.
    /// </summary>
    private int _waitingTries;
    private CancellationTokenSource? _waitingRetry;
    /// <summary>
    /// Environment.TickCount64 of the last published progress update. It is read and written with
    /// Interlocked because progress callbacks arrive from the upload task.
    /// </summary>
    private long _lastProgressTicks;

    // Keeps probing and backs off only to 30 s — nothing else triggers a retry after a failed
    // reconnect, so stopping would strand the queue.
    public TimeSpan[] WaitingBackoff { get; set; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    /// <summary>
    /// Pause before an item that hit its first Retryable failure is put back into the queue.
    /// </summary>
    public TimeSpan AutoRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Load runs before the connection state is read and the handler attached, so restored queue
    /// entries exist when the first Pump runs.
    /// </summary>
    public AttachmentCenter(TaltedexClient client, string root)
    {
        Client = client;
        _root = root;
        Stager = new AttachmentStager(client.Session, Path.Combine(root, "uploads"));
        Media = new MediaStore(client.Session, Path.Combine(root, "media"));
        Load();
        _socketReady = _connectionReady = client.Rpc.State == ConnectionState.Open;
        client.Rpc.StateChanged += OnConnection;
        Pump();
        // Sweep is delayed by 3 s and runs on the thread pool. Any folder whose id is registered
        // or preparing by then is kept.
        _ = Task.Run(async () => { await Task.Delay(3_000); Sweep(); });
    }

    /// <summary>
    /// Counts as recovered only when the state becomes Open while uploads were blocked. For
    /// example, after a Waiting failure set _connectionReady to false, a new Open event cancels the
    /// backoff timer, resets the tries and pumps. Any other state sets both flags to false.
    /// </summary>
    private void OnConnection(ConnectionState state)
    {
        bool open = state == ConnectionState.Open;
        bool recovered;
        lock (_gate)
        {
            _socketReady = open;
            recovered = open && !_connectionReady;
            _connectionReady = open;
            if (recovered)
            {
                _waitingRetry?.Cancel();
                _waitingTries = 0;
            }
        }
        if (recovered) Pump();
    }

    /// Per-conversation key.
    public static string Scope(string accountId, string profile, string storedId) => $"{accountId}|{profile}|{storedId}";
    public TaltedexClient Client { get; }
    public AttachmentStager Stager { get; }
    public MediaStore Media { get; }
    public event Action<string>? ItemChanged;     // attachment id
    public event Action<string>? DraftChanged;     // conversation scope
    /// <summary>
    /// Shared by all centers. When it is null, NormalizeAsync copies the photo unchanged.
    /// </summary>
    public static IPhotoNormalizer? Normalizer { get; set; }
    /// <summary>
    /// Holds one folder per attachment, named by its id; PrepareAsync writes there and Sweep and
    /// TryDeleteFolder clear it.
    /// </summary>
    public string StagingRoot => Path.Combine(_root, "staging");

    public (string Text, IReadOnlyList<DraftAttachment> Attachments) GetDraft(string scope)
    {
        lock (_gate)
        {
            // An unknown scope yields empty text and no attachments without creating a draft.
            if (!_drafts.TryGetValue(scope, out var d)) return ("", []);
            var list = new List<DraftAttachment>();
            // Ids without a record are skipped, so the list can be shorter than Count reports.
            foreach (var id in d.Ids) if (_items.TryGetValue(id, out var a)) list.Add(a);
            return (d.Text, list);
        }
    }

    public DraftAttachment? Item(string id) { lock (_gate) return _items.GetValueOrDefault(id); }
    /// <summary>
    /// Counts draft ids directly, including preparing tiles and ids whose record is gone.
    /// </summary>
    public int Count(string scope) { lock (_gate) return _drafts.TryGetValue(scope, out var d) ? d.Ids.Count : 0; }

    public void SetText(string scope, string profile, string text)
    {
        lock (_gate)
        {
            var d = DraftFor(scope);
            // Unchanged text returns early and skips Save. This method never raises DraftChanged.
            if (d.Text == text) return;
            d.Text = text;
            d.Profile = profile;
            d.UpdatedAt = Now();
        }
        Save();
    }

    /// <summary>
    /// The caller must hold _gate. An unknown scope gets a new empty draft, which Save skips until
    /// it has text or ids.
    /// </summary>
    private Draft DraftFor(string scope)
    {
        if (!_drafts.TryGetValue(scope, out var d)) _drafts[scope] = d = new Draft();
        return d;
    }

    // Unix seconds with millisecond resolution.
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public void Add(DraftAttachment a, string scope, string profile)
    {
        lock (_gate)
        {
            var d = DraftFor(scope);
            d.Ids.Add(a.Id);
            d.Profile = profile;
            d.UpdatedAt = Now();
            _items[a.Id] = a;
            _profiles[a.Id] = profile;
            // Items that defer their upload stay out of the queue until Prioritize inserts them.
            if (a.Upload is UploadState.Waiting && !a.DefersUpload) _queue.Add(a.Id);
        }
        DraftChanged?.Invoke(scope);
        ItemChanged?.Invoke(a.Id);
        Save();
        Pump();
    }

    /// The attachment exists first (preparing) so a large normalise counts against the draft and
    /// can be cancelled by removing the tile.
    public async Task<IReadOnlyList<string>> AddPicksAsync(string scope, string profile, IReadOnlyList<PickedItem> picks)
    {
        var problems = new List<string>();
        var pending = new List<(PickedItem Pick, DraftAttachment Item, CancellationTokenSource Cancel)>();
        lock (_gate)
        {
            // Phase one, under the lock, registers each pick as a Preparing tile with a new
            // upper-case GUID id. Removing a tile therefore cancels its work, and the tile counts
            // toward MaxPerMessage.
            var d = DraftFor(scope);
            foreach (var pick in picks)
            {
                // At most one LimitReached message is added, and the remaining picks are dropped.
                if (d.Ids.Count >= MaxPerMessage) { problems.Add(new AttachmentPrepareException(AttachmentPrepareException.Reason.LimitReached, null).Message); break; }
                var id = Guid.NewGuid().ToString().ToUpperInvariant();
                var kind = pick.Source is PickSource.Capture or PickSource.Clipboard || CanNormalize(pick.Name) ? DraftKind.Image : DraftKind.File;
                // Placeholder with no local file and size 0. FinishPreparing replaces it, or
                // FailPreparing removes it.
                var item = new DraftAttachment(id, kind, SafeName(pick.Name), "", 0, null, null, new UploadState.Preparing(null), null);
                var cts = new CancellationTokenSource();
                _items[id] = item;
                _profiles[id] = profile;
                _preparations[id] = cts;
                d.Ids.Add(id);
                d.Profile = profile;
                d.UpdatedAt = Now();
                pending.Add((pick, item, cts));
            }
        }
        DraftChanged?.Invoke(scope);
        // Phase two prepares all picks concurrently on the thread pool. Task.WhenAll returns
        // results in pick order, so per-pick problems come first and the limit message, if any,
        // comes last.
        var errors = await Task.WhenAll(pending.Select(x => Task.Run(async () =>
        {
            try
            {
                var prepared = await PrepareAsync(x.Pick, x.Item.Id, x.Cancel.Token);
                FinishPreparing(prepared);
                return null; // no problem
            }
            catch (AttachmentPrepareException e)
            {
                FailPreparing(x.Item.Id);
                // Cancelled means the tile was removed or the center disposed, so nothing is
                // reported.
                return e.Why == AttachmentPrepareException.Reason.Cancelled ? null : e.Message;
            }
            catch (OperationCanceledException)
            {
                FailPreparing(x.Item.Id);
                return null;
            }
        })));
        problems.InsertRange(0, errors.Where(r => r != null).Select(r => r!));
        return problems;
    }

    public static bool CanNormalize(string name) => MediaKinds.ImageExtensions.Contains(MediaKinds.Ext(name));

    /// <summary>
    /// Copies a pick into its own staging folder: a photo through the normaliser, any other file
    /// as it is. The result is ready to upload.
    /// </summary>
    private async Task<DraftAttachment> PrepareAsync(PickedItem pick, string id, CancellationToken ct)
    {
        string safe = SafeName(pick.Name);
        bool image = pick.Source is PickSource.Capture or PickSource.Clipboard || CanNormalize(pick.Name);
        string folder = Path.Combine(StagingRoot, id);
        try
        {
            // The size is checked before the folder is created, so an oversized pick leaves
            // nothing on disk.
            long size = new FileInfo(pick.Path).Length;
            if (size > AttachmentLimit.Bytes) throw new AttachmentPrepareException(AttachmentPrepareException.Reason.TooLarge, safe);
            Directory.CreateDirectory(folder);
            // Runs after the folder exists. If cancelled here, FailPreparing deletes that folder.
            ct.ThrowIfCancellationRequested();
            if (image)
            {
                NormalizedPhoto photo = await NormalizeAsync(pick.Path, Stem(safe), safe, folder, ct);
                return new DraftAttachment(id, DraftKind.Image, photo.Name, photo.Path, photo.ByteSize,
                    photo.PixelWidth, photo.PixelHeight, UploadState.Ready, null);
            }
            // A non-photo keeps its sanitised name inside its own folder, so identical names from
            // different picks don't collide.
            string target = Path.Combine(folder, safe);
            await using (var source = File.OpenRead(pick.Path))
            await using (var copy = File.Create(target))
                await source.CopyToAsync(copy, ct);
            return new DraftAttachment(id, DraftKind.File, safe, target, size, null, null, UploadState.Ready, null);
        }
        catch (OperationCanceledException)
        {
            throw new AttachmentPrepareException(AttachmentPrepareException.Reason.Cancelled, safe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Camera picks report CameraNotSaved. Capture picks, like other photos, report
            // UnreadablePhoto.
            throw new AttachmentPrepareException(
                pick.Source == PickSource.Camera ? AttachmentPrepareException.Reason.CameraNotSaved
                : image ? AttachmentPrepareException.Reason.UnreadablePhoto
                : AttachmentPrepareException.Reason.UnreadableFile, safe);
        }
    }

    private static async Task<NormalizedPhoto> NormalizeAsync(string source, string stem, string safe,
                                                              string folder, CancellationToken ct)
    {
        if (Normalizer is { } n) return await n.NormalizeAsync(source, stem, folder, ct);
        // Without a normaliser the file is copied as-is.
        string ext = MediaKinds.Ext(safe);
        // The copy keeps the pick's extension or falls back to "jpg". For example, stem "IMG_1"
        // with safe "IMG_1.heic" gives "IMG_1.heic", and safe "scan" gives "scan.jpg".
        string name = stem + "." + (ext.Length > 0 ? ext : "jpg");
        string target = Path.Combine(folder, name);
        // The token is checked only before the copy starts. A copy already running finishes.
        await Task.Run(() => File.Copy(source, target, true), ct);
        // Pixel sizes are read from the copied file's header and stay null when that read returns
        // nothing.
        var size = ImageHeader.PixelSizeOfFile(target);
        return new(target, name, new FileInfo(target).Length, size?.Width, size?.Height);
    }

    private void FinishPreparing(DraftAttachment prepared)
    {
        lock (_gate)
        {
            _preparations.Remove(prepared.Id);
            // The tile was removed while preparing, so the fresh copy is deleted and nothing is
            // registered.
            if (!_items.ContainsKey(prepared.Id)) { TryDeleteFolder(Path.Combine(StagingRoot, prepared.Id)); return; }
            _items[prepared.Id] = prepared;
            // The check avoids queuing the same id twice.
            if (!prepared.DefersUpload && !_queue.Contains(prepared.Id)) _queue.Add(prepared.Id);
        }
        ItemChanged?.Invoke(prepared.Id);
        Save();
        Pump();
    }

    private void FailPreparing(string id)
    {
        var changedDrafts = new List<string>();
        lock (_gate)
        {
            _preparations.Remove(id);
            // Returns early if Remove already dropped the tile, so events and cleanup don't
            // repeat.
            if (!_items.Remove(id)) return;
            foreach (var (scope, d) in _drafts)
                if (d.Ids.Remove(id)) changedDrafts.Add(scope);
        }
        TryDeleteFolder(Path.Combine(StagingRoot, id));
        // Sends waiting on this id wake up, find no record and throw.
        ResumeWaiters(id);
        foreach (var s in changedDrafts) DraftChanged?.Invoke(s);
        Save();
    }

    public void Remove(string id, string scope)
    {
        DraftAttachment? removed;
        string profile, staging;
        lock (_gate)
        {
            // Cancelling an active preparation makes AddPicksAsync report nothing, and
            // FinishPreparing discards any copy that still completes.
            if (_preparations.Remove(id, out var preparation)) preparation.Cancel();
            // UploadFinished then finds no record and releases whatever the stager produced.
            if (_current?.Id == id) _current.Value.Token.Cancel();   // upload is never cancelled by window close, only by removal
            _queue.Remove(id);
            _items.Remove(id, out removed);
            // Falls back to the draft's profile, then to an empty string, when the id has no
            // profile entry.
            profile = _profiles.Remove(id, out var p) ? p : _drafts.GetValueOrDefault(scope)?.Profile ?? "";
            if (_drafts.TryGetValue(scope, out var d)) { d.Ids.Remove(id); d.UpdatedAt = Now(); }
        }
        ResumeWaiters(id);
        TryDeleteFolder(Path.Combine(StagingRoot, id));
        staging = removed?.StagingFolder ?? "";
        // Only records with a StagingFolder are released, through Stager with the same profile.
        if (staging.Length > 0) _ = Stager.ReleaseAsync(staging, profile);
        DraftChanged?.Invoke(scope);
        Save();
    }

    /// <summary>
    /// Only acts on items with a Failure. The item is appended to the end of the queue, and Pump
    /// picks it up when the connection allows.
    /// </summary>
    public void Retry(string id, bool resetAutoRetry = true)
    {
        lock (_gate)
        {
            if (!_items.TryGetValue(id, out var a) || a.Failure == null) return;
            // Not resetting the auto-retry makes an interrupted send terminal instead of looping.
            _items[id] = a with { Upload = UploadState.Ready };
            if (resetAutoRetry) _autoRetried.Remove(id); else _autoRetried.Add(id);
            if (!_queue.Contains(id)) _queue.Add(id);
        }
        ItemChanged?.Invoke(id);
        Save();
        Pump();
    }

    /// The draft becomes the message's body; attachments stay registered until Release.
    public (string Text, IReadOnlyList<DraftAttachment> Attachments) TakeForSend(string scope)
    {
        (string Text, IReadOnlyList<DraftAttachment> Attachments) result;
        // The draft is replaced by an empty one with the same profile. Items stay in _items, so
        // uploads continue and AwaitUploadedAsync still finds them. Because no draft lists them
        // any more, Save no longer writes them to drafts.json.
        lock (_gate)
        {
            if (!_drafts.TryGetValue(scope, out var d)) return ("", []);
            var list = new List<DraftAttachment>();
            foreach (var id in d.Ids) if (_items.TryGetValue(id, out var a)) list.Add(a);
            result = (d.Text, list);
            _drafts[scope] = new Draft { Profile = d.Profile, UpdatedAt = Now() };
        }
        DraftChanged?.Invoke(scope);
        Save();
        return result;
    }

    /// Puts a send that didn't commit back into the draft. Failed attachments keep their status.
    public void ReturnToDraft(string scope, string profile, string text,
                              IReadOnlyList<DraftAttachment> attachments, bool setTextIfEmpty)
    {
        lock (_gate)
        {
            var d = DraftFor(scope);
            d.Profile = profile;
            var incoming = attachments.Select(a => a.Id).ToList();
            // Returned ids go first, and ids already in the draft follow without duplicates. For
            // example, draft [C, A] with returned [A, B] becomes [A, B, C].
            d.Ids = [.. incoming, .. d.Ids.Where(i => !incoming.Contains(i))];
            foreach (var a in attachments)
            {
                // The current record wins over the passed copy, so upload progress made since the
                // take is kept.
                var current = _items.GetValueOrDefault(a.Id) ?? a;
                if (current.Upload is UploadState.Uploading)
                    current = current with { Upload = UploadState.Ready };
                _items[a.Id] = current;
                _profiles[a.Id] = profile;
                if (current.Upload is UploadState.Waiting && !current.DefersUpload && !_queue.Contains(current.Id))
                    _queue.Add(current.Id);
            }
            // Text typed since the take is never overwritten. The returned text is used only when
            // asked and when the draft text is still empty.
            if (setTextIfEmpty && !string.IsNullOrEmpty(text) && d.Text.Length == 0) d.Text = text;
            d.UpdatedAt = Now();
        }
        DraftChanged?.Invoke(scope);
        Save();
        Pump();
    }

    public void Release(IEnumerable<string> ids)
    {
        // Copied to a list once because it is read again after the delay below.
        var list = ids.ToList();
        lock (_gate)
        {
            foreach (var id in list)
            {
                _items.Remove(id);
                _profiles.Remove(id);
                _sendRetried.Remove(id);
                _autoRetried.Remove(id);
            }
        }
        // Staging folders go after a short delay, unless the id was registered again meanwhile.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1_000);
            foreach (var id in list)
            {
                lock (_gate) { if (_items.ContainsKey(id)) continue; }
                TryDeleteFolder(Path.Combine(StagingRoot, id));
            }
        });
        Save();
    }

    public void Prioritize(string id)
    {
        lock (_gate)
        {
            // An id already queued moves to the front; for example, [X, Y, Z] with Z becomes [Z,
            // X, Y].
            if (_queue.Remove(id)) _queue.Insert(0, id);
            else if (_items.TryGetValue(id, out var a) && a.DefersUpload && a.Upload is UploadState.Waiting
                     && _current?.Id != id) _queue.Insert(0, id);
        }
        Pump();
    }

    private void Pump()
    {
        DraftAttachment item;
        string profile;
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Nothing starts after shutdown, while an upload runs, or while uploads are blocked.
            if (_shutDown || _current != null || !_connectionReady) return;
            // Pruning first lets the lookups below index _items directly.
            _queue.RemoveAll(i => !_items.ContainsKey(i));
            string id;
            while (true)
            {
                // Only waiting entries can start. Others stay queued until their state returns to
                // waiting.
                int idx = _queue.FindIndex(i => _items[i].Upload is UploadState.Waiting);
                if (idx < 0) return;
                id = _queue[idx];
                _queue.RemoveAt(idx);
                item = _items[id];
                // Links and entries without a local file are dropped from the queue without an
                // upload, and the loop tries the next entry.
                if (!(item.IsLink || item.LocalFile.Length == 0)) break;
            }
            profile = _profiles.GetValueOrDefault(id) ?? "";
            _items[id] = item with { Upload = new UploadState.Uploading(0, item.ByteSize) };
            cts = new CancellationTokenSource();
            // _current is set before the lock is released, so a concurrent Pump returns early.
            _current = (id, cts);
        }
        ItemChanged?.Invoke(item.Id);
        _ = Task.Run(async () =>
        {
            StagedFile? staged = null;
            Exception? failure = null;
            try
            {
                staged = await Stager.StageAsync(item.LocalFile, item.Name, profile,
                                                 (sent, total) => Progress(item.Id, sent, total), cts.Token);
            }
            catch (Exception e) { failure = e; }
            // The cancel flag is passed along separately, so a cancel counts even if Stager threw
            // some other exception. A successful stage still wins in UploadFinished.
            UploadFinished(item.Id, staged, failure, cts.IsCancellationRequested, profile);
        });
    }

    private void Progress(string id, long sent, long total)
    {
        long now = Environment.TickCount64;
        // Drops updates less than 100 ms after the last one, but never the final one where sent
        // reaches total.
        if (now - Interlocked.Read(ref _lastProgressTicks) < 100 && sent < total) return;   // 10/s cap
        Interlocked.Exchange(ref _lastProgressTicks, now);
        lock (_gate)
        {
            // Late callbacks are ignored after the item was removed or left the Uploading state.
            if (!_items.TryGetValue(id, out var a) || a.Upload is not UploadState.Uploading) return;
            _items[id] = a with { Upload = new UploadState.Uploading(sent, total) };
        }
        ItemChanged?.Invoke(id);
    }

    private void UploadFinished(string id, StagedFile? staged, Exception? failure, bool cancelled, string profile)
    {
        bool socketDead = false, autoRetry = false;
        lock (_gate)
        {
            // Only clears the slot if it still belongs to this id.
            if (_current?.Id == id) _current = null;
            if (!_items.TryGetValue(id, out var a))
            {
                // The item was removed mid-upload, so the staged result is released instead of
                // being recorded.
                if (staged != null) _ = Stager.ReleaseAsync(staged.Folder, profile);
            }
            else if (staged != null)
            {
                _items[id] = a with { Upload = new UploadState.Uploaded(staged.Path, staged.Folder) };
                _waitingTries = 0;
            }
            else if (cancelled || failure is OperationCanceledException)
            {
                _items[id] = a with { Upload = UploadState.Ready };
                _queue.Insert(0, id);
            }
            else if (failure is AttachmentUploadException u)
            {
                switch (u.Kind)
                {
                    // The item goes back to the front and uploads are blocked. If the socket still
                    // reports open, backoff probing starts; otherwise OnConnection resumes the
                    // queue when the connection reopens.
                    case AttachmentUploadException.Kinds.Waiting:
                        _items[id] = a with { Upload = UploadState.Ready };
                        _queue.Insert(0, id);
                        _connectionReady = false;
                        socketDead = _socketReady;
                        break;
                    // First Retryable failure: the item is marked Ready but not requeued yet. The
                    // delayed task below queues it after AutoRetryDelay if it is still waiting.
                    case AttachmentUploadException.Kinds.Retryable when !_autoRetried.Contains(id):
                        _autoRetried.Add(id);
                        _items[id] = a with { Upload = UploadState.Ready };
                        autoRetry = true;
                        break;
                    case AttachmentUploadException.Kinds.Retryable:
                    case AttachmentUploadException.Kinds.SessionEnded:
                        _items[id] = a with { Upload = new UploadState.Failed(u.Reason, true) };
                        break;
                    default:
                        _items[id] = a with { Upload = new UploadState.Failed(u.Reason, false) };
                        break;
                }
            }
            else _items[id] = a with { Upload = new UploadState.Failed(AttachmentUploadException.Connection(a.Name).Reason, true) };
        }
        // Read after the lock is released. Waiters wake only on a final state or removal, so they
        // stay parked through automatic and backoff retries.
        bool terminal = Item(id)?.Upload is UploadState.Uploaded or UploadState.Failed;
        if (terminal || Item(id) == null) ResumeWaiters(id);
        ItemChanged?.Invoke(id);
        Save();
        if (socketDead) RetryWhileSocketReady();
        if (autoRetry)
            _ = Task.Run(async () =>
            {
                await Task.Delay(AutoRetryDelay);
                lock (_gate) if ((_items.GetValueOrDefault(id)?.Upload is UploadState.Waiting) && !_queue.Contains(id)) _queue.Add(id);
                Pump();
            });
        // Starts the next item. It returns at once if uploads are blocked.
        Pump();
    }

    private void RetryWhileSocketReady()
    {
        TimeSpan delay;
        CancellationTokenSource cts;
        lock (_gate)
        {
            _waitingRetry?.Cancel();
            // The index is capped at the last entry. With the defaults, tries 0, 1, 2 wait 2, 5,
            // 10 s, and every later try waits 30 s.
            delay = WaitingBackoff[Math.Min(_waitingTries, WaitingBackoff.Length - 1)];
            _waitingTries++;
            _waitingRetry = cts = new CancellationTokenSource();
        }
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, cts.Token); } catch (OperationCanceledException) { return; }
            lock (_gate)
            {
                // After the delay, uploads are re-enabled only if the socket is still open and
                // nothing else has re-enabled them. A new Waiting failure then schedules the next,
                // longer delay.
                if (_shutDown || !_socketReady || _connectionReady) return;
                _connectionReady = true;
            }
            Pump();
        });
    }

    private void ResumeWaiters(string id)
    {
        List<TaskCompletionSource>? waiters;
        // The whole list is removed, so each completion source fires exactly once.
        lock (_gate) _waiters.Remove(id, out waiters);
        foreach (var w in waiters ?? []) w.TrySetResult();
    }

    /// A send waiting on an unfinished attachment — waits for the upload via completion handles.
    public async Task<StagedFile> AwaitUploadedAsync(string id, bool retryFailed)
    {
        // Each pass re-reads the state under the lock. It either returns, throws, requeues once,
        // or parks on a completion source until ResumeWaiters wakes it, then loops.
        while (true)
        {
            Task done;
            lock (_gate)
            {
                if (_stopRequested.Contains(id)) throw AttachmentUploadException.Stopped();
                if (_shutDown || !_items.TryGetValue(id, out var a))
                    throw new AttachmentUploadException(AttachmentUploadException.Kinds.Final,
                        "This attachment is no longer on this PC.");
                switch (a.Upload)
                {
                    case UploadState.Uploaded up:
                        return new StagedFile(up.Path, up.Folder);
                    // One requeue per send for a retryable failure. A second failure in the same
                    // send throws SessionEnded.
                    case UploadState.Failed f when retryFailed && f.Retryable && !_sendRetried.Contains(id):
                        _sendRetried.Add(id);
                        done = Task.CompletedTask;   // the loop re-reads after this round-trip
                        break;
                    case UploadState.Failed f:
                        throw new AttachmentUploadException(f.Retryable
                            ? AttachmentUploadException.Kinds.SessionEnded : AttachmentUploadException.Kinds.Final, f.Reason);
                    default:
                        // Continuations run asynchronously, so TrySetResult in ResumeWaiters
                        // doesn't run this send inline on the caller's thread.
                        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        if (!_waiters.TryGetValue(id, out var list)) _waiters[id] = list = [];
                        list.Add(tcs);
                        done = tcs.Task;
                        break;
                }
            }
            // Retry with false marks the auto-retry as used, so another Retryable failure fails
            // right away. Prioritize puts the item first, and the next pass parks on it.
            if (done.IsCompleted) { Retry(id, false); Prioritize(id); continue; }
            Prioritize(id);
            await done;
        }
    }

    public void InterruptWaits(IEnumerable<string> ids)
    {
        var list = ids.ToList();
        // The ids stay stopped until SendEnded, so later calls for them throw at once as well.
        lock (_gate) _stopRequested.UnionWith(list);
        foreach (var id in list) ResumeWaiters(id);   // their send loops throw "stopped" instead of reconnecting
    }

    public void SendEnded(IEnumerable<string> ids)
    {
        // Clears the per-send flags, so a later send can retry and wait again.
        lock (_gate)
            foreach (var id in ids) { _sendRetried.Remove(id); _stopRequested.Remove(id); }
    }

    /// At most 180 UTF-8 bytes, keeping a short extension; no control characters, quotes,
    /// colons or path separators.
    public static string SafeName(string raw)
    {
        // Backslashes count as separators and only the last segment is kept; "C:\a\b.txt" becomes
        // "b.txt".
        string baseName = raw.Replace('\\', '/');
        int slash = baseName.LastIndexOf('/');
        baseName = baseName[(slash + 1)..];
        string s = string.Concat(baseName.EnumerateRunes().Where(r => !Rune.IsControl(r)
            && r.Value is not ('"' or '/' or ':' or '\\')).Select(r => r.ToString()));
        if (s.Length == 0 || s is "." or "..") return "attachment";
        var utf = Encoding.UTF8;
        if (utf.GetByteCount(s) <= 180) return s;
        // The extension is kept only if it is at most 32 bytes. For example, a 200-byte ASCII name
        // ending ".pdf" keeps 176 bytes of stem plus ".pdf", giving 180 bytes.
        string dotExt = MediaKinds.Ext(s) is { Length: > 0 } e && utf.GetByteCount(e) <= 32 ? s[s.LastIndexOf('.')..] : "";
        string stem = dotExt.Length > 0 ? s[..^dotExt.Length] : s;
        var sb = new StringBuilder();
        int max = 180 - utf.GetByteCount(dotExt);
        foreach (var r in stem.EnumerateRunes())
        {
            // Cuts at whole runes, so no multi-byte character is split.
            if (utf.GetByteCount(sb.ToString()) + r.Utf8SequenceLength > max) break;
            sb.Append(r.ToString());
        }
        return sb + dotExt;
    }

    public static string Stem(string name)
    {
        int dot = name.LastIndexOf('.');
        // A dot at index 0 doesn't count; ".env" stays ".env" and "a.b.jpg" gives "a.b". An empty
        // stem becomes "photo".
        string stem = dot > 0 ? name[..dot] : name;
        return stem.Length == 0 ? "photo" : stem;
    }

    private static void TryDeleteFolder(string folder)
    {
        // Failures are ignored, and the folder is left for a later Sweep.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Mutable and only touched under _gate. The order of Ids is the order of the tiles.
    /// </summary>
    private sealed class Draft
    {
        public string Text = "";
        public List<string> Ids = [];
        public string Profile = "";
        public double UpdatedAt;   // Unix seconds; 0 when unknown
    }

    /// <summary>
    /// The account's folder. SignedOut deletes it together with drafts.json, uploads, media and
    /// staging.
    /// </summary>
    private string _root;
    private string DraftsFile => Path.Combine(_root, "drafts.json");

    /// <summary>
    /// Serialises file writes so two saves never interleave on the .partial file.
    /// </summary>
    private readonly object _saveGate = new();

    /// <summary>Writes every draft to drafts.json, beside and then into place.</summary>
    private void Save()
    {
        // The snapshot is taken under _gate, and the file is written outside it under _saveGate.
        var chats = new JsonObject();
        lock (_gate)
        {
            foreach (var (scope, d) in _drafts)
            {
                // Empty drafts are not kept.
                if (d.Text.Length == 0 && d.Ids.Count == 0) continue;
                var list = new JsonArray();
                foreach (var id in d.Ids)
                    if (_items.TryGetValue(id, out var a) && !a.IsPreparing) list.Add(ToJson(a));
                chats[scope] = new JsonObject { ["text"] = d.Text, ["profile"] = d.Profile,
                                                ["updatedAt"] = d.UpdatedAt, ["attachments"] = list };
            }
        }
        string text = new JsonObject { ["chats"] = chats }.ToJsonString();
        lock (_saveGate)
        {
            try
            {
                Directory.CreateDirectory(_root);
                string partial = DraftsFile + ".partial";
                // The text is written to a .partial file and then moved over the real one, so
                // drafts.json is never half-written. I/O and permission errors are ignored.
                File.WriteAllText(partial, text);
                File.Move(partial, DraftsFile, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Deletes the staging folders no draft attachment holds any more.</summary>
    private void Sweep()
    {
        if (!Directory.Exists(StagingRoot)) return;
        foreach (var folder in Directory.EnumerateDirectories(StagingRoot))
        {
            string id = Path.GetFileName(folder);
            // The folder name is an attachment id. A folder is kept while that id is registered or
            // still preparing.
            lock (_gate) { if (_shutDown || _items.ContainsKey(id) || _preparations.ContainsKey(id)) continue; }
            TryDeleteFolder(folder);
        }
    }

    private void Load()
    {
        // Called from the constructor before any other thread can see the center, so it takes no
        // lock. An unreadable file simply leaves no drafts.
        JsonNode? doc = null;
        try { if (File.Exists(DraftsFile)) doc = J.Parse(File.ReadAllText(DraftsFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var chats = J.Obj(doc, "chats");
        if (chats is null) return;
        foreach (var (scope, node) in chats)
        {
            var d = new Draft { Text = J.Str(node, "text") ?? "", Profile = J.Str(node, "profile") ?? "",
                                UpdatedAt = J.Num(node, "updatedAt")! ?? 0 };
            foreach (var an in J.Arr(node, "attachments") ?? [])
            {
                var a = FromJson(an);
                if (a == null) continue;
                // Entries whose local file is gone are dropped, unless they are links.
                if (!(a.IsLink || File.Exists(a.LocalFile))) continue;
                // A send in flight belongs to the process that ran it — nothing's sending in this one.
                if (a.Upload is UploadState.Preparing or UploadState.Uploading) a = a with { Upload = UploadState.Ready };
                _items[a.Id] = a;
                _profiles[a.Id] = d.Profile;
                d.Ids.Add(a.Id);
                // The queue is rebuilt from the saved waiting entries, in draft order.
                if (a.Upload is UploadState.Waiting && !a.DefersUpload) _queue.Add(a.Id);
            }
            _drafts[scope] = d;
        }
    }

    // One attachment as stored in drafts.json; anything not uploaded or failed is stored as waiting.
    internal static JsonObject ToJson(DraftAttachment a)
    {
        var n = new JsonObject { ["id"] = a.Id, ["kind"] = a.Kind.ToString(), ["name"] = a.Name,
                                 ["localFile"] = a.LocalFile, ["byteSize"] = a.ByteSize };
        // Pixel sizes and refText are written only when present.
        if (a.PixelWidth is { } w) n["w"] = w;
        if (a.PixelHeight is { } h) n["h"] = h;
        if (a.RefText is { } t) n["refText"] = t;
        n["upload"] = a.Upload switch
        {
            UploadState.Uploaded u => new JsonObject { ["state"] = "uploaded", ["path"] = u.Path, ["folder"] = u.Folder },
            UploadState.Failed f => new JsonObject { ["state"] = "failed", ["reason"] = f.Reason, ["retryable"] = f.Retryable },
            _ => new JsonObject { ["state"] = "waiting" },
        };
        return n;
    }

    internal static DraftAttachment? FromJson(JsonNode? n)
    {
        var id = J.Str(n, "id");
        // A missing id or an unknown kind returns null, and Load skips that entry.
        if (id == null || !Enum.TryParse<DraftKind>(J.Str(n, "kind"), out var kind)) return null;
        var up = J.Obj(n, "upload");
        // "uploaded" without a path, or any unknown state, loads as Ready.
        UploadState st = J.Str(up, "state") switch
        {
            "uploaded" when J.Str(up, "path") is { } p => new UploadState.Uploaded(p, J.Str(up, "folder") ?? ""),
            "failed" => new UploadState.Failed(J.Str(up, "reason") ?? "", J.Bool(up, "retryable") ?? false),
            _ => UploadState.Ready,
        };
        return new DraftAttachment(id, kind, J.Str(n, "name") ?? "attachment", J.Str(n, "localFile") ?? "",
            J.Int(n, "byteSize") ?? 0, J.Int(n, "w") is { } w ? (int)w : null, J.Int(n, "h") is { } h ? (int)h : null, st, J.Str(n, "refText"));
    }

    public void Dispose()
    {
        List<string> waiterIds;
        lock (_gate)
        {
            // Runs once; later calls return immediately.
            if (_shutDown) return;
            _shutDown = true;
            // The upload task's UploadFinished still runs later. It finds the slot already
            // cleared, and Pump refuses to start anything.
            _current?.Token.Cancel();
            _current = null;
            foreach (var src in _preparations.Values) src.Cancel();   // normalises die with the center
            _preparations.Clear();
            _waitingRetry?.Cancel();
        }
        Client.Rpc.StateChanged -= OnConnection;
        lock (_gate) waiterIds = [.. _waiters.Keys];
        // Woken sends see _shutDown and throw Final.
        foreach (var id in waiterIds) ResumeWaiters(id);   // parked sends end instead of leaking
    }

    // One center per account, keyed by AccountId.
    private static readonly Dictionary<string, AttachmentCenter> Centers = new();
    public static AttachmentCenter For(TaltedexClient client, string accountsRoot)
    {
        lock (Centers)
        {
            // A stored center is reused only for the same client instance. Otherwise it is
            // disposed and replaced, under the same lock.
            if (Centers.TryGetValue(client.AccountId, out var c) && ReferenceEquals(c.Client, client)) return c;
            c?.Dispose();
            return Centers[client.AccountId] = new AttachmentCenter(client, Path.Combine(accountsRoot, AccountKey(client.AccountId)));
        }
    }
    public static AttachmentCenter? Existing(string accountId) { lock (Centers) return Centers.GetValueOrDefault(accountId); }

    /// <summary>
    /// The account signed out: its center stops, and its drafts, staged copies and kept files on
    /// this PC go with it.
    /// </summary>
    public static void SignedOut(string? accountId)
    {
        // Empty or unknown accounts do nothing. Otherwise the center is disposed before its whole
        // folder is deleted.
        if (string.IsNullOrEmpty(accountId)) return;
        AttachmentCenter? center;
        lock (Centers) Centers.Remove(accountId, out center);
        if (center is null) return;
        center.Dispose();
        TryDeleteFolder(center._root);
    }

    /// <summary>
    /// The first 24 hex characters of the SHA-256 hash of the UTF-8 id, lower-cased, so the same id
    /// always maps to the same folder name.
    /// </summary>
    public static string AccountKey(string id) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..24].ToLowerInvariant();
}
