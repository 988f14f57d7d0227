using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Net;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Json = System.Text.Json.Nodes;

namespace Taltedex.Core.Sessions;

/// <summary>
/// One signed-in account's chat sessions. The gateway is the source of truth;
/// this keeps the last list and applies what you do to it locally at once.
/// </summary>
public sealed class SessionStore
{
    private readonly IListsGateway _gw;
    private readonly IDeviceStore _disk;
    private readonly string _diskKey;

    public const string ArchivedWayBack = "Find it in Filter and Sort › Show › Archived.";
    public const string DeleteMessage = "This chat and its history will be deleted from the computer running Taltedex.";

    private List<SidebarSessionRow> _recents = new();
    private List<SidebarSessionRow> _messaging = new();
    private List<SidebarSessionRow> _archived = new();

    private readonly object _gate = new();
    private readonly SemaphoreSlim _readGate = new(1, 1);
    // Rows being archived right now: a refresh going by between the server
    // changing and our copy turning over would otherwise put it straight back.
    // The key is profile+id because ids isn't quite a key: an id can live on
    // under two profiles.
    private readonly HashSet<string> _leaving = new();

    public SessionsDeviceState Device { get; }
    public SessionsViewPrefs Prefs => Device.View;
    /// The tab's chip: one bot's chats, or every bot together. Null = all
    /// bots. Lives on the store because the tab keys its sidebar query and
    /// lists off it, and it is a read-model (not Device.View, which persists).
    public string? BotFilter { get; set; }
    /// The glanceable status chip under the tab's Select button ("Visible
    /// chats"). In-memory only; the filter menu clears it.
    public SessionStatusChip? StatusChip { get; set; }
    /// Ids taltedex reports running right now. They mark rows; they never lift a
    /// silenced row out of its place.
    private HashSet<string> _running = new();

    /// Chat id → the tool a busy chat is on right now. Empty while nothing runs.
    private Dictionary<string, string> _steps = new();

    public IReadOnlyDictionary<string, string> BotNames { get; set; } = new Dictionary<string, string>();
    public IReadOnlyList<string> BotOrder { get; set; } = Array.Empty<string>();

    public SessionStore(IListsGateway gateway, IDeviceStore disk)
    {
        _gw = gateway;
        _disk = disk;
        // One key per account, so accounts never share saved state.
        _diskKey = "sessions-" + gateway.AccountId;
        Device = DeviceJson.Load<SessionsDeviceState>(disk, _diskKey);
    }

    private void Persist() => DeviceJson.Save(_disk, _diskKey, Device);
    private void Raise() => Changed?.Invoke();
    public event Action? Changed;

    // ─── live status ────────────────────────────────────────────────────────

    /// The live status snapshot this store reads: which chats are working and
    /// which are waiting.
    public LiveStatus Live { get; } = new();

    /// Replace the running set directly. The owning tab feeds it from a poll.
    public void SetRunning(IReadOnlySet<string> ids)
    {
        lock (_gate)
        {
            if (_running.SetEquals(ids)) return;
            // A fresh set, so later changes to the caller's set don't reach the store.
            _running = [.. ids];
        }
        Raise();
    }

    /// Replace the per-chat step readings the same way: a poll's readings are
    /// whole, so passing one never leaves the last turn's tool showing. Keyed by
    /// chat id.
    public void SetSteps(IReadOnlyDictionary<string, string> byChat)
    {
        lock (_gate)
        {
            // Same count and every pair matching means the maps are equal, so nothing is raised.
            if (_steps.Count == byChat.Count && byChat.All(kv =>
                    _steps.TryGetValue(kv.Key, out string? existing) && existing == kv.Value)) return;
            _steps = byChat.ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        Raise();
    }

    /// True once the live status has seen this chat's turn end; the list is
    /// told so the chat that has just settled shows as such.
    public bool TurnEnded(string storedId)
    {
        bool ended = Live.TurnEnded(storedId);
        // Only a turn that has just ended causes a repaint.
        if (ended) Raise();
        return ended;
    }

    /// What the gateway's last read of a chat said, stamped with the row's
    /// recency. A read that changes nothing is dropped; past 400 entries the
    /// ones for rows no longer listed are cleared out.
    public void NoteLatest(string profile, string sessionId, string text, string? role = null)
    {
        // Splitting on null separators breaks on any whitespace, so runs collapse to single
        // spaces: "  hi\n  there " becomes "hi there".
        string shown = string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (shown.Length == 0 || shown == "[SILENT]") return;
        SidebarSessionRow? row = Row(profile, sessionId);
        if (row is null) return;
        lock (_gate)
        {
            string key = row.WriteKey;
            var word = new SessionLatestMessage(row.Recency, shown, role);
            // A read that changes nothing has no list to move.
            if (Device.Latest.TryGetValue(key, out SessionLatestMessage? had) && had == word) return;
            Device.Latest[key] = word;
            // Only entries for rows missing from all three lists are removed. If all 401 entries
            // belong to listed rows, nothing goes and the map stays above 400.
            if (Device.Latest.Count > SessionLatestRules.Keep)
            {
                var known = _recents.Concat(_messaging).Concat(_archived)
                    .Select(r => r.WriteKey).ToHashSet();
                foreach (string k in Device.Latest.Keys.Where(k => !known.Contains(k)).ToList())
                    Device.Latest.Remove(k);
            }
        }
        Persist();
        Raise();
    }

    /// What to show as a row's preview. The reader's word answers for a row
    /// it is at least as new as. A row newer than the stored word stays silent
    /// until a read comes in with something to say.
    public string? LatestText(SidebarSessionRow row)
    {
        SessionLatestMessage? latest;
        lock (_gate) latest = Device.Latest.GetValueOrDefault(row.WriteKey);
        if (latest is null || TimelineNotes.IsTaskSnapshot(latest.Text)) return null;
        // A row whose recency has moved past the stored word's gets no text from it. Summary then
        // falls back to the row's own preview.
        return row.Recency > latest.At ? null : latest.Text;
    }
    public (string Profile, string Id)? Selected { get; set; }
    public bool ReadOnly { get; set; }
    public bool Loaded { get; private set; }
    public int Reads { get; private set; }
    public string? Failure { get; private set; }
    public bool ProjectsUnsupported { get; private set; }

    public HashSet<string> OpenGroups { get; } = new();
    public HashSet<string> ExpandedGroups { get; } = new();
    /// Project-owned rows tapped in Recents.
    public HashSet<string> KeepNew { get; } = new();
    /// Keyed by profile: ids aren't unique across profiles.
    public Dictionary<string, List<SessionProject>> ProjectsByProfile { get; } = new();
    private readonly Dictionary<string, DateTimeOffset> _projectsReadAt = new();

    // ─── reading ────────────────────────────────────────────────────────────

    /// Sources kept out of Recents, and sources kept out of Messaging.
    public static readonly string RecentsExclude =
        "acp,cron,kanban,oneshot,subagent,telegram,discord,slack,mattermost,matrix,"
        + "signal,whatsapp,bluebubbles,photon,homeassistant,email,sms,webhook,api_server,"
        + "weixin,wecom,qqbot,yuanbao,dingtalk,feishu";
    public static readonly string MessagingExclude =
        "cron,acp,cli,codex,desktop,gateway,kanban,local,tui";

    /// The read's ceiling: 300 while a status, bot or project filter is on,
    /// 50 otherwise.
    public int RecentsLimit =>
        Prefs.StatusFilter.Count > 0 || BotFilter != null
            || Prefs.ProjectFilter.Intersect(ProjectEntries().Select(p => p.Key)).Any()
            ? 300 : 50;

    /// Query arguments for the gateway's single sidebar read, stable for equal
    /// settings. Update paths pass a finite limit; ordinary list reads use the
    /// preference-backed RecentsLimit.
    public List<KeyValuePair<string, string>> SidebarQuery(int? limit = null) =>
    [
        new("recents_profile", "all"),
        new("recents_limit", (limit ?? RecentsLimit).ToString()),
        new("cron_limit", "50"),
        new("messaging_limit", "100"),
        new("recents_exclude", RecentsExclude),
        new("messaging_exclude", MessagingExclude),
        new("profile", "default"),
    ];

    /// One read at a time: a refresh asked for while another is in flight
    /// waits for it to finish, then reads again.
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The wait sits outside the try, so a wait that is cancelled throws before the finally and
        // never releases a slot it didn't take.
        await _readGate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            RestAnswer response = await _gw.RestAsync(
                System.Net.Http.HttpMethod.Get, "/api/profiles/sessions/sidebar",
                SidebarQuery(), null, ct);
            ct.ThrowIfCancellationRequested();
            // A 404 means the gateway has no combined sidebar endpoint, so the plain session list
            // is read instead. Any other non-OK status becomes a GatewayException, which the catch
            // below turns into Failure text such as "The gateway answered 500."
            SidebarPayload payload = response.Status == 404
                ? await LegacyAsync(ct)
                : response.Ok
                    ? SidebarPayload.Decode(response.Json)
                    : throw new GatewayException("http", $"The gateway answered {response.Status}.",
                        response.Status, response.Body);
            ct.ThrowIfCancellationRequested();
            Apply(payload);
        }
        catch (GatewayException e)
        {
            // A cancelled read throws here rather than leaving a Failure message behind. The
            // finally still releases the gate.
            ct.ThrowIfCancellationRequested();
            lock (_gate)
                Failure = e.Code == "timeout"
                    ? "Your gateway is slow to list sessions. Try again in a moment."
                    : e.Message;
            Raise();
        }
        finally { _readGate.Release(); }
    }

    /// A gateway without the combined endpoint: Recents come from the plain
    /// session list; cron and messaging come back empty.
    private async Task<SidebarPayload> LegacyAsync(CancellationToken ct)
    {
        // A failed read gives null rather than throwing, so the legacy path always builds a
        // payload.
        async Task<Json.JsonNode?> Q((string, string)[] q)
        {
            var a = await _gw.RestAsync(System.Net.Http.HttpMethod.Get, "/api/profiles/sessions",
                q.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)), null, ct);
            return a.Ok ? a.Json : null;
        }
        Json.JsonNode? tab = await Q(new[]
        {
            ("limit", RecentsLimit.ToString()), ("offset", "0"), ("min_messages", "1"),
            ("archived", "exclude"), ("order", "recent"), ("profile", "all"),
            ("exclude_sources", RecentsExclude),
        });
        var merged = new Json.JsonObject
        {
            ["recents"] = tab?.DeepClone() ?? new Json.JsonObject(),
            ["cron"] = new Json.JsonObject { ["sessions"] = new Json.JsonArray() },
            ["messaging"] = new Json.JsonObject { ["sessions"] = new Json.JsonArray() },
        };
        return SidebarPayload.Decode(merged);
    }

    public void Apply(SidebarPayload payload)
    {
        lock (_gate)
        {
            // When recents are missing, the old list is kept and Failure is set. Missing messaging
            // keeps the old list without any failure.
            if (payload.Recents is { } r)
            {
                _recents = r;
                Failure = null;
            }
            else Failure = "Your gateway couldn’t list sessions.";
            if (payload.Messaging is { } m) _messaging = m;
            // Unread state observes recents and messaging only, never archived rows.
            Device.Unread.Observe(_recents.Concat(_messaging).ToList());
            Loaded = true;
            // Counts every applied payload, including ones that set Failure.
            Reads++;
        }
        Persist();
        Raise();
    }

    public async Task LoadArchivedAsync(CancellationToken ct = default)
    {
        try
        {
            var query = new[]
            {
                new KeyValuePair<string, string>("limit", "200"),
                new KeyValuePair<string, string>("offset", "0"),
                new KeyValuePair<string, string>("min_messages", "0"),
                new KeyValuePair<string, string>("archived", "only"),
                new KeyValuePair<string, string>("order", "recent"),
                new KeyValuePair<string, string>("profile", "all"),
            };
            RestAnswer response = await _gw.RestAsync(System.Net.Http.HttpMethod.Get,
                "/api/profiles/sessions", query, null, ct);
            // A non-OK answer leaves the archived list untouched.
            if (!response.Ok) return;
            // A missing "sessions" array clears the archived list. Rows that From can't read are
            // dropped.
            lock (_gate) _archived = (response.Json?["sessions"] as Json.JsonArray ?? new Json.JsonArray())
                .Select(SidebarSessionRow.From).OfType<SidebarSessionRow>().ToList();
            Raise();
        }
        catch (GatewayException) { /* archived just stays as it was */ }
    }

    /// Projects for every profile that has chats in the list (or can make
    /// one). Best-effort per profile: a gateway that doesn't know the method
    /// at all says so in its first answer and is left alone for the session;
    /// any other failure just leaves that profile's chips as they were.
    public async Task LoadProjectsAsync(bool force = false, CancellationToken ct = default)
    {
        if (ProjectsUnsupported && !force) return;
        // The profiles are those with listed chats plus every configured bot, each asked once.
        var profiles = RowsListed().Select(r => r.Profile).Concat(BotOrder).Distinct().ToList();
        bool changed = false;
        foreach (string profile in profiles)
        {
            ct.ThrowIfCancellationRequested();
            // Each profile is read at most once a minute unless force is set.
            if (!force && _projectsReadAt.TryGetValue(profile, out DateTimeOffset at)
                && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(1)) continue;
            // The stamp is written before the call, so a failed read also waits out the minute
            // before it is tried again, unless force is set.
            _projectsReadAt[profile] = DateTimeOffset.UtcNow;
            try
            {
                var tree = await _gw.CallAsync("projects.tree",
                    new Json.JsonObject { ["preview_limit"] = 3, ["profile"] = profile },
                    timeout: TimeSpan.FromSeconds(20), ct);
                ct.ThrowIfCancellationRequested();
                lock (_gate) ProjectsByProfile[profile] = SessionProject.DecodeTree(tree);
                changed = true;
            }
            catch (GatewayException e) when (e.RpcCode == -32601)
            {
                ct.ThrowIfCancellationRequested();
                ProjectsUnsupported = true;
                break;
            }
            catch (GatewayException) { }
        }
        ct.ThrowIfCancellationRequested();
        if (changed) Raise();
    }

    /// Nothing changed → no notify. Reports changed-or-not for the caller's
    /// own repaint decision.
    public async Task<bool> ReadLiveAsync(CancellationToken ct = default)
    {
        bool changed = await Live.ReadAsync(_gw, ct);
        if (changed) Raise();
        return changed;
    }

    /// <summary>
    /// Returns a copy so callers enumerate it outside the lock.
    /// </summary>
    private IEnumerable<SidebarSessionRow> RowsListed()
    {
        lock (_gate) return _recents.ToList();
    }

    // ─── what the tab shows ─────────────────────────────────────────────────

    public SidebarSessionRow? Row(string profile, string id)
    {
        // Lists are searched as recents, then archived, then messaging, and the first match wins.
        lock (_gate)
            return _recents.Concat(_archived).Concat(_messaging)
                .FirstOrDefault(r => r.Id == id && r.Profile == profile);
    }

    /// A message that's been sent but that the gateway hasn't said yet.
    /// Profile, id. Supplied by whoever owns the request, since only they
    /// know about it.
    public Func<string, string, SessionPending?>? PendingLine { get; set; }

    /// A chat that's just been removed for good, so a transcript someone
    /// has open can stand down where it stands instead of finding out when
    /// its next gateway call is refused.
    public event Action<string, string>? Deleted;

    /// Repaint gently: the presentation clock ticked, nothing in the data
    /// changed.
    public void RefreshPending() => Raise();

    private SessionSummary Summary(SidebarSessionRow row, bool archived = false)
    {
        // Gateway times are seconds, possibly fractional: 12.345 becomes 12345 ms. Null, zero and
        // negative values, and values past the last date (sent in milliseconds), give no time at all.
        var at = J.UnixSeconds;
        // A null Selected fails the pattern, so nothing counts as selected.
        bool selected = Selected is (var p, var i) && p == row.Profile && i == row.Id;
        bool listed;
        string? step;
        lock (_gate)
        {
            listed = _running.Contains(row.Id);
            step = _steps.GetValueOrDefault(row.Id);
        }
        // Working in the live status or listed as running in the last read.
        bool running = Live.Working.Contains(row.Id) || listed;
        bool waiting = Live.Waiting.Contains(row.Id);
        bool green = Device.Unread.IsUnread(row, ChatSource.IsMessaging(row.Source), selected, running, selected);
        // The pin recorded on this device wins over the server's flag. With neither, the row is
        // unpinned.
        bool pinned = Device.Pins.TryGetValue(row.WriteKey, out bool pin) ? pin : (row.Pinned ?? false);
        SessionPending? pending = PendingLine?.Invoke(row.Profile, row.Id);
        var one = new SessionSummary
        {
            Id = row.Id,
            Profile = row.Profile,
            Title = SessionRules.Title(row),
        };
        string? latest = LatestText(row);
        // With no stored word, the row's own preview is used.
        var shown = latest is null ? row : row with { Preview = latest };
        one.Preview = SessionRules.PreviewOf(shown);
        one.LastActive = at(row.LastActive ?? row.StartedAt);
        one.StartedAt = at(row.StartedAt);
        one.Source = row.Source;
        one.Unread = green;
        one.IsRunning = running;
        one.Pinned = pinned;
        one.Archived = archived || row.Archived == true;
        one.Outside = ChatSource.IsMessaging(row.Source);
        one.Tokens = row.TotalTokens;
        one.Cost = row.CostUsd;
        one.Metadata = SessionRules.Metadata(row.GitBranch, row.Model, row.MessageCount, row.ToolCallCount);
        one.Branch = row.GitBranch;
        one.Cwd = row.Cwd;
        one.Model = row.Model;
        one.MessageCount = row.MessageCount;
        one.Owner = row.UserId;
        one.Pending = pending;
        // The state someone watching the list should see. Working stays visible under
        // a sent message for as long as the turn runs.
        one.Status = waiting ? SessionStatus.WaitingToRespond
            : running ? SessionStatus.Working
            : green ? SessionStatus.UnreadResponse
            : pending is { Failed: false } ? SessionStatus.Sending
            : SessionStatus.None;
        // A step reading is shown only while the chat counts as running, so a leftover reading
        // never labels a settled chat.
        one.Step = running ? step : null;
        return one;
    }

    /// Chats the sidebar is for: no bot chats, background runs only when they
    /// are to be shown, and none that are on their way out.
    private bool Listable(SidebarSessionRow r)
        => !SessionRules.IsBotChat(r)
           && (Device.ShowBackgroundRuns || !SessionRules.IsBackgroundRun(r))
           && !_leaving.Contains(r.WriteKey);

    public List<SessionSummary> LiveSummaries()
    {
        // Summary takes _gate again on this same thread. Monitor locks are reentrant, so the
        // nested lock goes through instead of deadlocking.
        lock (_gate) return _recents.Where(Listable).Where(r => r.Archived != true)
            .Select(r => Summary(r)).ToList();
    }

    public List<SessionSummary> ArchivedSummaries()
    {
        lock (_gate) return _archived.Where(Listable).Select(r => Summary(r, archived: true)).ToList();
    }

    public List<SessionProjectEntry> ProjectEntries()
    {
        lock (_gate) return SessionProjects.MenuEntries(ProjectsByProfile, BotOrder);
    }

    /// Collapsed sections are remembered per chip: a group never rolled up
    /// under one chip shouldn't be rolled up under another, and the fold must
    /// be there again the next launch. New keys read as open.
    private string ChipKey => BotFilter ?? "*";

    public SessionListInput Input(bool liveUnderProjects = true) => new()
    {
        Live = LiveSummaries(),
        Archived = ArchivedSummaries(),
        Prefs = Prefs,
        BotFilter = BotFilter,
        ProjectsByProfile = ProjectsByProfile,
        Projects = ProjectEntries(),
        CollapsedGroups = Device.CollapsedGroups.GetValueOrDefault(ChipKey)?.ToHashSet() ?? [],
        OpenGroups = OpenGroups,
        ExpandedGroups = ExpandedGroups,
        KeepNew = KeepNew,
        BotNames = BotNames, StatusChip = StatusChip,
        LiveUnderProjects = liveUnderProjects,
    };

    public List<SessionGroup> Groups() => SessionListPipeline.Groups(Input());

    public SessionFilterState FilterState() => new()
    {
        Prefs = Prefs,
        ShowBackgroundRuns = Device.ShowBackgroundRuns,
        BotFilter = BotFilter,
        Projects = ProjectEntries(),
        // One profile has nothing to switch between, whatever the config has.
        BotCount = Math.Max(BotOrder.Count, LiveSummaries().Select(s => s.Profile).Distinct().Count()),
        AnySpend = LiveSummaries().Any(s => s.Cost >= 0.01),
        // A session that answered while you weren't looking.
        HasUnread = LiveSummaries().Any(s => s.Unread),
    };

    public void ApplyFilter(SessionFilterAction action, string homeBot)
    {
        SessionFilterState state = FilterState();
        // Apply edits state in place. False means nothing changed, so nothing is persisted.
        if (!SessionFilterMenu.Apply(action, state, homeBot)) return;
        BotFilter = state.BotFilter;
        Device.ShowBackgroundRuns = state.ShowBackgroundRuns;
        Persist();
        Raise();
        // Only turning archived on starts a fetch, and it isn't awaited.
        if (action.Kind == SessionFilterActionKind.Archived && Prefs.ShowArchived)
            _ = LoadArchivedAsync();
    }

    public void SetCollapsed(string groupId, bool collapsed)
    {
        if (!Device.CollapsedGroups.TryGetValue(ChipKey, out List<string>? ids))
            Device.CollapsedGroups[ChipKey] = ids = [];
        // Remove-then-add keeps at most one entry per group. Unfolding just removes it.
        ids.Remove(groupId);
        if (collapsed) ids.Add(groupId);
        Persist();
        Raise();
    }

    public void Toggle(HashSet<string> set, string id)
    {
        if (!set.Remove(id)) set.Add(id);
        Raise();
    }

    public void Changed_() => Raise();

    public List<SessionSummary> Search(string query)
    {
        // Every whitespace-separated word must appear somewhere in the title, preview or owner
        // name, in any order and case-insensitively. A blank query returns nothing rather than
        // everything.
        string[] words = query.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new();
        List<SessionSummary> all;
        lock (_gate)
            all = _recents.Concat(_archived).Where(r => !SessionRules.IsBotChat(r))
                .Select(r => Summary(r, archived: _archived.Contains(r))).ToList();
        return SessionListPipeline.Sort(all.Where(s =>
        {
            string hay = string.Join('\n', s.Title, s.Preview ?? "", SessionRules.OwnerName(s.Profile, BotNames));
            return words.All(w => hay.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        }), SessionSortBy.Updated);
    }

    // ─── actions ────────────────────────────────────────────────────────────

    private void RefuseWhenReadOnly()
    {
        if (ReadOnly)
            throw new BotWriteException("", "Changes are turned off for this gateway in this build.");
    }

    private void Update(string profile, string id, Func<SidebarSessionRow, SidebarSessionRow> change)
    {
        void In(List<SidebarSessionRow> rows)
        {
            // Every matching copy is changed, in whichever lists it sits.
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Id == id && rows[i].Profile == profile) rows[i] = change(rows[i]);
        }
        lock (_gate) { In(_recents); In(_messaging); In(_archived); }
        Raise();
    }

    public async Task SetPinnedAsync(SessionSummary s, bool pinned)
    {
        SidebarSessionRow? row = Row(s.Profile, s.Id);
        if (row is null) return;
        // Holds the value the user saw before: the device pin if there is one, otherwise the
        // server's flag.
        bool hadPin = Device.Pins.TryGetValue(row.WriteKey, out bool now);
        bool? before = hadPin ? now : row.Pinned;
        Device.Pins[row.WriteKey] = pinned;
        Update(s.Profile, s.Id, r => r with { Pinned = pinned });
        Persist();
        // In read-only mode the pin stays on this device and nothing is sent.
        if (ReadOnly) return;
        try { await SessionWrite.PatchAsync(_gw, s.Id, s.Profile, new Json.JsonObject { ["pinned"] = pinned }); }
        catch (GatewayException)
        {
            if (hadPin) Device.Pins[row.WriteKey] = now;
            else Device.Pins.Remove(row.WriteKey);
            Update(s.Profile, s.Id, r => r with { Pinned = before });
            Persist();
            throw;
        }
    }

    /// Marking a chat unread is kept on this device and sent to the server
    /// when changes are allowed. Opening a chat clears it on the server too.
    public async Task SetUnreadAsync(SessionSummary s, bool unread)
    {
        SidebarSessionRow? row = Row(s.Profile, s.Id);
        if (row is null) return;
        if (unread)
        {
            Device.Unread.Mark(row);
            Persist();
            Raise();
            // A failed write is ignored: the mark stays on this device either way.
            if (!ReadOnly)
                try { await SessionWrite.PatchAsync(_gw, s.Id, s.Profile, new Json.JsonObject { ["unread"] = true }); }
                catch (GatewayException) { }
        }
        else await OpenedAsync(s.Profile, s.Id);
    }

    public async Task OpenedAsync(string profile, string id)
    {
        SidebarSessionRow? row = Row(profile, id);
        if (row is null) return;
        bool was = row.Unread == true;
        Device.Unread.Opened(row, was && ReadOnly);
        Persist();
        // There is nothing to clear on the server when the row wasn't unread there, or when writes
        // are off. The repaint still shows the device-side change.
        if (!was || ReadOnly) { Raise(); return; }
        Update(profile, id, r => r with { Unread = false });
        try { await SessionWrite.PatchAsync(_gw, id, profile, new Json.JsonObject { ["unread"] = false }); }
        catch (GatewayException) { Update(profile, id, r => r with { Unread = true }); }
    }

    public async Task MarkAllReadAsync()
    {
        var unread = LiveSummaries().Where(s => s.Unread).ToList();
        // At most 4 writes are in flight at once.
        var limit = new SemaphoreSlim(4);
        try
        {
            await Task.WhenAll(unread.Select(async s =>
            {
                await limit.WaitAsync();
                try { await OpenedAsync(s.Profile, s.Id); }
                finally { limit.Release(); }
            }));
            // One repaint once every chat has been handled.
            Raise();
        }
        finally { limit.Dispose(); }
    }

    public async Task SetArchivedAsync(SessionSummary s, bool archived)
    {
        RefuseWhenReadOnly();
        // Take the row out of the tab now rather than waiting for the server
        // to confirm; put it back if the server says no.
        SidebarSessionRow? row = Row(s.Profile, s.Id);
        // The NUL separator keeps profile and id apart when joined: ("a", "bc") and ("ab", "c")
        // would both give "abc" with no separator, but give "a\0bc" and "ab\0c" with it.
        string key = s.Profile + "\0" + s.Id;
        // While the key is in the set, the row is hidden from the lists until the write finishes
        // or fails.
        lock (_gate) _leaving.Add(key);
        Raise();
        try { await SessionWrite.PatchAsync(_gw, s.Id, s.Profile, new Json.JsonObject { ["archived"] = archived }); }
        catch (GatewayException)
        {
            lock (_gate) _leaving.Remove(key);
            Raise();
            throw;
        }
        lock (_gate)
        {
            _leaving.Remove(key);
            if (archived)
            {
                _recents.RemoveAll(r => r.Id == s.Id && r.Profile == s.Profile);
                if (row is not null)
                {
                    _archived.RemoveAll(r => r.WriteKey == row.WriteKey);
                    // An archived row goes to the top of the archived list. An unarchived row is
                    // appended to the end of Recents.
                    _archived.Insert(0, row with { Archived = true });
                }
            }
            else
            {
                _archived.RemoveAll(r => r.Id == s.Id && r.Profile == s.Profile);
                if (row is not null && !_recents.Any(r => r.WriteKey == row.WriteKey))
                    _recents.Add(row with { Archived = false });
            }
        }
        Raise();
    }

    /// The typed title, trimmed, is shown at once; the gateway's stored title
    /// replaces it when it answers, and a blank one clears it.
    public async Task<string> RenameAsync(SessionSummary s, string title)
    {
        RefuseWhenReadOnly();
        string typed = title.Trim();
        string? before = Row(s.Profile, s.Id)?.Title;
        // A blank title becomes null rather than an empty string.
        Update(s.Profile, s.Id, r => r with { Title = typed.Length == 0 ? null : typed });
        try
        {
            RestAnswer response = await SessionWrite.PatchAsync(_gw, s.Id, s.Profile, new Json.JsonObject { ["title"] = typed });
            // If the answer carries no title, the typed one stands.
            string stored = RosterText.Trimmed(response.Json?["title"]) ?? typed;
            Update(s.Profile, s.Id, r => r with { Title = stored.Length == 0 ? null : stored });
            return stored;
        }
        catch (GatewayException)
        {
            // On failure the earlier title comes back, and the error still reaches the caller.
            Update(s.Profile, s.Id, r => r with { Title = before });
            throw;
        }
    }

    public async Task DeleteAsync(SessionSummary s)
    {
        RefuseWhenReadOnly();
        // The lists change only after the gateway confirms. A failure leaves every list as it was
        // and raises no Deleted.
        await SessionWrite.DeleteAsync(_gw, s.Id, s.Profile);
        lock (_gate)
        {
            _recents.RemoveAll(r => r.Id == s.Id && r.Profile == s.Profile);
            _archived.RemoveAll(r => r.Id == s.Id && r.Profile == s.Profile);
            _messaging.RemoveAll(r => r.Id == s.Id && r.Profile == s.Profile);
        }
        // Deleted fires before the general repaint.
        Deleted?.Invoke(s.Profile, s.Id);
        Raise();
    }

    /// The project in the chat's profile that owns its cwd; null when none
    /// does.
    public SessionProject? ProjectOf(SessionSummary s)
    {
        lock (_gate)
        {
            string? owner = ProjectsByProfile.TryGetValue(s.Profile, out List<SessionProject>? ps)
                ? SessionProject.OwnerOf(s.Cwd, ps)
                : null;
            // ps is set here: owner is non-null only when the lookup succeeded.
            return owner is null ? null : ps!.FirstOrDefault(p => p.Id == owner);
        }
    }

    /// The profile's own non-auto projects, the current one included.
    public IReadOnlyList<SessionProject> MoveTargets(SessionSummary s)
    {
        lock (_gate)
            return ProjectsByProfile.TryGetValue(s.Profile, out List<SessionProject>? ps)
                ? ps.Where(p => !p.IsAuto).ToList()
                : new List<SessionProject>();
    }

    /// session.workspace.move points the chat at the project's root folder.
    public async Task MoveAsync(SessionSummary s, SessionProject project)
    {
        RefuseWhenReadOnly();
        Json.JsonNode answer = await _gw.CallAsync("session.workspace.move", new Json.JsonObject
        {
            ["cwd"] = project.Root, ["session_key"] = s.Id, ["profile"] = s.Profile,
        }, timeout: TimeSpan.FromSeconds(30));
        // The gateway's cwd is kept, with the project root as a fallback.
        string moved = RosterText.Trimmed(answer["cwd"]) ?? project.Root;
        Update(s.Profile, s.Id, r => r with { Cwd = moved });
    }

    /// Returns the new project (its ownership: the picked folder, or the next
    /// free auto folder). With no folder chosen, one is made on the computer
    /// first.
    public async Task<SessionProject> CreateProjectAsync(string name, string folder, string profile)
    {
        RefuseWhenReadOnly();
        string clean = name.Trim();
        // A non-blank folder is used as typed once trimmed, with no retry.
        if (folder.Trim() is { Length: > 0 } chosen) return await CreateProjectAtAsync(clean, chosen, profile);
        // No folder: the gateway needs one, so an auto folder is made,
        // with the next one tried when a taken folder is rejected.
        for (int n = 1; ; n++)
        {
            string path = await MakeFolderAsync(SessionProject.AutoFolder(clean, n));
            try { return await CreateProjectAtAsync(clean, path, profile); }
            catch (GatewayException e) when (e.Message.Contains("already belongs to project") && n < 5) { }
        }
    }

    /// POST /api/files/mkdir.
    private async Task<string> MakeFolderAsync(string path)
    {
        RestAnswer answer = await _gw.RestAsync(System.Net.Http.HttpMethod.Post, "/api/files/mkdir", null,
            new Json.JsonObject { ["path"] = path });
        // The gateway may answer with the path it actually made, and that path is preferred.
        if (answer.Ok) return RosterText.Trimmed(answer.Json?["path"]) ?? path;
        // A 404 gives no reason. Otherwise the reason is ended with punctuation: "permission
        // denied" becomes "permission denied.".
        string? raw = answer.Status == 404 ? null : BotStore.RestReason(answer).Trim();
        string? why = raw is null ? null
            : raw.EndsWith('.') || raw.EndsWith('!') || raw.EndsWith('?') ? raw : raw + ".";
        // OfType drops the null reason, leaving "Couldn’t make the folder x. Type a folder to use
        // instead."
        throw new BotWriteException("", string.Join(" ",
            new[] { "Couldn’t make the folder " + path + ".", why, "Type a folder to use instead." }.OfType<string>()));
    }

    private async Task<SessionProject> CreateProjectAtAsync(string clean, string path, string profile)
    {
        Json.JsonNode answer;
        try
        {
            answer = await _gw.CallAsync("projects.create", new Json.JsonObject
            {
                ["name"] = clean, ["folders"] = new Json.JsonArray(path),
                ["use"] = false, ["profile"] = profile,
            }, timeout: TimeSpan.FromSeconds(30));
        }
        catch (GatewayException e) when (e.RpcCode == -32601)
        {
            throw new BotWriteException("", "This gateway doesn’t have projects yet. Update Taltedex on the computer running Taltedex, then try again.");
        }
        Json.JsonNode? raw = answer["project"];
        // The id falls back to the name. The primary path falls back to the first listed folder,
        // then to the requested path.
        string id = RosterText.Trimmed(raw?["id"]) ?? clean;
        string primary = RosterText.Trimmed(raw?["primary_path"])
            ?? (raw?["folders"] as Json.JsonArray)?.Select(f => RosterText.Trimmed(f?["path"]))
               .FirstOrDefault(x => x != null) ?? path;
        var made = new SessionProject(id, RosterText.Trimmed(raw?["name"]) ?? clean,
            primary, new[] { primary }, false);
        lock (_gate)
        {
            if (!ProjectsByProfile.TryGetValue(profile, out List<SessionProject>? list))
                ProjectsByProfile[profile] = list = new();
            // Added locally at once. The next tree read replaces the whole list for this profile.
            list.Add(made);
        }
        // Dropping the stamp lets the next LoadProjectsAsync read this profile again at once
        // instead of waiting out the minute.
        _projectsReadAt.Remove(profile);
        // The returned row is what instantly files the selected chat,
        // without waiting for projects.tree.
        Raise();
        return made;
    }

    /// Starts a new chat under this profile, in the given folder when there
    /// is one.
    public async Task<string> NewChatAsync(string profile, string? folder = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        RefuseWhenReadOnly();
        var body = new Json.JsonObject { ["profile"] = profile, ["follow_profile_config"] = true };
        Json.JsonNode made = await SessionCreate.CallAsync(_gw.CallAsync, body, profile, TimeSpan.FromSeconds(30), folder, ct);
        ct.ThrowIfCancellationRequested();
        // stored_session_id is preferred over session_id. With neither, the chat counts as not
        // made.
        string? id = RosterText.Trimmed(made["stored_session_id"]) ?? RosterText.Trimmed(made["session_id"])
            ?? throw new BotWriteException("", "The gateway didn’t make the new chat.");
        StartedChats.Note(profile, id);
        return id;
    }

    /// Full branch at the current conversation end, per session.branch_stored,
    /// in the source chat's folder when it has one.
    public async Task<string> BranchAsync(SessionSummary s)
    {
        RefuseWhenReadOnly();
        var body = new Json.JsonObject
        {
            ["cols"] = 96, ["source"] = "desktop",
            ["profile"] = s.Profile, ["parent_session_id"] = s.Id,
        };
        string? cwd = Row(s.Profile, s.Id)?.Cwd;
        if (cwd is not null) body["cwd"] = cwd;
        Json.JsonNode made;
        try
        {
            made = await _gw.CallAsync("session.branch_stored", body, timeout: TimeSpan.FromSeconds(60));
        }
        catch (GatewayException e) when (e.RpcCode == -32601)
        {
            throw new BotWriteException("", "This gateway can’t branch chats yet. Update Taltedex on the computer running Taltedex, then try again.");
        }
        // Not awaited, so the new chat shows up once the refresh lands.
        _ = RefreshAsync();
        return RosterText.Trimmed(made["stored_session_id"]) ?? RosterText.Trimmed(made["session_id"])
            ?? throw new BotWriteException("", "The gateway didn’t make the new chat.");
    }

    /// The reason to show someone for a failed change.
    public static string ReasonOf(Exception e) => e switch
    {
        BotWriteException b => b.Reason,
        GatewayException { Code: "timeout" } => "Your gateway didn’t answer in time. Try again in a moment.",
        GatewayException { IsConnectionLost: true } =>
            "The connection dropped before your gateway answered. Check that it went through, then try again.",
        GatewayException { Status: 403 } =>
            "Taltedex says this chat belongs to another sign-in. If you made it in IxdaZo, update Taltedex’s notification add-on in Settings › Notifications, then try again.",
        GatewayException g => g.PlainReason,
        _ => e.Message,
    };
}
