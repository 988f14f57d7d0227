/*
 * Tracks side threads per account by keeping in-memory entries (live, released or read back from
 * the server) together with a disk-persisted list of thread links. Listing threads first adopts
 * server-listed rows and persisted links into entries, then reads released histories in the
 * background. Starting a thread creates a session through the factory or the gateway, records its
 * link and adopts it as a live session. While a parent is busy, a per-scope busy latch and an
 * availability probe send follow-up messages into one thread until the parent is reachable again.
 * One lock guards all shared state, and the `Changed` event is always raised outside it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Chat;

/// <summary>Live Thread sessions for one account. Only a few idle sessions stay live at once.</summary>
public sealed class ThreadStore
{
    /// <summary>
    /// Cap on idle live sessions. `Trim` keeps only the four most recently changed idle sessions,
    /// and `ReleaseOldestIdleIfCrowded` frees one when four or more are already idle.
    /// </summary>
    public const int IdleLive = 4;
    /// <summary>
    /// Delay before each pass of an availability probe, including the first pass.
    /// </summary>
    public TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Guards every collection below and every mutable `Entry` and `BusyLatch` field; awaits and
    /// event raises happen outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every known thread, live or released, in insertion order; listings sort by `StartedAt`, not
    /// by position here.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// At most one busy latch per scope key, naming the thread that takes sends while that parent
    /// is busy.
    /// </summary>
    private readonly Dictionary<string, BusyLatch> _busyThreads = [];
    /// <summary>
    /// Scopes whose busy routing was switched off; a new busy take or an automatic unlatch clears
    /// the entry.
    /// </summary>
    private readonly HashSet<string> _optedOutScopes = [];
    /// <summary>
    /// One cancellation source per scope for the running availability probe.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _availabilityProbes = [];
    /// <summary>
    /// Per scope, the keys of up to four recent busy threads whose results have not yet been turned
    /// into a context note.
    /// </summary>
    private readonly Dictionary<string, List<string>> _pendingReconciliation = [];
    /// <summary>
    /// A consumed note put back after a failed route; it is handed out before any pending keys are
    /// considered.
    /// </summary>
    private readonly Dictionary<string, string> _restoredReconciliation = [];

    /// <summary>
    /// Backing store for the link list, which survives restarts, unlike the entries.
    /// </summary>
    private readonly IDeviceStore _disk;
    private readonly string _diskKey;
    /// <summary>
    /// Persisted links, newest first, capped at 200; replaced wholesale by merges, so read it only
    /// under the lock.
    /// </summary>
    private List<BotThreadLink> _links;

    /// <summary>
    /// Gateway client used to create, open and read sessions when no factory is set.
    /// </summary>
    public TaltedexClient? Client { get; set; }
    /// <summary>
    /// When set, takes precedence over `Client` everywhere; it receives the profile, the stored id,
    /// the title and the creation parameters.
    /// </summary>
    public Func<string, string, string, JsonObject, ChatSession>? ThreadSessionFactory { get; set; }
    /// <summary>
    /// Raised with the affected profile after any change that a thread panel should redraw.
    /// </summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Falls back to an in-memory store, so links then last only as long as this object; the links
    /// are loaded straight away.
    /// </summary>
    public ThreadStore(string accountId, IDeviceStore? disk = null)
    {
        _disk = disk ?? new MemoryDeviceStore();
        _diskKey = "threads-" + accountId;
        _links = LoadLinks();
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the list keeps
    /// changing.
    /// </summary>
    public IReadOnlyList<BotThreadLink> Links
    { get { lock (_gate) return [.. _links]; } }

    /// <summary>
    /// Missing or empty stored text yields an empty list rather than a parse.
    /// </summary>
    private List<BotThreadLink> LoadLinks()
    {
        var raw = _disk.Read(_diskKey);
        return string.IsNullOrEmpty(raw) ? [] : BotThreadLink.Decode(J.Parse(raw));
    }

    /// <summary>
    /// The caller must hold `_gate`; the whole list is rewritten on every save.
    /// </summary>
    private void SaveLinksLocked()
    {
        var arr = new JsonArray();
        foreach (var link in _links) arr.Add(link.ToJson());
        _disk.Write(_diskKey, arr.ToJsonString());
    }

    /// <summary>
    /// Replaces any link with the same profile and stored id, puts the new one first, and drops the
    /// oldest beyond 200. For example, 200 links plus a new one trims the last entry and leaves
    /// 200.
    /// </summary>
    public void RecordBotThread(BotThreadLink link)
    {
        lock (_gate)
        {
            _links.RemoveAll(x => x.Profile == link.Profile && x.StoredId == link.StoredId);
            _links.Insert(0, link);
            if (_links.Count > 200) _links.RemoveRange(200, _links.Count - 200);
            SaveLinksLocked();
        }
    }

    /// <summary>
    /// The merge result fully replaces the local list and is persisted immediately.
    /// </summary>
    public void MergeSyncedLinks(IReadOnlyList<BotThreadLink> remote, IReadOnlyList<BotThreadLink>? @base, BotThreadLink.MergePolicy policy)
    {
        lock (_gate)
        {
            _links = BotThreadLink.Merged(_links, remote, @base, policy);
            SaveLinksLocked();
        }
    }

    /// <summary>
    /// Bot chats share one scope per profile, and saved sessions use their stored id. An unsaved
    /// session falls back to its identity hash, so that scope follows the object, not its content.
    /// </summary>
    public static string ScopeKey(ChatSession parent)
        => parent.IsBotChat ? "bot:" + parent.Profile
            : !string.IsNullOrEmpty(parent.StoredId) ? "session:" + parent.StoredId
            : "ephemeral:" + RuntimeHelpers.GetHashCode(parent);

    /// <summary>
    /// Collects the ids a thread may name as its parent. The result can be empty for an unsaved
    /// non-bot parent, in which case only parentless entries in a bot chat match.
    /// </summary>
    public static HashSet<string> ParentIds(ChatSession parent, string? canonicalSessionId = null)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(parent.StoredId)) ids.Add(parent.StoredId);
        if (parent.IsBotChat && !string.IsNullOrEmpty(canonicalSessionId)) ids.Add(canonicalSessionId);
        return ids;
    }

    /// <summary>Whether a session is a thread, answering from stores alone.</summary>
    public bool IsThreadSession(string storedId, string profile, string? canonicalSessionId = null, Taltedex.Core.Sessions.SidebarSessionRow? row = null)
    {
        // Entries and links are checked under the lock; the canonical-row check below needs no
        // shared state, so it runs after the lock is released.
        lock (_gate)
        {
            // Live and restored entries both know their chat.
            if (_entries.Any(e => e.Profile == profile && (e.StoredId == storedId || e.Live?.StoredId == storedId)))
                return true;
            // Recorded links, so a session already dropped from the sidebar list is still known.
            if (_links.Any(l => l.Profile == profile && l.StoredId == storedId))
                return true;
        }
        // The Bot chat's canonical thread, identified by the row itself.
        if (!string.IsNullOrEmpty(canonicalSessionId) && row?.ParentSessionId == canonicalSessionId)
            return true;
        // A session with no entry, no link and no matching canonical parent is treated as an
        // ordinary session.
        return false;
    }

    /// <summary>Without loading any conversation.</summary>
    public List<Taltedex.Core.Sessions.SidebarSessionRow> FilterOutThreads(
        IEnumerable<Taltedex.Core.Sessions.SidebarSessionRow> rows,
        IReadOnlyDictionary<string, string>? canonicalByProfile = null)
    {
        // Rows are kept in their input order; only rows recognised as threads are dropped.
        var kept = new List<Taltedex.Core.Sessions.SidebarSessionRow>();
        foreach (var row in rows)
        {
            // A profile with no canonical id leaves `canonical` null, so only the stores decide
            // for that row.
            string? canonical = null;
            canonicalByProfile?.TryGetValue(row.Profile, out canonical);
            // Each row takes the lock separately, so a large listing never holds it for the whole
            // pass.
            if (!IsThreadSession(row.Id, row.Profile, canonical, row))
                kept.Add(row);
        }
        return kept;
    }

    /// <summary>
    /// Optional listed rows are adopted before the snapshot, so newly listed children appear in
    /// this same result.
    /// </summary>
    public List<ChatThread> Threads(string profile, IReadOnlySet<string> parentIds, bool isBotChat = true,
        IEnumerable<Taltedex.Core.Sessions.SidebarSessionRow>? listedRows = null,
        Func<string, bool>? isSessionWorking = null)
    {
        // Adopting may start background reads; their results arrive later through `Changed`.
        if (listedRows is not null)
            AdoptListed(profile, parentIds, isBotChat, listedRows);
        lock (_gate)
        {
            // Sorted by start time, so threads show in the order they were opened, whatever order
            // they were adopted in.
            return _entries.Where(e => e.Profile == profile && Belongs(e, parentIds, isBotChat))
                .OrderBy(e => e.StartedAt).Select(e => ToChatThread(e, isSessionWorking)).ToList();
        }
    }

    /// <summary>
    /// An entry with no parent id belongs only to a bot chat; otherwise its parent id must be among
    /// the given ids.
    /// </summary>
    private static bool Belongs(Entry entry, IReadOnlySet<string> parentIds, bool isBotChat)
    {
        var parent = entry.ParentId;
        return parent is null ? isBotChat : parentIds.Contains(parent);
    }

    /// <summary>
    /// Builds the view from the live session when there is one, and from the entry's kept copy when
    /// it has been released.
    /// </summary>
    private static ChatThread ToChatThread(Entry entry, Func<string, bool>? isSessionWorking)
    {
        var live = entry.Live;
        // Live title first, then the listed row title, skipping blank text, the bare "Thread"
        // placeholder and titles inherited from the bot chat; if none passes, the title is null.
        var title = new[] { live?.Title, entry.RowTitle }
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && t!.Trim() != "Thread" && !ThreadRules.IsInheritedBotChatTitle(t!));
        var spoken = live?.Messages ?? entry.Kept;
        // A live thread runs while busy, or while it is still empty with no problem, such as just
        // after opening. A released thread runs only if the callback says its stored id is
        // working; with no callback it is idle.
        var running = live is not null
            ? live.Busy || (spoken.Count == 0 && live.ThreadProblem is null)
            : entry.StoredId is not null
                && (isSessionWorking?.Invoke(entry.StoredId) ?? false);
        // The stored id prefers the live session's value, because the entry may not have learned
        // it yet.
        return new ChatThread(entry.Key, live?.StoredId ?? entry.StoredId, title, entry.StartedAt,
            entry.AnchorMessageId, entry.AnchorRow, spoken,
            running, live?.ThreadProblem ?? entry.Problem);
    }


    /// <summary>
    /// Turns server-listed children into entries and queues history reads for released ones whose
    /// listing changed.
    /// </summary>
    public void AdoptListed(string profile, IReadOnlySet<string> parentIds, bool isBotChat,
        IEnumerable<Taltedex.Core.Sessions.SidebarSessionRow> listedRows)
    {
        // The session list is the committed fact of a thread: messages
        // sent on the wire, optimistic bubbles excluded.
        var byId = new Dictionary<string, Taltedex.Core.Sessions.SidebarSessionRow>(StringComparer.Ordinal);
        // If an id is listed twice, the later row wins.
        foreach (var row in listedRows) byId[row.Id] = row;

        // A reading thread is never rewritten by another read, so a
        // standing read cannot clobber the one a send just started.
        var toRead = new List<(Entry entry, string stamp)>();
        // All entry changes happen under one lock hold; the queued reads start only after it is
        // released.
        lock (_gate)
        {
            // Every link whose child the server still lists, whatever Bot
            // the link records: a rename carries a thread across Bots.
            foreach (var link in _links.Where(l => l.Profile == profile && parentIds.Contains(l.ParentId)))
            {
                // A link whose child is no longer listed, or is archived, is skipped; a null
                // archived flag counts as not archived.
                if (!byId.TryGetValue(link.StoredId, out var linkedRow) || linkedRow.Archived == true) continue;
                Remember(linkedRow, link.ParentId, link.AnchorRow, link.StartedAt);
            }
            // Only a bot chat also adopts rows that name the parent themselves, without a recorded
            // link.
            if (isBotChat)
                foreach (var row in byId.Values.Where(r => r.Profile == profile && r.Archived != true))
                {
                    var parent = row.ParentSessionId;
                    if (parent is not null && parentIds.Contains(parent))
                        Remember(row, parent);
                }
        }
        // Each read runs unawaited; failures reset the entry's reading flag so a later listing can
        // retry.
        foreach (var (entry, stamp) in toRead)
            _ = ReadEntryAsync(entry, stamp);

        // Runs inside the caller's lock and adds to that call's read queue.
        void Remember(Taltedex.Core.Sessions.SidebarSessionRow row, string? parent,
            int? linkedAnchorRow = null, double? linkedStartedAt = null)
        {
            // Matches by either the entry's stored id or its live session's stored id, because a
            // fresh live session may know its id first.
            var entry = _entries.FirstOrDefault(e => e.Profile == profile && (e.StoredId == row.Id || e.Live?.StoredId == row.Id));
            if (entry is null)
            {
                // Start-time fallback order is link, row start, last activity, then now, all in
                // Unix seconds. The cast drops fractions, so 12.9 becomes 12.
                var started = linkedStartedAt ?? row.StartedAt ?? row.LastActive ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Mirrors `ScopeKey`: a bot parent gives "bot:" plus the profile, and a saved
                // session gives "session:" plus its id.
                var scope = isBotChat ? "bot:" + profile : "session:" + parent;
                // Adopted entries use the server row id as their key.
                entry = new Entry(row.Id, profile, scope, parent, row.Id, DateTimeOffset.FromUnixTimeSeconds((long)started));
                _entries.Add(entry);
            }
            else if (entry.StoredId is null)
                entry.StoredId = row.Id;
            // A thread's server anchor never moves, but a restarted Taltedex loses
            // the in-memory row map. The persisted link is the more durable fact.
            if (entry.AnchorRow is null && linkedAnchorRow is not null)
                entry.AnchorRow = linkedAnchorRow;
            // The row title is refreshed on every listing, but `ToChatThread` prefers the live
            // title.
            entry.RowTitle = row.Title;
            // Live sessions already hold their messages, so no read is queued.
            if (entry.Live is not null) return;
            // The stamp joins last activity and message count, with missing values shown as 0 (for
            // example "0|0"). A read is queued only when the stamp changed and no read is already
            // running.
            var stamp = $"{row.LastActive.GetValueOrDefault()}|{row.MessageCount.GetValueOrDefault()}";
            if (entry.ReadStamp == stamp || entry.Reading) return;
            entry.Reading = true;
            toRead.Add((entry, stamp));
        }
    }

    /// <summary>
    /// Fetches a released thread's latest history and stores it as the entry's kept messages.
    /// </summary>
    private async Task ReadEntryAsync(Entry entry, string stamp)
    {
        var client = Client;
        var storedId = entry.StoredId;
        // Without a client or stored id the flag is cleared but no stamp is recorded, so the next
        // listing tries again.
        if (client is null || string.IsNullOrEmpty(storedId)) { lock (_gate) entry.Reading = false; return; }
        try
        {
            // Asks for the latest 200 messages of this profile, including compacted ones.
            var query = new List<KeyValuePair<string, string>>
            {
                new("profile", entry.Profile), new("limit", "200"),
                new("order", "latest"), new("include_compacted", "true"),
            };
            // A response without a "messages" array is read as an empty history.
            var vals = J.Arr(await client.Session.GetJsonAsync(
                "/api/sessions/" + Uri.EscapeDataString(storedId) + "/messages", query), "messages")
                ?? new JsonArray();
            // Turns the fetcher cannot describe become one named notice, never
            // an invented transcript: empty stays empty.
            var read = ThreadFetch.Read(vals);
            // The stamp is recorded even if the session went live meanwhile, so the same listing
            // does not trigger another read.
            lock (_gate)
            {
                entry.Reading = false;
                entry.ReadStamp = stamp;
                if (entry.Live is not null) return; // adopted while we read
                // Replaces the kept messages entirely, and also bumps `LastChange`, which affects
                // trimming order.
                entry.Kept = [.. read.Messages];
                // The anchor changes only when the history reports one; otherwise the earlier
                // anchor stays.
                if (read.AnchorRow is { } row) entry.AnchorRow = row;
                entry.LastChange = DateTimeOffset.UtcNow;
            }
            // Raised only when kept messages were actually replaced.
            Changed?.Invoke(entry.Profile);
        }
        catch
        {
            // Any failure leaves the stamp unchanged, so the next listing with the same stamp
            // queues the read again.
            lock (_gate) entry.Reading = false; // offline now; the next listing retries
        }
    }

    /// <summary>
    /// Opens a thread from the parent's button. It returns the entry key in every case, and
    /// failures are shown as the entry's problem rather than thrown.
    /// </summary>
    public async Task<string> StartAsync(string text, ChatSession parent, ChatMessage? anchor,
        string? display = null, IReadOnlyList<ChatPart>? attachments = null,
        string? leavingOutLocalId = null, string? busyReason = null, CancellationToken ct = default)
    {
        // Captured before the await, so the link uses the parent id as it was when the thread
        // started.
        var parentStored = parent.StoredId;
        // The pair must contain exactly what the bubble shows: the bubble has
        // already been added to the parent, so excluding it avoids a duplicate question.
        var pair = parent.Messages
            .Where(m => m.Id != leavingOutLocalId)
            .ToList();
        // A bot's thinking is seeded even when this particular
        // exchange is very fast: the answer may already be back essentially at the
        // send, so it cannot be read as a signal about the model.
        bool hadReply = parent.Busy || parent.ExternalWorking;
        // Seed rows come from the parent's messages, the anchor row and the busy reason; whether a
        // reply was in progress shapes the seed.
        var rows = ThreadSeed.Rows(pair, hadReply, (int?)anchor?.RowId, busyReason);
        // Every new thread is created with the placeholder title "Thread", which the title rules
        // above skip.
        var extra = new JsonObject { ["profile"] = parent.Profile, ["title"] = "Thread" };
        // Seed messages are sent only when there is something to seed.
        if (rows.Count > 0) extra["messages"] = ThreadSeed.Params(rows);

        var scope = ScopeKey(parent);
        // A fresh key independent of any server id; the parent id stays null for an unsaved
        // parent, and the stored id stays null until creation succeeds.
        var entry = new Entry("thread-" + Guid.NewGuid().ToString("N"), parent.Profile, scope,
            string.IsNullOrEmpty(parentStored) ? null : parentStored, null, DateTimeOffset.UtcNow)
        { AnchorMessageId = anchor?.Id, AnchorRow = (int?)anchor?.RowId };
        // Added before creation, so the panel shows the thread, and any failure recorded on it,
        // while the gateway call runs.
        lock (_gate) _entries.Add(entry);

        ChatSession? live = null;
        string? storedId;
        if (ThreadSessionFactory is not null)
        {
            // Factory sessions get a local id: "thread-local-" plus the first eight hex digits of
            // a new GUID.
            storedId = "thread-local-" + Guid.NewGuid().ToString("N")[..8];
            live = ThreadSessionFactory(parent.Profile, storedId, "Thread", extra);
        }
        else if (Client is { } client)
        {
            JsonNode? created;
            try
            {
                // Waits up to 60 seconds for creation; the working directory is passed only when
                // it is not blank.
                created = await SessionCreate.CallAsync(client.Rpc.RequestAsync, extra, parent.Profile,
                    TimeSpan.FromSeconds(60), string.IsNullOrWhiteSpace(parent.Cwd) ? null : parent.Cwd, ct);
            }
            catch (Exception ex)
            {
                // The entry stays in the list carrying the error message, so the failure is
                // visible in the panel.
                lock (_gate) entry.Problem = ex.Message;
                Changed?.Invoke(parent.Profile);
                return entry.Key;
            }
            // Prefers the stored session id and falls back to the plain session id.
            storedId = J.Text(created, "stored_session_id") ?? J.Text(created, "session_id");
            if (!string.IsNullOrEmpty(storedId)) live = client.OpenChat(parent.Profile, storedId, "Thread");
        }
        else
        {
            // With neither a client nor a factory the thread cannot start; the entry remains with
            // this problem.
            lock (_gate) entry.Problem = "Not connected to the gateway.";
            Changed?.Invoke(parent.Profile);
            return entry.Key;
        }
        if (live is null || string.IsNullOrEmpty(storedId))
        {
            // Covers a missing id as well as a session that could not be opened.
            lock (_gate) entry.Problem = "The gateway didn’t start a new chat.";
            Changed?.Invoke(parent.Profile);
            return entry.Key;
        }
        lock (_gate)
        {
            // If the scope's busy latch names this entry by key, it also learns the stored id, so
            // later lookups can match by either.
            entry.StoredId = storedId;
            if (_busyThreads.TryGetValue(scope, out var placeholderLatch) &&
                placeholderLatch.Key == entry.Key)
                placeholderLatch.StoredId = storedId;
        }
        // A link is persisted only when the parent has a stored id. Its start time is in seconds
        // with millisecond fractions, for example 1500 ms becomes 1.5.
        if (!string.IsNullOrEmpty(entry.ParentId))
            RecordBotThread(new BotThreadLink(storedId!, entry.Profile, entry.ParentId!,
                entry.StartedAt.ToUnixTimeMilliseconds() / 1000.0, entry.AnchorRow));
        // Must run before the send, so the change hook and the thread flags are in place when the
        // first reply streams in.
        Adopt(live, entry);
        // The reply must not narrate in the parent mid-turn: the parent does the SPEAKING,
        // the child answers on its own surface. The anchor links back, so the
        // reader always sees where the thing they asked about came up.
        live.ListenOffScreen();
        // Detached: an awaited send would pin the button's await, and a relayed
        // turn is awaited again by its origin — one thread would block every
        // thread from this surface.
        _ = Task.Run(async () => { try { await live.SendAsync(text, ct, display: display); } catch { } }, ct);
        // The new session is busy, so trimming can only release other, idle threads.
        Trim();
        Changed?.Invoke(parent.Profile);
        // The caller gets the key, which `GetOrOpenSession` and `Name` accept.
        return entry.Key;
    }

    /// <summary>The ONE wiring path: the native button and the relayed command
    /// both call this, so they cannot disagree about what a thread is.</summary>
    public void WireParent(ChatSession parent)
    {
        // A thread session never gets busy routing hooks, and its own thread control is switched
        // off instead.
        if (parent.IsThread) { parent.DisableThreads(); return; } // the rule, not the caller
        // ONE routing path. TakeBusySend is called only from the busy branch,
        // so "is there a busy latch" and "should this be routed" are the same thing.
        parent.OnBusyThreadSend = payload => TakeBusySend(payload, parent);
        // Lets the parent ask whether its next send should go to the busy thread.
        parent.ShouldRouteToBusyThread = () => ShouldRouteToBusyThread(parent);
        // The parent takes a one-time note about finished busy threads for its next send.
        parent.ConsumeThreadContextNote = () => ConsumeReconciliationNote(parent);
        // The parent hands the note back when that send failed to go through.
        parent.RestoreThreadContextNote = note => RestoreReconciliationNote(parent, note);
        // Ends any latch once the parent's own reply has landed.
        parent.OnMainReplyLanded = () => NoteMainReplyLanded(parent);
        // Idle transitions of external work release the latch; busy ones only trigger a redraw.
        parent.ExternalWorkChanged += working => NoteMainExternalWork(parent, working);
    }

    /// <summary>
    /// An opt-out always wins. Otherwise external work alone is enough, and failing that a
    /// still-valid latch decides.
    /// </summary>
    public bool ShouldRouteToBusyThread(ChatSession parent, DateTimeOffset? now = null)
    {
        var scope = ScopeKey(parent);
        lock (_gate)
        {
            // Checked before the external-work flag, so opting out also silences routing caused by
            // work in another window.
            if (_optedOutScopes.Contains(scope)) return false;
            // The gate: an active reply in this window, which we did not
            // hold ourselves.
            if (parent.ExternalWorking) return true;
            // May remove an expired latch as a side effect.
            return ActiveBusyEntryLocked(parent, scope, now ?? DateTimeOffset.UtcNow) is not null;
        }
    }

    /// <summary>
    /// Returns null exactly when sends would not be routed.
    /// </summary>
    public ThreadBusyBanner? BusyBanner(ChatSession parent, string? botName, DateTimeOffset? now = null)
    {
        var when = now ?? DateTimeOffset.UtcNow;
        if (!ShouldRouteToBusyThread(parent, when)) return null;
        var scope = ScopeKey(parent);
        lock (_gate)
        {
            // Looked up again because the routing check may have just removed a stale latch.
            if (ActiveBusyEntryLocked(parent, scope, when) is var (latch, entry))
            {
                var name = ThreadRules.Name(ToChatThread(entry, null));
                // The latch's own reason wins; without one, external work is shown as a background
                // task.
                var reason = latch.Reason ?? (parent.ExternalWorking ? OwnerWait.BackgroundTask : null);
                return ThreadRules.ProactiveBanner(name, entry.Key, reason?.Kind ?? OwnerWaitKind.RunningReply,
                    reason?.App);
            }
            // Routing caused only by external work gets a banner with no thread name and no key.
            return ThreadRules.ProactiveBanner(null, null,
                parent.ExternalWorking ? OwnerWaitKind.BackgroundTask : OwnerWaitKind.RunningReply);
        }
    }
    /// <summary>The button, and the one-time notice, and the window cannot
    /// disagree about whether this window has stopped sending.</summary>
    public void OptOutBusyRouting(ChatSession parent)
    {
        // The probe is cancelled first, so it cannot unlatch this scope after the opt-out is
        // recorded.
        var scope = ScopeKey(parent);
        CancelProbe(scope);
        lock (_gate)
        { _optedOutScopes.Add(scope); _busyThreads.Remove(scope); }
        Changed?.Invoke(parent.Profile);
    }

    /// <summary>The surface's work flag moved, from either direction: the
    /// owner replied from another window, or the reply we signalled has
    /// landed.</summary>
    public void NoteMainExternalWork(ChatSession parent, bool working)
    {
        // Only the transition to idle changes state; it also clears a standing opt-out for this
        // scope.
        var scope = ScopeKey(parent);
        // Idle again: main is reachable. A STANDING opt-out ends too — it
        // exists to not end this noticed hold early, and this hold is over.
        if (!working) { AutoUnlatch(scope, parent.Profile, parent); return; }
        // Becoming busy just asks panels to redraw, for example to show the banner.
        Changed?.Invoke(parent.Profile);
    }

    /// <summary>The turn this window sent for a thread just ended — covers
    /// the voice-captured case, where the button was never pressed.</summary>
    /// <remarks>Under the opt-out too: a silent standing hold would otherwise
    /// wrap every later exchange until the owner switched.</remarks>
    public void NoteMainReplyLanded(ChatSession parent)
    {
        // Acts only when a latch or an opt-out exists, so ordinary replies cost nothing.
        var scope = ScopeKey(parent);
        lock (_gate)
        {
            if (!_busyThreads.ContainsKey(scope) && !_optedOutScopes.Contains(scope)) return;
        }
        // The parent is passed directly, so the notice does not depend on the latch's weak
        // reference.
        AutoUnlatch(scope, parent.Profile, parent);
    }

    /// <summary>A reply ended on its own: close the probe this latch was
    /// opened on, say it once if we were noticed, and signal the change.
    /// One place, so the three release paths cannot disagree.</summary>
    private void AutoUnlatch(string scope, string profile, ChatSession? parent)
    {
        // Shared release step: cancel the probe, clear the opt-out and the latch, raise `Changed`,
        // then show a notice if one applies.
        CancelProbe(scope);
        BusyLatch? latch;
        lock (_gate)
        {
            _optedOutScopes.Remove(scope);
            // `latch` is null when nothing was held; in that case no notice is shown.
            _busyThreads.Remove(scope, out latch);
        }
        Changed?.Invoke(profile);
        // One line, and only when the owner was noticed mid-thread.
        if (latch is null) return;
        // Falls back to the parent recorded weakly in the latch when none was passed; if that
        // parent has been collected, no notice is shown.
        var p = parent ?? (latch.Parent is not null && latch.Parent.TryGetTarget(out var back) ? back : null);
        // The notice goes only to a parent that is currently being observed.
        if (p is { Observing: true })
            p.OnNotice?.Invoke(ThreadRules.BackInMainNotice(p.EffectiveBotName));
    }

    /// <summary>
    /// Removes the source under the lock and cancels it outside; a source that is already disposed
    /// is tolerated.
    /// </summary>
    private void CancelProbe(string scope)
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            _availabilityProbes.Remove(scope, out cts);
        }
        if (cts is null) return;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        cts.Dispose();
    }

    /// <summary>
    /// Polls until the latch disappears, the parent is collected, or the parent reports that main
    /// is reachable.
    /// </summary>
    private void StartAvailabilityProbe(string scope, string profile, ChatSession parent,
        OwnerWait? reason)
    {
        // One checker per scope: a latch taken while another is still polling
        // replaces the old checker rather than stacking a second.
        CancelProbe(scope);
        // Registered before the task starts, so a `CancelProbe` issued at once can find it.
        var cts = new CancellationTokenSource();
        lock (_gate) _availabilityProbes[scope] = cts;
        // A reply signalled through the draft holds no client stream for our
        // own indicator to follow, so the server is asked ("is this session
        // finished") alongside seeing the flag. The window is always the
        // truth about itself; the bare session id is not (it is shared).
        var checkServer = reason?.Kind == OwnerWaitKind.RunningReply;
        // A weak reference, so a running probe never keeps a closed parent alive.
        var weakParent = new WeakReference<ChatSession>(parent);
        _ = Task.Run(async () =>
        {
            try
            {
                // Each pass waits first, so the first check happens one interval after the latch
                // was taken.
                while (!cts.Token.IsCancellationRequested)
                {
                    await Task.Delay(ProbeInterval, cts.Token);
                    // A collected parent ends the probe quietly, without any notice.
                    if (!weakParent.TryGetTarget(out var p)) return;
                    bool live;
                    // A latch released by any other path ends the probe.
                    lock (_gate) live = _busyThreads.ContainsKey(scope);
                    if (!live) return;
                    // One indicator, shared with the Bot chat: the caption
                    // follows the same watch without a reopen.
                    if (p.Observing)
                    {
                        // Starts an external-work check only if the flag is not already raised.
                        if (!p.ExternalWorking) p.CheckExternalWork("busy thread watch");
                        var reachable = await p.ProbeMainAvailabilityAsync(checkServer, cts.Token);
                        // The latch state is checked again after the await, because it may have
                        // changed while the probe waited.
                        if (cts.Token.IsCancellationRequested) break;
                        lock (_gate) live = _busyThreads.ContainsKey(scope);
                        if (!live) break;
                        // Reachable main releases the latch through the shared unlatch path and
                        // then stops.
                        if (reachable) { AutoUnlatch(scope, profile, p); return; }
                        // An unobserved parent is skipped for this pass; the loop keeps waiting.
                        p = null; // no strong reference across the delay
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Removes only its own source, so a probe that replaced this one keeps its
                // registration.
                lock (_gate)
                    if (_availabilityProbes.TryGetValue(scope, out var current) && ReferenceEquals(current, cts))
                        _availabilityProbes.Remove(scope);
            }
        });
    }

    /// <summary>The owner visiting a thread asked what the last one brought
    /// back: one line for the next send, then nothing (see
    /// <see cref="ThreadContextNote"/>).</summary>
    public string? ConsumeReconciliationNote(ChatSession parent)
    {
        // A restored note is returned and removed first. Otherwise running threads stay pending,
        // finished threads with messages contribute, and everything else is dropped. For example,
        // with A running, B finished with three messages and C gone, the note is built from B and
        // only A stays pending.
        var scope = ScopeKey(parent);
        var entries = new List<(string Title, IReadOnlyList<ChatMessage> Messages)>();
        lock (_gate)
        {
            // Any routed send to the Bot chat after a flagged return is the
            // Bot chat's send. The note still belongs to the whole memory.
            if (_restoredReconciliation.Remove(scope, out var restored)) return restored;
            if (!_pendingReconciliation.TryGetValue(scope, out var keys) || keys.Count == 0) return null;
            var unread = new List<string>();
            foreach (var key in keys)
                if (_entries.FirstOrDefault(e => e.Key == key) is { } entry)
                {
                    var thread = ToChatThread(entry, null);
                    if (thread.Running) unread.Add(key);
                    else if (thread.Spoken.Count > 0)
                        entries.Add((ThreadRules.Name(thread), thread.Spoken));
                }
            // The scope's list is removed once nothing is left running.
            if (unread.Count == 0) _pendingReconciliation.Remove(scope);
            else _pendingReconciliation[scope] = unread;
        }
        // Finished threads are formatted within a 2400-character budget.
        return ThreadContextNote.Format(entries, 2400);
    }

    /// <summary>The next route could not get though: put the memory back.</summary>
    public void RestoreReconciliationNote(ChatSession parent, string? note)
    {
        // Null or empty notes are ignored; a new note replaces any earlier restored one.
        if (string.IsNullOrEmpty(note)) return;
        lock (_gate) _restoredReconciliation[ScopeKey(parent)] = note;
    }

    /// <summary>
    /// The caller must hold the lock. It finds the latch's entry by key or stored id and asks the
    /// thread rules whether the latch still takes the next send; if not, the latch is removed.
    /// </summary>
    private (BusyLatch latch, Entry entry)? ActiveBusyEntryLocked(ChatSession parent, string scope, DateTimeOffset now)
    {
        if (!_busyThreads.TryGetValue(scope, out var latch)) return null;
        // The stored-id match keeps the latch working after the entry has learned its server id.
        var entry = _entries.FirstOrDefault(e => e.Key == latch.Key || (latch.StoredId is not null && e.StoredId == latch.StoredId));
        if (entry is null) return null;
        bool started = entry.Live is not null || entry.StoredId is not null;
        // A start failure counts whether it is recorded on the live session or on the released
        // entry.
        bool failedStart = (entry.Live?.ThreadProblem ?? entry.Problem) is not null;
        if (!ThreadRules.TakesNextBusySend(latch.HeldAt, parent.AcceptedSends, started, failedStart,
                latch.MainIdleSinceHold, latch.LastActivity, now))
        { _busyThreads.Remove(scope); return null; }
        return (latch, entry);
    }

    /// <summary>
    /// Turns the wait reason into seed wording; for example, a messaging turn with a blank app name
    /// gives "a messaging turn". With no reason, external work reads as a background task.
    /// </summary>
    private static string SeedBusyReason(OwnerWait? reason, bool externalWorking) => reason?.Kind switch
    {
        OwnerWaitKind.BackgroundTask => "a background task",
        OwnerWaitKind.MessagingTurn => string.IsNullOrWhiteSpace(reason.App) ? "a messaging turn" : "a " + reason.App + " message",
        OwnerWaitKind.OtherWindow => "another Taltedex window",
        OwnerWaitKind.RunningReply => "another reply",
        _ => externalWorking ? "a background task" : "another turn",
    };

    /// <summary>
    /// Sends a busy-time message into the scope's active thread, or opens a new one. It returns
    /// false only when no session can be created.
    /// </summary>
    public bool TakeBusySend(BusyThreadPayload payload, ChatSession parent)
    {
        var now = DateTimeOffset.UtcNow;
        var scope = ScopeKey(parent);
        ChatSession? reuseLive = null;
        string? existingKey = null;
        Entry? adoptEntry = null;
        lock (_gate)
        {
            // The single take. The window's own stand is one answer, never
            // two answered by a second window.
            if (ActiveBusyEntryLocked(parent, scope, now) is var (latch, existing))
            {
                // The key is taken under the lock, so the send below targets the entry that
                // matched.
                existingKey = existing.Key;
                // An entry with no stored id yet cannot be reopened; in that case the code below
                // starts a new thread and replaces the latch.
                reuseLive = existing.Live;
                if (reuseLive is null && (reuseLive = OpenSessionLocked(existing)) is not null)
                {
                    existing.Live = reuseLive;
                    adoptEntry = existing;
                }
                if (reuseLive is not null)
                {
                    // Reuse refreshes the latch's activity time and keeps it on the reconciliation
                    // list.
                    latch.LastActivity = now;
                    if (payload.Reason is not null) latch.Reason = payload.Reason;
                    TrackReconciliationLocked(existing.Key, scope);
                }
            }
        }
        if (reuseLive is not null && existingKey is not null)
        {
            // A session opened just now is attached to its entry before the send.
            if (adoptEntry is not null) Adopt(reuseLive, adoptEntry);
            // Detached like the first send: one awaited send would hold every
            // later reuse of this thread behind it.
            reuseLive.ListenOffScreen();
            // Unawaited; errors are swallowed and this path is not cancellable.
            _ = Task.Run(async () => { try { await reuseLive.SendAsync(payload.Text, display: payload.Display); } catch { } });
            Changed?.Invoke(parent.Profile);
            return true;
        }

        // Nothing has been changed yet when this returns false.
        if (Client is null && ThreadSessionFactory is null) return false;
        // Frees room before the new live session is added.
        ReleaseOldestIdleIfCrowded();
        // The anchor is chosen from the parent's messages, excluding the bubble just sent.
        var anchor = ThreadRules.BusyAnchor(parent.Messages, payload.LocalId);
        var reasonText = SeedBusyReason(payload.Reason, parent.ExternalWorking);
        // This reason is stored on the latch; the text above only seeds the conversation.
        var waitReason = payload.Reason ?? (parent.ExternalWorking ? OwnerWait.BackgroundTask : null);
        // The latch refers to this key until the server id is known.
        var placeholderKey = "thread-" + Guid.NewGuid().ToString("N");
        // The stand counts from when the owner sent, not when the child has
        // answered: several children opened in quick succession stand one
        // after another by design, and every new one is opened from the
        // WINDOW's client, so it must stand before its child replies.
        var entry = new Entry(placeholderKey,
            parent.Profile, scope, string.IsNullOrEmpty(parent.StoredId) ? null : parent.StoredId,
            null, now)
        { AnchorMessageId = anchor?.Id, AnchorRow = (int?)anchor?.RowId };
        lock (_gate)
        {
            _entries.Add(entry);
            // Records the parent's accepted-send count and a weak link to the parent; this
            // replaces any earlier latch for the scope.
            _busyThreads[scope] = new BusyLatch { Key = placeholderKey, HeldAt = parent.AcceptedSends,
                LastActivity = now, Reason = waitReason,
                Parent = new WeakReference<ChatSession>(parent) };
            // A new send is a new contract with this surface: a stale opt-out from
            // an earlier stand must not swallow every later send.
            _optedOutScopes.Remove(scope);
            // Clearing the opt-out here means a new busy send always restarts routing.
            TrackReconciliationLocked(placeholderKey, scope);
        }
        // Bound the wait at the moment it begins: the stand reports itself and
        // frees on the server's own signal, with the owner told how.
        StartAvailabilityProbe(scope, parent.Profile, parent, waitReason);
        // The pair must contain exactly what the bubble shows — the bubble
        // is already ON the parent, so excluding it avoids a duplicate question.
        var pair = parent.Messages.Where(m => m.Id != payload.LocalId).ToList();
        // Captured synchronously, before the background task runs.
        bool hadReply = parent.Busy || parent.ExternalWorking;
        var rows = ThreadSeed.Rows(pair, hadReply, (int?)anchor?.RowId, reasonText);
        var extra = new JsonObject { ["profile"] = parent.Profile, ["title"] = "Thread" };
        if (rows.Count > 0) extra["messages"] = ThreadSeed.Params(rows);

        // Creation and the first send run unawaited; this method returns true straight away.
        _ = Task.Run(async () =>
        {
            ChatSession? live = null; string? storedId = null; string? failure = null;
            if (ThreadSessionFactory is not null)
            {
                // Same local id form as in `StartAsync`.
                storedId = "thread-local-" + Guid.NewGuid().ToString("N")[..8];
                live = ThreadSessionFactory(parent.Profile, storedId, "Thread", extra);
            }
            else if (Client is { } client)
                try
                {
                    // Same 60-second creation as in `StartAsync`, but without a cancellation
                    // token.
                    var created = await SessionCreate.CallAsync(client.Rpc.RequestAsync, extra, parent.Profile,
                        TimeSpan.FromSeconds(60),
                        string.IsNullOrWhiteSpace(parent.Cwd) ? null : parent.Cwd);
                    storedId = J.Text(created, "stored_session_id") ?? J.Text(created, "session_id");
                    if (!string.IsNullOrEmpty(storedId)) live = client.OpenChat(parent.Profile, storedId, "Thread");
                }
                catch (Exception ex) { failure = ex.Message; }
            // Any failure removes the placeholder and hands the text back to the parent together
            // with the reason.
            if (live is null || string.IsNullOrEmpty(storedId))
            {
                lock (_gate)
                {
                    _entries.Remove(entry);
                    // Only a latch that still names this placeholder is removed; a newer latch is
                    // left alone.
                    if (_busyThreads.TryGetValue(scope, out var placeholderLatch) &&
                        placeholderLatch.Key == placeholderKey)
                        _busyThreads.Remove(scope);
                }
                Changed?.Invoke(parent.Profile);
                parent.ThreadSendCameBack(payload.Display ?? payload.Text,
                    failure ?? "The gateway didn’t start a new chat.");
                return;
            }
            lock (_gate)
            {
                // The latch learns the stored id only if it still names this placeholder.
                entry.StoredId = storedId;
                if (_busyThreads.TryGetValue(scope, out var placeholderLatch) &&
                    placeholderLatch.Key == placeholderKey)
                    placeholderLatch.StoredId = storedId;
            }
            // A link is recorded only when the parent has a stored id, in the same form as in
            // `StartAsync`.
            if (!string.IsNullOrEmpty(entry.ParentId))
                RecordBotThread(new BotThreadLink(storedId!, entry.Profile, entry.ParentId!,
                    entry.StartedAt.ToUnixTimeMilliseconds() / 1000.0, entry.AnchorRow));
            // Adopted before the handlers and the send, so replies update this entry.
            Adopt(live, entry);
            // A send the session refused never reached history, and the child is
            // empty. Putting the hold down would make BusyNav look away and hide
            // the reason; the owner is at the child to retype, so its return path
            // carries the words and the child closes like any other send that
            // vanished on the way out. Recognition is the client receiving no turn
            // response, whatever the stand event did or did not say — see the draft
            // send path and the note it settles.
            live.DraftReturned += (returnedText, why) =>
            {
                // A handoff failure can arrive on this already-subscribed callback
                // after SendAsync has returned. That return is valid only before
                // the recipient accepts any turn; after acceptance, leave this
                // placeholder as the ordinary failed late thread itself.
                if (live.Observing || live.AcceptedSends > 0) return;
                lock (_gate)
                {
                    // Nothing recorded yet: the child is empty and closes. A thread that
                    // actually progressed is left alone — the server may recount the
                    // message, and we cannot tell the difference here.
                    // Only this attempt's empty placeholder is taken back. A newer
                    // thread for the same source may already have provided a link,
                    // but is no longer this callback's `entry`. Its failure belongs
                    // on that later recipient, never in an unrelated existing reply.
                    if (entry.StoredId == storedId)
                    {
                        // Only the entry still carrying this attempt's stored id is taken back.
                        _entries.Remove(entry);
                        if (_busyThreads.TryGetValue(scope, out var placeholderLatch) &&
                            placeholderLatch.Key == entry.Key)
                            _busyThreads.Remove(scope);
                    }
                }
                Changed?.Invoke(entry.Profile);
                // The returned text and its reason go back to the parent in every case that
                // reaches this point.
                parent.ThreadSendCameBack(returnedText, why);
            };
            // Observing the child is not doing its job for it: the parent keeps
            // the reply's ear, so it comes back THERE, where the guidance lives,
            // instead of standing inside the conversation the owner just left.
            live.ListenOffScreen();
            // The send is awaited inside the task, and `Changed` is raised after it, whether it
            // succeeded or failed.
            try { await live.SendAsync(payload.Text, display: payload.Display); } catch { }
            Changed?.Invoke(parent.Profile);
        });
        // Raised synchronously, so the placeholder and the latch show before creation finishes.
        Changed?.Invoke(parent.Profile);
        return true;
    }

    /// <summary>
    /// The caller must hold the lock. A key is added once, and only the newest four are kept; a
    /// fifth key drops the oldest.
    /// </summary>
    private void TrackReconciliationLocked(string key, string scope)
    {
        if (!_pendingReconciliation.TryGetValue(scope, out var keys))
            _pendingReconciliation[scope] = keys = [];
        if (!keys.Contains(key)) keys.Add(key);
        if (keys.Count > 4) keys.RemoveRange(0, keys.Count - 4);
    }

    /// <summary>
    /// Marks a session as a live thread and hooks its changes into the entry and into trimming.
    /// </summary>
    private void Adopt(ChatSession live, Entry entry)
    {
        // Set under the lock; other code compares this reference to ignore callbacks from replaced
        // sessions.
        lock (_gate) entry.Live = live;
        live.IsThread = true;
        // The rule lives in the session: whatever created it — native button,
        // relayed command, a live listing that met the child mid-turn — a thread
        // that could itself split a second level could never have been asked for,
        // because there is no control left to ask with.
        live.DisableThreads();
        // A thread holds its surface: empty when it was opened, never freed
        // by the session's own unload timer.
        live.ThreadHold = true;
        // A few structural fields, never the bubble bodies: one hash per thread
        // event keeps an eight-thread stream stall-free (see the Bot snapshot).
        live.OnThreadChange = () =>
        {
            var messages = live.Messages;
            // Hashes only the count, the last message's id, revision and streaming flag, and the
            // busy, title, id and problem fields, never the message bodies.
            var hash = HashCode.Combine(messages.Count,
                messages.Count > 0 ? HashCode.Combine(messages[^1].Id, messages[^1].Revision, messages[^1].IsStreaming) : 0,
                live.Busy, live.Title, live.StoredId, live.ThreadProblem);
            bool changed = false;
            lock (_gate)
            {
                // Callbacks from a session no longer attached to this entry, and unchanged hashes,
                // are ignored.
                if (!ReferenceEquals(entry.Live, live) || hash == entry.DrawnHash) return;
                entry.DrawnHash = hash;
                entry.LastChange = DateTimeOffset.UtcNow;
                // The stamp link: the same id the server gave the request.
                if (entry.StoredId is null && !string.IsNullOrEmpty(live.StoredId))
                    entry.StoredId = live.StoredId;
                changed = true;
            }
            if (changed)
            {
                // Raised outside the lock; trimming follows only when the session is not busy.
                Changed?.Invoke(entry.Profile);
                // A preview can outlive its keep-alive, so once a thread has SETTLED
                // (a new message, never each streaming revision) reopening its list
                // releases whatever has gone cold. Freeing a settled preview is
                // exactly what releasing a live one always did; fetch-on-show brings
                // it back when the owner returns.
                if (!live.Busy) Trim();
            }
        };
    }

    /// <summary>
    /// Returns the live session, or opens one by stored id; it returns null for unknown keys or
    /// entries without a stored id.
    /// </summary>
    public ChatSession? GetOrOpenSession(string key)
    {
        Entry? entry;
        lock (_gate)
        {
            entry = _entries.FirstOrDefault(e => e.Key == key);
            if (entry is null) return null;
            if (entry.Live is { } live) return live;
            var opened = OpenSessionLocked(entry);
            if (opened is null) return null;
            // Assigned under the lock, so a concurrent caller sees the session and does not open a
            // second one.
            entry.Live = opened;
        }
        // Adopt and trim run outside the lock because they take it themselves.
        Adopt(entry.Live, entry);
        Trim();
        return entry.Live;
    }

    /// <summary>
    /// The caller must hold the lock. Opening needs the server's stored id; the factory gets no
    /// creation parameters.
    /// </summary>
    private ChatSession? OpenSessionLocked(Entry entry)
    {
        if (string.IsNullOrEmpty(entry.StoredId)) return null;
        // Attach by the id the SERVER gave — the one the transcript is listed
        // under — never the client's local token.
        var title = ThreadRules.Name(ToChatThread(entry, null));
        if (ThreadSessionFactory is not null)
            return ThreadSessionFactory(entry.Profile, entry.StoredId!, title, []);
        return Client?.OpenChat(entry.Profile, entry.StoredId!, title);
    }

    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    public string? Name(string key)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.Key == key);
            return entry is null ? null : ThreadRules.Name(ToChatThread(entry, null));
        }
    }

    /// <summary>
    /// True only when the focused parent supports threads, shares the profile, and has a matching
    /// entry under one of its parent ids.
    /// </summary>
    public bool IsDrawn(string? storedId, string profile, ChatSession? focused, string? canonicalSessionId = null)
    {
        if (string.IsNullOrEmpty(storedId) || focused is null || !focused.SupportsThreads || focused.Profile != profile) return false;
        var ids = ParentIds(focused, canonicalSessionId);
        lock (_gate) return _entries.Any(e => e.Profile == profile && Belongs(e, ids, focused.IsBotChat) &&
            (e.StoredId == storedId || e.Live?.StoredId == storedId));
    }

    /// <summary>
    /// At four or more idle sessions, the single oldest by `LastChange` is released; for example,
    /// four idle sessions drop to three before the new one opens.
    /// </summary>
    private void ReleaseOldestIdleIfCrowded()
    {
        Entry? toRelease = null;
        lock (_gate)
        {
            // Idle means live, not busy and not observed; released entries never count.
            var idle = _entries.Where(e => e.Live is { Busy: false, Observing: false })
                .OrderBy(e => e.LastChange).ToList();
            if (idle.Count >= IdleLive) toRelease = idle[0];
        }
        if (toRelease is not null) Release(toRelease);
    }

    /// <summary>
    /// Keeps the four most recently changed idle sessions; for example, six idle sessions lose the
    /// two oldest.
    /// </summary>
    private void Trim()
    {
        List<Entry> victims;
        lock (_gate)
        {
            victims = _entries.Where(e => e.Live is { Busy: false, Observing: false })
                .OrderByDescending(e => e.LastChange).Skip(IdleLive).ToList();
        }
        foreach (var entry in victims) Release(entry);
    }

    /// <summary>
    /// Copies the messages, the id and the problem into the entry before detaching, so the panel
    /// still has something to show.
    /// </summary>
    private void Release(Entry entry)
    {
        ChatSession? live;
        lock (_gate)
        {
            live = entry.Live;
            if (live is null) return;
            entry.Kept = [.. live.Messages];
            // Keeps the id the session learned, so the thread can be reopened and read later.
            if (entry.StoredId is null && !string.IsNullOrEmpty(live.StoredId)) entry.StoredId = live.StoredId;
            entry.Problem = live.ThreadProblem;
            entry.Live = null;
        }
        // The hook is removed before the hold ends, so release-time changes do not reach this
        // entry.
        live!.OnThreadChange = null;
        live.EndThreadHold();
    }

    /// <summary>
    /// Clears all in-memory state and cancels every probe; the persisted links are kept.
    /// </summary>
    public void Reset()
    {
        List<ChatSession> lives;
        List<CancellationTokenSource> probes;
        lock (_gate)
        {
            // Live sessions are collected first so they can be detached outside the lock.
            lives = _entries.Select(e => e.Live).OfType<ChatSession>().ToList();
            probes = [.. _availabilityProbes.Values];
            _entries.Clear();
            _busyThreads.Clear();
            _optedOutScopes.Clear();
            _availabilityProbes.Clear();
            _pendingReconciliation.Clear();
            _restoredReconciliation.Clear();
        }
        // Here the hold flag is cleared directly rather than through `EndThreadHold`.
        foreach (var live in lives) { live.OnThreadChange = null; live.ThreadHold = false; }
        foreach (var probe in probes)
        {
            // A source that is already disposed is tolerated, as in `CancelProbe`.
            try { probe.Cancel(); } catch (ObjectDisposedException) { }
            probe.Dispose();
        }
    }

    /// <summary>
    /// Per-scope routing state. The key is set at creation and the stored id is learned later; the
    /// weak parent reference lets an unlatch show a notice after the window has moved on.
    /// </summary>
    private sealed class BusyLatch
    { public required string Key { get; init; } public string? StoredId { get; set; } public int HeldAt { get; init; }
      /// <summary>
      /// Refreshed on each reused send; passed to the rules that decide whether the latch still
      /// holds.
      /// </summary>
      public DateTimeOffset LastActivity { get; set; }
      /// <summary>
      /// Updated by a reused send that carries a reason, and shown in the banner.
      /// </summary>
      public OwnerWait? Reason { get; set; }
      public bool MainIdleSinceHold { get; set; }
      public WeakReference<ChatSession>? Parent { get; init; } }

    /// <summary>
    /// One thread as this store knows it; all mutable fields are read and written under the store's
    /// lock.
    /// </summary>
    private sealed class Entry(string key, string profile, string parentScope, string? parentId, string? storedId, DateTimeOffset startedAt)
    {
        /// <summary>
        /// Either a generated "thread-" key or, for adopted rows, the server id.
        /// </summary>
        public readonly string Key = key;
        public readonly string Profile = profile;
        /// <summary>Which conversation holds this entry: a Bot's or one
        /// ordinary session's. A thread of one of yours must not surface in
        /// another conversation's panel.</summary>
        public readonly string ParentScope = parentScope;
        /// <summary>
        /// Null for a thread of an unsaved parent; such threads belong only to bot chats.
        /// </summary>
        public string? ParentId = parentId;
        /// <summary>
        /// Null until the server or factory assigns an id; needed to reopen or read the thread.
        /// </summary>
        public string? StoredId = storedId;
        /// <summary>
        /// Set while the session is attached, and null once it is released.
        /// </summary>
        public ChatSession? Live;
        /// <summary>
        /// Sorting key for listings.
        /// </summary>
        public DateTimeOffset StartedAt = startedAt;
        public string? AnchorMessageId;
        /// <summary>The answer this thread quoted, in the parent's rows.</summary>
        public int? AnchorRow;
        public string? RowTitle;
        /// <summary>
        /// The messages shown while released, taken from the session at release or from a history
        /// read.
        /// </summary>
        public List<ChatMessage> Kept = [];
        /// <summary>
        /// The listing stamp of the last finished read, and whether a read is in flight; together
        /// they stop repeated reads.
        /// </summary>
        public string? ReadStamp;
        public bool Reading;
        /// <summary>
        /// A creation error, or the problem the session held when it was released.
        /// </summary>
        public string? Problem;
        /// <summary>
        /// Orders idle sessions for trimming, oldest first.
        /// </summary>
        public DateTimeOffset LastChange = DateTimeOffset.UtcNow;
        /// <summary>
        /// Last hash seen by the change hook, used to skip identical updates.
        /// </summary>
        public int DrawnHash;
    }
}
