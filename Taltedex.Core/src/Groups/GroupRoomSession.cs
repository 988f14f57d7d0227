using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// Presents one group as the messages page presents one agent: the same observation → snapshot/delta → state /
/// event delivery the server connection gives a bot conversation, so the
/// page and its view are untouched.
///
/// The adaptation, all behind that surface:
///  * identity — the room key is the selection key, its uid the storage scope;
///  * availability — the room stays open on a name change, its selectors
///        keep working on the new key, the page stops at the room's end;
///  * no model step — the transcript is the room log itself, each exchange
///        entry one message, every turn still identifiable so an in-flight
///        one's text can be replaced in place as it grows;
///  * no commands — slash commands aren't supported in group chats (refused
///        before assignment), and nothing here offers any;
///  * explicit state — the room controls the page's model's place, telling
///        a chosen member's turn from a reply-wait;
///  * no scrollback — who a departed member was is the seat's own fate.
public sealed class GroupRoomSession : IDisposable
{
    public const string EarlierNotice =
        "Earlier messages are on the device that sent them.";

    public const string SlashNotice =
        "Slash commands are not supported in group chats. Open an individual bot chat to use them.";

    public Func<ConnectionState> ConnectionProvider { get; set; } = () => ConnectionState.Open;

    /// The room's transcript as the page reads it — built only when the log changes.
    public IReadOnlyList<ChatMessage> Messages { get; private set; } = [];

    /// How many times the transcript was rebuilt — a state or ghost change must not force one.
    public int Rebuilds { get; private set; }

    public Action<bool>? OnObservingChange { get; set; }
    public Action<RoomChange>? OnChange { get; set; }
    public Action<string>? OnRoomGone { get; set; }
    public Action? OnChromeChange { get; set; }

    private readonly GroupStore store;
    private readonly GroupEngine engine;
    private readonly Guid uid;
    private readonly string accountId;
    // Content revisions, keyed by message id — deliberately outliving the
    // built transcript, so a message edited-then-undone and rebuilt still
    // reports unchanged (GroupRoomSessionTests.StreamingRowRebuildsStayQuiet).
    private readonly Dictionary<string, int> revisions = [];

    private List<GroupMessage> builtLog = [];
    private List<GroupSeat> builtSeats = [];
    private Dictionary<string, string> builtLabels = [];
    private bool observing;
    private string? lastKey;
    private string lastName;
    private bool gone;
    private string chromeSignature = "";
    private int builtOmitted;
    private GroupMessage? replyTarget;

    private GroupRoomSession(GroupRoom room, GroupStore store, GroupEngine engine, string accountId)
    {
        this.store = store;
        this.engine = engine;
        this.accountId = accountId;
        uid = room.Uid;
        lastKey = room.Key;
        lastName = room.Name;
        // Building the transcript and signature before subscribing means the first store change
        // compares against real state, not an empty one.
        Rebuild(room, store.Seated(room));
        chromeSignature = Signature(room, store.Seated(room));
        store.Changed += StoreChanged;
    }

    /// The session for the group opened under `key`, or none once it is gone.
    public static GroupRoomSession? Open(string key, GroupStore store, GroupEngine engine, string accountId)
    {
        var room = store.Room(key);
        return room == null ? null : new GroupRoomSession(room, store, engine, accountId);
    }

    public void Dispose() => store.Changed -= StoreChanged;

    /// <summary>
    /// Lookups go by uid, so a renamed room still resolves to this session.
    /// </summary>
    private GroupRoom? Room => store.Room(uid);
    private List<GroupSeat> Seats => Room is { } r ? store.Seated(r) : [];

    public void Start()
    {
        // Repeated calls are ignored, so the observing callback fires only on a real transition.
        if (observing) return;
        observing = true;
        // Opening the room marks it read before late replies are collected.
        store.SetUnread(RoomKey, false);
        OnObservingChange?.Invoke(true);
        engine.CollectLateReplies();
    }

    public void StopObserving()
    {
        if (!observing) return;
        observing = false;
        OnObservingChange?.Invoke(false);
    }

    public void Send(string text)
    {
        // Slash commands, and rooms with no member able to drive, are refused here before the
        // engine sees the text.
        if (Refusal(text) != null) return;
        // The reply target is cleared only when the send goes out, so a refused or failed send
        // keeps its thread.
        if (engine.Send(text, RoomKey, replyTarget?.Thread) is GroupSendOutcome.Sent)
            ReplyTarget = null;
    }

    // room-owned surface — the page reads this instead of the
    // messages page's account/agent kind, which a group room doesn't have
    public string LayoutScope => accountId + "|room|" + uid.ToString().ToUpperInvariant();

    /// <summary>
    /// While a member's turn waits on the user, that member's name is shown. Otherwise the room
    /// title is.
    /// </summary>
    public string BotName =>
        Room?.Turn is { WaitingOnUser: true } t && Seats.FirstOrDefault(s => s.Key == t.Name) is { } seat
            ? seat.Display
            : Title;

    public DateTimeOffset? SeenThrough => Room?.Log is { Count: > 0 } log
        ? DateTimeOffset.FromUnixTimeMilliseconds((long)log[^1].At)
        : null;

    public string Title => Room?.Name ?? lastName;

    /// Groups have no profile — one toolset apiece is a later change.
    public string Profile => "";

    /// <summary>
    /// `lastKey` is set in the constructor and on every store change, so it is filled once the
    /// session exists.
    /// </summary>
    public string RoomKey => Room?.Key ?? lastKey!;
    public string RoomName => Title;

    public GroupMessage? ReplyTarget
    {
        get => replyTarget;
        set { if (replyTarget != value) { replyTarget = value; OnChromeChange?.Invoke(); } }
    }

    public bool IsEmptyRoom => Room?.Log.Count is null or 0;
    public IReadOnlyList<string> MemberNames => [.. Seats.Select(s => s.Display)];
    public bool RoomRunning => Room?.Running ?? false;

    public ConnectionState Connection => ConnectionProvider();

    public string? StatusText => Connection switch
    {
        ConnectionState.Connecting => "Reconnecting…",
        ConnectionState.Offline => "Offline",
        _ => null,
    };

    /// <summary>
    /// Undelivered entries are re-keyed from entry ids to the page's message ids.
    /// </summary>
    public IReadOnlyDictionary<string, string> Undelivered =>
        (Room?.Undelivered ?? []).ToDictionary(kv => MessageId(kv.Key), kv => kv.Value);

    public IReadOnlySet<string> Retrying => engine.AllRetrying.Select(MessageId).ToHashSet();

    public IReadOnlyList<string> Paused =>
        Room is not { } room
            ? Array.Empty<string>()
            : [.. Seats.Where(s => room.Holds.ContainsKey(s.Key)).Select(s => s.Display)];

    /// <summary>
    /// This shows nothing unless the room is running. A turn whose member has no seat shows a
    /// generic line.
    /// </summary>
    public IReadOnlyList<RoomTyping> Typing =>
        Room is not { Running: true } room
            ? Array.Empty<RoomTyping>()
            : room.Turn is { } turn && Seats.FirstOrDefault(s => s.Key == turn.Name) is { } seat
                ? [new RoomTyping(Sender(seat), turn.WaitingOnUser
                    ? "Waiting for your answer"
                    : seat.Display + " is replying…")]
                : [new RoomTyping(null, "Replying…")];

    /// <summary>
    /// Offline and failed connections take precedence over any turn state.
    /// </summary>
    public string RoomStatusLine =>
        Connection is ConnectionState.Offline
            ? "Offline"
            : Room is { Running: true } r && r.Turn is { } turn
                ? turn.WaitingOnUser
                    ? "Waiting for your reply"
                    : Seats.FirstOrDefault(s => s.Key == turn.Name) is { } seat
                        ? GroupRowWords.Replying([seat.Display])
                        : GroupRowWords.Members(MemberNames)
                : GroupRowWords.Members(MemberNames);

    public IReadOnlyList<(string Tag, string Label, ChatSender? Sender)> MentionChoices =>
        [.. Seats.Select(s => (GroupMentions.TagFor(s), s.Display, (ChatSender?)Sender(s)))];

    public RoomSendRefusal? Refusal(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return null;
        if (GroupPrompt.IsSlashCommand(trimmed)) return new RoomSendRefusal.SlashCommand();
        return Seats.Any(s => s.CanDrive) ? null : new RoomSendRefusal.NoMembers(Title);
    }

    public Task<bool> StopRoomAsync() => engine.StopAsync(RoomKey);
    public void ResumeAll() => engine.ResumeAll(RoomKey);

    /// Looks the entry up by its message id — the rows the page carries
    /// around are a detached snapshot a later change may have replaced
    /// (GroupRoomSessionTests.RetryAndDeleteFindTheirEntryFreshWhenTheRowIsStale).
    public void Retry(string messageId)
    {
        if (Entry(messageId)?.Id is not { } entryId) return;
        engine.Retry(entryId, RoomKey);
        // The row is reported as updated right away so its retry state shows without waiting for a
        // store change.
        OnChange?.Invoke(new RoomChange.Updated([messageId]));
    }

    public void DeleteUndelivered(string messageId)
    {
        if (Entry(messageId)?.Id is { } entryId)
            engine.DeleteEntry(entryId, RoomKey);
    }

    /// The mention tag a message's author can be called by — and only what
    /// resolves to a current member: a departed or unknown author yields
    /// none, because mention becomes appending plain "@Name" text and that
    /// must never be stale.
    public string? MentionTag(string messageId) =>
        Entry(messageId) is { } e && e.From is { Kind: GroupAuthorKind.Member }
            && Seats.FirstOrDefault(s => s.Name == e.From.Name) is { } seat
                ? GroupMentions.TagFor(seat) : null;

    /// The header of a reply thread's context.
    public string ReplyHeader(GroupMessage entry)
    {
        // The user's own entries are headed "You". A member falls back to the raw name when no
        // label is known.
        var name = entry.From.Kind == GroupAuthorKind.User ? "You"
            : store.Labels(Seats).GetValueOrDefault(entry.From.Name) ?? entry.From.Name;
        return "Replying in thread · " + name;
    }

    /// The entry behind a message id as the page shows it — "room-<id>" for
    /// an entry with an id, "room-k<hash of its key>" for one without
    /// (GroupRoomSessionTests.RetryMatchesAnEntryWithNoId).
    public GroupMessage? Entry(string messageId)
    {
        var room = Room;
        return room?.Log.FirstOrDefault(e => MessageId(e) == messageId);
    }

    public static string MessageId(string entryId) => "room-" + entryId;

    public static string MessageId(GroupMessage entry)
    {
        if (!string.IsNullOrEmpty(entry.Id)) return MessageId(entry.Id!);
        // FNV-1a over the entry's key, so an entry without an id keeps a stable one
        var hash = 14695981039346656037ul;
        foreach (var b in Encoding.UTF8.GetBytes(GroupSnapshot.EntryKey(entry)))
            hash = (hash ^ b) * 1099511628211ul;
        return "room-k" + Base36(hash);
    }

    private static string Base36(ulong value)
    {
        // Zero would otherwise produce an empty string from the loop.
        if (value == 0) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var chars = new Stack<char>();
        while (value > 0) { chars.Push(digits[(int)(value % 36)]); value /= 36; }
        // The stack yields the most significant digit first. For 71 it pushes 'z' (71 % 36 = 35),
        // then '1', giving "1z".
        return new string([.. chars]);
    }

    public static ChatSender Sender(GroupSeat seat) =>
        new(seat.Key, seat.Display, seat.Head, seat.Name, ChatSenderColors.Hex(seat.Head, seat.Name));

    private void Rebuild(GroupRoom room, List<GroupSeat> seats)
    {
        Rebuilds++;
        builtLog = [.. room.Log];
        builtOmitted = room.Omitted;
        builtSeats = seats;
        var byKey = new Dictionary<string, GroupSeat>();
        // Keyed by seat name, not seat key. The first seat with a given name wins on duplicates.
        foreach (var seat in seats) byKey.TryAdd(seat.Name, seat);
        var labels = store.Labels(seats);
        builtLabels = labels;
        // The extra slot is for the earlier-messages notice.
        var messages = new List<ChatMessage>(room.Log.Count + 1);
        if (room.Omitted > 0)
        {
            messages.Add(new ChatMessage(
                "room-notice-earlier",
                Role.System,
                [new TextPart(EarlierNotice)]));
        }
        var seen = new HashSet<string>();
        foreach (var entry in room.Log)
        {
            var id = MessageId(entry);
            // Two entries with the same page id are shown once, and the first one wins. The same
            // applies to entries without an id whose keys hash alike.
            if (!seen.Add(id)) continue;
            var at = DateTimeOffset.FromUnixTimeMilliseconds((long)entry.At);
            if (entry.From.Kind == GroupAuthorKind.User)
                messages.Add(new ChatMessage(id, Role.User, [new TextPart(entry.Text)], at));
            else
            {
                ChatSender sender;
                // A member's own seat face is used only for an unsourced entry. Sourced or
                // departed authors get a plain sender instead.
                if (byKey.TryGetValue(entry.From.Name, out var seat) && string.IsNullOrEmpty(entry.From.Source))
                    sender = Sender(seat);
                else
                {
                    // A departed member's authorship still reads, in the
                    // same avatar palette and without mimicking a bot.
                    var shown = labels.GetValueOrDefault(entry.From.Name) ?? entry.From.Name;
                    var label = string.IsNullOrEmpty(entry.From.Source) ? shown : shown + " · " + entry.From.Source;
                    sender = new ChatSender(
                        entry.From.Source + "::" + entry.From.Name,
                        label,
                        null,
                        entry.From.Name,
                        ChatSenderColors.Hex(null, entry.From.Name));
                }
                messages.Add(new ChatMessage(id, Role.Assistant, [new TextPart(entry.Text)], at) { Sender = sender });
            }
        }
        // Content changes that keep a page row's reference alive must be
        // visible too — every stable-row pass matches on the revision.
        var byId = new Dictionary<string, ChatMessage>();
        // `Messages` is still the previous transcript here. It is replaced only at the end of this
        // method.
        foreach (var m in Messages) byId.TryAdd(m.Id, m);
        for (var i = 0; i < messages.Count; i++)
        {
            var id = messages[i].Id;
            var revision = revisions.GetValueOrDefault(id);
            // The previous row's counter is zeroed so that only content is compared, not the
            // counter. A row that differs bumps its stored revision (2 becomes 3). An id with no
            // previous row keeps whatever revision it last had.
            if (byId.TryGetValue(id, out var previous) && !Same(previous with { Revision = 0 }, messages[i]))
                revision++;
            revisions[id] = revision;
            messages[i] = messages[i] with { Revision = revision };
        }
        // Pruning starts only past twice the row count plus 64. With 10 rows, nothing is dropped
        // until 85 ids are tracked. The notice id is never in `seen`, so it is excluded by name.
        if (revisions.Count > messages.Count * 2 + 64)
            foreach (var key in revisions.Keys.Where(k => !seen.Contains(k) && k != "room-notice-earlier").ToList())
                revisions.Remove(key);
        Messages = messages;
    }

    private static bool Same(ChatMessage a, ChatMessage b)
    {
        if (a.Id != b.Id || a.Role != b.Role || a.Timestamp != b.Timestamp ||
            a.Revision != b.Revision || a.Sender != b.Sender || a.Parts.Count != b.Parts.Count)
            return false;
        for (var i = 0; i < a.Parts.Count; i++)
            if (!Equals(a.Parts[i], b.Parts[i])) return false;
        return true;
    }

    /// A seat's page-visible face. `Friendly` and `PreviousNames` are the
    /// strings AttachDisplay reads (the seat's kind glyph, its former names),
    /// `Descriptor` every picker row it shows — all must be part of the
    /// change test, or a same-role addition makes updates go quiet.
    private static bool SameSeat(GroupSeat a, GroupSeat b) =>
        a.Key == b.Key && a.Name == b.Name && a.Display == b.Display && a.Handle == b.Handle
        && a.Title == b.Title && a.Remote == b.Remote && a.RemoteLabel == b.RemoteLabel
        && a.Missing == b.Missing
        && a.Friendly.SequenceEqual(b.Friendly)
        && a.PreviousNames.SequenceEqual(b.PreviousNames)
        && JsonNode.DeepEquals(a.Head, b.Head) && a.Descriptor.Same(b.Descriptor);

    private string Signature(GroupRoom room, List<GroupSeat> seats)
    {
        var turn = room.Turn is { } t ? $"{t.Name}|{t.Thread}|{t.WaitingOnUser}" : "-";
        // Keys are sorted ordinally so that dictionary enumeration order cannot make identical
        // state look changed.
        return $"{room.Name}|{room.Image?.GetHashCode()}|{room.Running}|{turn}" +
            $"|{string.Join(",", room.Holds.Keys.Order(StringComparer.Ordinal))}" +
            $"|{string.Join(",", seats.Select(s => s.Display))}" +
            $"|{string.Join(",", room.Undelivered.Keys.Order(StringComparer.Ordinal))}" +
            $"|{string.Join(",", engine.AllRetrying.Order(StringComparer.Ordinal))}";
    }

    private void Emit(RoomChange change) => OnChange?.Invoke(change);

    private void StoreChanged()
    {
        // Once the room is gone the session latches. `OnRoomGone` fires a single time, and later
        // store changes are ignored.
        if (gone) return;
        if (Room is not { } room)
        {
            gone = true;
            OnRoomGone?.Invoke(lastName);
            return;
        }
        // Key and name are remembered so that `RoomKey` and `Title` still answer after the room
        // disappears.
        lastKey = room.Key;
        lastName = room.Name;
        // While the page is observing, any unread flag raised by new activity is cleared at once.
        if (observing && store.IsUnread(room.Key))
            store.SetUnread(room.Key, false);
        var seats = store.Seated(room);
        var labels = store.Labels(seats);
        // A rebuild happens only on log, omitted-count, seat or label changes. Turn, hold and
        // delivery state go through the signature below, so they never raise `Rebuilds`.
        if (!room.Log.SequenceEqual(builtLog) || room.Omitted != builtOmitted ||
            seats.Count != builtSeats.Count || !seats.Zip(builtSeats).All(p => SameSeat(p.First, p.Second)) ||
            labels.Count != builtLabels.Count || labels.Any(kv => builtLabels.GetValueOrDefault(kv.Key) != kv.Value))
        {
            var before = Messages;
            Rebuild(room, seats);
            var after = Messages;
            var beforeIds = before.Select(m => m.Id).ToList();
            var afterIds = after.Select(m => m.Id).ToList();
            // Both delta branches compare only positionally paired rows. In the append branch the
            // zip stops at the old length, so new rows are never reported as updated, only as
            // appended.
            List<string> Changed() => [.. before.Zip(after).Where(p => !Same(p.First, p.Second)).Select(p => p.Second.Id)];
            // Same ids in the same order means only in-place updates. A strict extension of the
            // old ids means updates plus an append. Anything else, such as a removal or reorder,
            // resets the page.
            if (beforeIds.SequenceEqual(afterIds))
            {
                var changed = Changed();
                if (changed.Count > 0) Emit(new RoomChange.Updated(changed));
            }
            else if (afterIds.Count > beforeIds.Count && afterIds.Take(beforeIds.Count).SequenceEqual(beforeIds))
            {
                var changed = Changed();
                if (changed.Count > 0) Emit(new RoomChange.Updated(changed));
                Emit(new RoomChange.Appended([.. afterIds.Skip(beforeIds.Count)]));
            }
            else
                Emit(new RoomChange.Reset());
        }
        // This is checked on every store change, whether or not a rebuild happened. State is
        // emitted only when the chrome-relevant fields actually differ.
        var signature = Signature(room, seats);
        if (signature != chromeSignature)
        {
            chromeSignature = signature;
            Emit(new RoomChange.State());
            OnChromeChange?.Invoke();
        }
    }

    /// Forced pass — a name edit keeps the uid and the persistence paths, so
    /// the availability-preserving flow (as for bot chats) applies.
    public void RefreshState()
    {
        if (Room is not { } room) return;
        // The signature is re-recorded first, so the store change that follows does not emit the
        // same state a second time.
        chromeSignature = Signature(room, Seats);
        Emit(new RoomChange.State());
        OnChromeChange?.Invoke();
    }
}
