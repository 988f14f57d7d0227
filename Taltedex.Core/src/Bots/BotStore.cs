using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Taltedex.Core.Models;
using Taltedex.Core.Net;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Bots;

// Setup → Bots: the phone-side bot roster, every write through the gateway. Refresh failures
// never clear rows; optimistic writes roll back on failure.
public sealed class BotStore
{
  public const string BotsKey = "taltedex-bots";

  private readonly IListsGateway _gw;
  private readonly IDeviceStore _disk;
  private readonly string _diskKey;
  private readonly object _gate = new();
  private readonly SemaphoreSlim _rosterGate = new(1, 1);
  private readonly Dictionary<string, SemaphoreSlim> _serial = new();
  private readonly Dictionary<string, DateTimeOffset> _metaWriteAt = new();
  private readonly Dictionary<string, JsonObject> _createdRows = new();
  private readonly Dictionary<string, DateTimeOffset> _deletedAt = new();
  private readonly Dictionary<string, string> _minted = new();
  private readonly Dictionary<string, string> _descriptions = new();
  private Dictionary<string, Dictionary<string, string>> _steps = [];
  private readonly Dictionary<string, Attention> _attention = [];
  private readonly HashSet<string> _pendingSectionDeletes = [];
  private HashSet<string> _workingIds = [];
  private HashSet<string> _waitingIds = [];
  private List<JsonObject> _rows;
  public const bool ReadsBotSaid = false;

  public BotDeviceState Device { get; }
  public RosterLayout Layout { get; private set; } = new();
  public IReadOnlyList<BotListSection> Sections { get; private set; } = [];
  public IReadOnlyList<BotRow> Rows { get; private set; } = [];
  public bool? BotModeProtocol { get; private set; }
  public bool HasRoster { get; private set; }
  public bool ReadOnly { get; set; }
  public string VisibleBot { get; set; }
  public event Action Changed;
  public TimeSpan FullTimeout { get; set; } = TimeSpan.FromSeconds(120);
  public TimeSpan SlimTimeout { get; set; } = TimeSpan.FromSeconds(20);
  public TimeSpan LastReadTook { get; private set; }
  private readonly HashSet<string> _wakingBots = [];
  private readonly Dictionary<string, ITimer> _wakingTimers = [];
  public TimeSpan WakingGrace { get; set; } = TimeSpan.FromSeconds(1);
  public TimeProvider WakingClock { get; set; } = TimeProvider.System;

  // The chats of each bot that are still generating; any entry lights the bot's working dot.
  private readonly Dictionary<string, HashSet<string>> _workingChats = [];

  public BotStore(IListsGateway gateway, IDeviceStore disk)
  {
    _gw = gateway;
    _disk = disk;
    _diskKey = "bots-" + gateway.AccountId;
    Device = DeviceJson.Load<BotDeviceState>(disk, _diskKey);
    _rows = Device.Rows;
    // Cached rows count as a roster, so the first refresh skips the slim read.
    if (_rows.Count > 0)
    {
      HasRoster = true;
      Rebuild();
    }
  }

  private void Persist()
  {
    lock (_gate)
    {
      Device.Rows = _rows;
      DeviceJson.Save(_disk, _diskKey, Device);
    }
  }

  private List<RosterProfile> Profiles()
  {
    lock (_gate)
    {
      // Held rows minus deleted names, then create overlays the gateway does not list yet, then
      // description overlays laid on copies.
      var rows = _rows.Where(r =>
        RosterText.Trimmed(r["name"]) is { } n && !_deletedAt.ContainsKey(n)
      ).ToList();
      var names = rows.Select(r => RosterText.Trimmed(r["name"])).ToHashSet();
      // A listed name always wins over its create overlay.
      rows.AddRange(_createdRows.Where(kv => !names.Contains(kv.Key)).Select(kv => kv.Value));
      return rows
        .Select(RosterProfile.From)
        .OfType<RosterProfile>()
        .Select(p =>
          _descriptions.TryGetValue(p.Name, out var desc)
            ? RosterProfile.From(WithDescription(p.Raw, desc))
            : p
        )
        .ToList();
    }
  }

  private static JsonObject WithDescription(JsonObject row, string description)
  {
    var copy = (JsonObject)row.DeepClone();
    copy["description"] = description;
    return copy;
  }

  // MARK: - Reads

  public async Task RefreshAsync(CancellationToken ct = default)
  {
    // One refresh at a time; a second waits for the first to land.
    await _rosterGate.WaitAsync(ct);
    try
    {
      // Taken before the slim read, so every overlay comparison in ApplyFull uses the earliest
      // moment this read could reflect.
      var issued = DateTimeOffset.UtcNow;
      // Without a roster yet, a slim read puts rows on screen before the slower full read.
      if (!HasRoster)
      {
        try
        {
          var slim = await _gw.CallAsync(
            "profiles.list",
            new() { ["include_sessions"] = false },
            SlimTimeout,
            ct
          );
          if (slim["profiles"] is JsonArray slimRows)
          {
            lock (_gate)
              _rows = RosterSnapshot
                .MergeSlim(slimRows.OfType<JsonNode>(), _rows)
                .OfType<JsonObject>()
                .ToList();
            HasRoster = true;
            Rebuild();
          }
        }
        catch (GatewayException) { }
      }
      // A slim-read failure is ignored and the full read still runs. A full-read failure
      // propagates and leaves the held rows unchanged.
      var started = DateTimeOffset.UtcNow;
      var result = await _gw.CallAsync("profiles.list", new(), FullTimeout, ct);
      LastReadTook = DateTimeOffset.UtcNow - started;
      ApplyFull(result, issued);
    }
    finally
    {
      _rosterGate.Release();
    }
  }

  /// <summary>Land a full roster read: rows, created and deleted overlays, minted chats, meta,
  /// sections and unread state all follow the gateway's answer.</summary>
  public void ApplyFull(JsonNode result, DateTimeOffset issued)
  {
    var snap = RosterSnapshot.Decode(result);
    lock (_gate)
    {
      // A snapshot silent on the protocol keeps the last known value.
      BotModeProtocol = snap.BotModeProtocol ?? BotModeProtocol;
      _rows = snap.Profiles.Select(p => p.Raw).ToList();
      // A bot the gateway lists no longer needs its create overlay.
      foreach (var row in snap.Profiles)
        _createdRows.Remove(row.Name);
      foreach (var (name, deleted) in _deletedAt.ToList())
      {
        // A deletion overlay ends once a read was issued after the delete, or once the gateway
        // stops listing the bot. A read that started before the delete may still carry the row, so
        // the row stays hidden until then.
        if (deleted < issued || snap.Profiles.All(p => p.Name != name))
          _deletedAt.Remove(name);
      }
      // A minted chat is dropped once the gateway reports the bot's canonical session.
      foreach (var p in snap.Profiles.Where(p => p.CanonicalSession is not null))
        _minted.Remove(p.Name);
      _descriptions.Clear();
      // Local meta beats the snapshot for a bot only when this phone wrote it after the read was
      // issued and less than 60 seconds ago. Older writes, and writes made before the read, yield
      // to the gateway's answer.
      Device.Meta = BotMetaMerge.Merge(
        Device.Meta,
        snap.Profiles,
        name => _metaWriteAt.TryGetValue(name, out var at) && at > issued && DateTimeOffset.UtcNow - at < TimeSpan.FromSeconds(60)
      );
      // Sections with a delete still in progress are filtered out, so a read landing mid-delete
      // does not bring them back.
      Device.Sections = RosterBuilder.AdoptSections(Device.Sections, snap.Profiles, Device.Meta)
        .Where(s => !_pendingSectionDeletes.Contains(s.Id))
        .ToList();
      // The bot on screen is treated as seen while unread is reconciled.
      Device.Unread.Reconcile(snap.Profiles, p => p.Name == VisibleBot);
      HasRoster = true;
    }
    Persist();
    Rebuild();
  }

  /// <summary>Compose the visible projection from the canonical roster.</summary>
  public void Rebuild()
  {
    var profiles = Profiles();
    lock (_gate)
    {
      var working = new HashSet<string>();
      var needsInput = new Dictionary<string, string>();
      foreach (var p in profiles)
      {
        // The minted chat counts alongside the canonical ids, so a new Bot Chat can light the dots
        // before the gateway lists it.
        var ids = p.CanonicalIds.Concat(
          _minted.TryGetValue(p.Name, out var id) ? [id] : Enumerable.Empty<string>()
        ).ToList();
        if (ids.Any(_waitingIds.Contains)) needsInput[p.Name] = "Waiting for you";
        if (ids.Any(_workingIds.Contains) || _workingChats.ContainsKey(p.Name)) working.Add(p.Name);
      }
      var layout = RosterBuilder.Build(new()
      {
        Profiles = profiles,
        Meta = Device.Meta,
        Sections = Device.Sections,
        PinOrder = Device.PinOrder,
        Unread = Device.Unread,
        Working = working,
        NeedsInput = needsInput,
        Steps = OwnSteps(profiles),
        Waking = WakingInput(),
        Attention = _attention.ToDictionary(kv => kv.Key, kv => AttentionReason.Words(kv.Value)),
        MintedChats = new Dictionary<string, string>(_minted)
      });
      Layout = layout;
      Sections = BotList.Compose(layout, Device.Sections);
      Rows = layout.Flat.ToList();
    }
    // Listeners are notified outside the lock.
    Changed?.Invoke();
  }

  public BotRow Bot(string name) => Rows.FirstOrDefault(b => b.Id == name);

  /// <summary>The default profile's raw roster row, deep-copied, or null when this roster has
  /// no default.</summary>
  public JsonObject DefaultProfileRow()
  {
    // The literal name is tried first, then the is_default flag.
    lock (_gate)
      return (_rows.FirstOrDefault(r => RosterText.Trimmed(r["name"]) == "default")
        ?? _rows.FirstOrDefault(r => RosterText.Bool(r["is_default"]) == true))?.DeepClone()
        as JsonObject;
  }

  public string SectionName(string id) =>
    Device.Sections.FirstOrDefault(s => s.Id == id)?.Name;

  /// <summary>A bot's current meta.</summary>
  public JsonObject CurrentMeta(string name)
  {
    // An unlisted bot falls back to its device meta, else an empty object.
    lock (_gate)
      return Profiles().FirstOrDefault(p => p.Name == name) is { } profile
        ? RosterBuilder.MetaObject(profile, Device.Meta)
        : Device.Meta.GetValueOrDefault(name) ?? new JsonObject();
  }

  // MARK: - Live signals

  /// <summary>Which chats are generating right now, and which are waiting for an answer.</summary>
  public void SetLive(IReadOnlySet<string> working, IReadOnlySet<string> waiting)
  {
    lock (_gate)
    {
      _workingIds = [.. working];
      _waitingIds = [.. waiting];
    }
    Rebuild();
  }

  /// <summary>The chats of this bot that are still generating. Empty clears the entry.</summary>
  public void SetWorkingChats(string profile, IReadOnlySet<string> chats)
  {
    lock (_gate)
    {
      // Clearing an absent entry, or setting the same chats again, skips the rebuild.
      if (chats.Count == 0)
      {
        if (!_workingChats.Remove(profile)) return;
      }
      else
      {
        if (_workingChats.TryGetValue(profile, out var held) && held.SetEquals(chats)) return;
        _workingChats[profile] = [.. chats];
      }
    }
    Rebuild();
  }

  /// <summary>New activity in one of this bot's chats: the row's canonical session moves its
  /// last-active time, preview and message count forward, and an unseen turn marks the bot
  /// unread unless it is the one on screen. A chat that is not this bot's changes nothing.</summary>
  public void NoteChatActivity(string name, string sessionId, string preview, DateTimeOffset time, bool unseen, bool said = true)
  {
    lock (_gate)
    {
      var index = _rows.FindIndex(r => RosterText.Trimmed(r["name"]) == name);
      var row = index >= 0 ? _rows[index] : _createdRows.GetValueOrDefault(name);
      if (row is null || _deletedAt.ContainsKey(name)) return;
      if (RosterProfile.From(row) is not { } profile || profile.CanonicalSession is not { } session) return;
      // A null session id skips this check. Any other id must be a canonical id or the minted
      // chat.
      if (sessionId is not null && !profile.CanonicalIds.Contains(sessionId) && _minted.GetValueOrDefault(name) != sessionId)
        return;
      var changed = false;
      // Milliseconds become fractional seconds, the unit last_active uses: 12,345 ms becomes
      // 12.345.
      var seconds = time.ToUnixTimeMilliseconds() / 1000d;
      // The held row is copied and replaced whole. When nothing changes, the original stays
      // untouched.
      var copy = (JsonObject)row.DeepClone();
      if (copy["canonical_session"] is not JsonObject canonical) return;
      if (seconds > (session.LastActive ?? 0))
      {
        canonical["last_active"] = seconds;
        changed = true;
      }
      if (preview is not null)
      {
        var compact = RunSummary.CompactPreview(preview, 80);
        if (compact is { Length: > 0 } && compact != session.Preview)
        {
          canonical["preview"] = compact;
          changed = true;
        }
      }
      // A canonical session reporting zero messages is raised to exactly 1. A nonzero count is
      // left alone.
      if ((session.MessageCount ?? 0) == 0)
      {
        canonical["message_count"] = (double)Math.Max(1L, session.MessageCount ?? 0);
        changed = true;
      }
      if (!changed) return;
      if (index >= 0) _rows[index] = copy;
      else _createdRows[name] = copy;
      var updated = RosterProfile.From(copy);
      // The updated copy is marked, so unread compares against the new activity.
      if (unseen && VisibleBot != name) Device.Unread.Mark(updated);
    }
    Persist();
    Rebuild();
  }

  /// <summary>Set each running bot's live process-step label, per chat. This bot's entry is
  /// chosen by its own chats.</summary>
  public void SetSteps(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byBot)
  {
    lock (_gate)
    {
      // An identical map (same bots, chats and steps) skips both the copy and the rebuild.
      if (Same(_steps, byBot)) return;
      _steps = byBot.ToDictionary(kv => kv.Key, kv => kv.Value.ToDictionary(c => c.Key, c => c.Value));
    }
    Rebuild();
  }
  private static bool Same(
    Dictionary<string, Dictionary<string, string>> held,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> next) =>
    held.Count == next.Count
    && next.All(kv => held.TryGetValue(kv.Key, out var chats)
      && chats.Count == kv.Value.Count
      && kv.Value.All(c => chats.TryGetValue(c.Key, out var id) && id == c.Value));

  /// <summary>A single step for this bot under the "" key (the bot's own chat), or clear it
  /// with null.</summary>
  public void SetStep(string profile, string step)
  {
    lock (_gate)
      if (step is null)
        _steps.Remove(profile);
      else
        _steps[profile] = new() { [""] = step };
    Rebuild();
  }

  /// <summary>This bot's own step: the first of its steps whose chat is one of its own.</summary>
  private Dictionary<string, string> OwnSteps(IReadOnlyList<RosterProfile> profiles)
  {
    var own = new Dictionary<string, string>();
    foreach (var (profile, chats) in _steps)
    {
      // A bot missing from the roster still owns the "" chat and its minted chat.
      var ids = OwnChatIds(profiles.FirstOrDefault(p => p.Name == profile), profile);
      foreach (var (chat, step) in chats)
        if (ids.Contains(chat))
        {
          own[profile] = step;
          // One step per bot: the first owned chat in the map's enumeration order.
          break;
        }
    }
    return own;
  }

  /// <summary>The chats that are this bot's: every canonical id, the minted chat and the ""
  /// owner chat.</summary>
  private HashSet<string> OwnChatIds(RosterProfile profile, string name)
  {
    var ids = new HashSet<string>(profile?.CanonicalIds ?? []) { "" };
    if (_minted.TryGetValue(name, out var open)) ids.Add(open);
    return ids;
  }

  /// <summary>A turn for this bot just completed: clear its steps. A stored id that is not yet
  /// one of the bot's chats is cleared on its own; otherwise every step on the bot's own chats
  /// goes.</summary>
  public void EndStep(string profile, string storedId)
  {
    lock (_gate)
    {
      if (!_steps.TryGetValue(profile, out var chats)) return;
      var ids = OwnChatIds(Profiles().FirstOrDefault(p => p.Name == profile), profile);
      // With chats "" and "s9", a storedId of "s9" that the bot doesn't own removes only "s9". A
      // null or owned storedId removes every owned key.
      var keys = storedId is not null && !ids.Contains(storedId)
        ? [storedId]
        : chats.Keys.Where(ids.Contains).ToList();
      if (!keys.Any(chats.ContainsKey)) return;
      foreach (var id in keys) chats.Remove(id);
      if (chats.Count == 0) _steps.Remove(profile);
    }
    Rebuild();
  }

  // MARK: - Attention

  /// <summary>A turn the gateway failed or stranded: this bot's row shows why, until its next
  /// turn completes. The structured reason is used where the response carried one; a note that
  /// isn't a recognized reason is recorded as nothing.</summary>
  public void NoteTurnFailed(string profile, string message, string reason = null)
  {
    var value = AttentionReason.From(message, reason);
    // An unrecognized note records nothing and leaves any earlier reason.
    if (value is not { } v) return;
    lock (_gate)
    {
      if (_attention.TryGetValue(profile, out var held) && held == v) return;
      _attention[profile] = v;
    }
    Rebuild();
  }

  /// <summary>This bot just answered cleanly: its warning is cleared.</summary>
  public void NoteTurnSucceeded(string profile)
  {
    lock (_gate)
      if (!_attention.Remove(profile)) return;
    Rebuild();
  }

  // MARK: - Waking

  /// <summary>A bot being opened shows as waking once the grace period passes; closing it clears
  /// both the pending timer and the waking mark.</summary>
  public void NoteBotOpening(string profile, bool opening)
  {
    if (opening)
    {
      lock (_gate)
      {
        // A bot already counting down, or already waking, gets no second timer.
        if (_wakingTimers.ContainsKey(profile) || _wakingBots.Contains(profile)) return;
        ITimer timer = null;
        // The callback captures the variable, not its value. GraceEnded ignores a null timer and
        // any timer other than the one stored for this bot, so a timer left over from an earlier
        // open/close does nothing.
        timer = WakingClock.CreateTimer(_ => GraceEnded(profile, timer), null, WakingGrace, Timeout.InfiniteTimeSpan);
        _wakingTimers[profile] = timer;
      }
      return;
    }
    bool cleared;
    lock (_gate)
    {
      if (_wakingTimers.Remove(profile, out var pending)) pending.Dispose();
      cleared = _wakingBots.Remove(profile);
    }
    if (cleared) Rebuild();
  }

  public bool IsWaking(string profile)
  {
    lock (_gate)
      return _wakingBots.Contains(profile);
  }

  public void StopWaking()
  {
    bool had;
    lock (_gate)
    {
      foreach (var timer in _wakingTimers.Values) timer.Dispose();
      _wakingTimers.Clear();
      had = _wakingBots.Count > 0;
      _wakingBots.Clear();
    }
    if (had) Rebuild();
  }

  private void GraceEnded(string profile, ITimer timer)
  {
    lock (_gate)
    {
      if (timer is null || !_wakingTimers.TryGetValue(profile, out var held) || !ReferenceEquals(held, timer)) return;
      _wakingTimers.Remove(profile);
      timer.Dispose();
      if (!_wakingBots.Add(profile)) return;
    }
    Rebuild();
  }

  /// <summary>
  /// A copy, so later changes do not reach a built layout.
  /// </summary>
  private HashSet<string> WakingInput() => [.. _wakingBots];

  // MARK: - Unread

  public void MarkRead(string name)
  {
    if (Profiles().FirstOrDefault(p => p.Name == name) is not { } profile) return;
    lock (_gate)
      Device.Unread.Acknowledge(profile);
    Persist();
    Rebuild();
  }

  public void MarkUnread(string name)
  {
    if (Profiles().FirstOrDefault(p => p.Name == name) is not { } profile) return;
    lock (_gate)
      Device.Unread.Mark(profile);
    Persist();
    Rebuild();
  }

  /// <summary>The visit anchor: leaving a detail acknowledges what was seen.</summary>
  public void Left(string name, double seenThrough)
  {
    lock (_gate)
      Device.Unread.Left(name, seenThrough, 2);
    Persist();
  }

  // MARK: - Notification mutes

  public BotMute MuteOf(string name, DateTimeOffset now) =>
    Device.Mutes.TryGetValue(name, out var mute) && mute.Live(now) ? mute : null;

  public void SetMute(string name, MuteChoice choice, DateTimeOffset now)
  {
    lock (_gate)
    {
      if (BotMutes.Mute(choice, now) is { } mute) Device.Mutes[name] = mute;
      else Device.Mutes.Remove(name);
      // Lapsed mutes are swept on every write.
      foreach (var lapsed in Device.Mutes.Where(kv => !kv.Value.Live(now)).Select(kv => kv.Key).ToList())
        Device.Mutes.Remove(lapsed);
    }
    Persist();
    Rebuild();
  }

  // MARK: - Expansion state (device-local)

  public void SetCollapsed(string key, bool collapsed)
  {
    lock (_gate)
    {
      // Remove, then add, keeps the key at most once.
      Device.Collapsed.Remove(key);
      if (collapsed) Device.Collapsed.Add(key);
    }
    Persist();
    // View state only: listeners redraw without a rebuild.
    Changed?.Invoke();
  }

  /// <summary>Show hidden is a view mode: the hidden partition renders too.</summary>
  public void SetShowHidden(bool on)
  {
    lock (_gate)
      Device.ShowHidden = on;
    Persist();
    Changed?.Invoke();
  }

  public void SetChatsUnder(string bot, string choice)
  {
    lock (_gate)
      if (choice is null) Device.ChatsUnder.Remove(bot);
      else Device.ChatsUnder[bot] = choice;
    Persist();
    Changed?.Invoke();
  }

  public void MovePin(string name, int delta)
  {
    // The visible tile order is saved whole. With tiles a, b, c, MovePin("c", -1) gives a, c, b. A
    // move past either end is ignored.
    var order = Layout.Tiles.Select(b => b.Id).ToList();
    var i = order.IndexOf(name);
    if (i < 0 || i + delta < 0 || i + delta >= order.Count) return;
    order.RemoveAt(i);
    order.Insert(i + delta, name);
    lock (_gate)
      Device.PinOrder = order;
    Persist();
    Rebuild();
  }

  // MARK: - Serialized writes

  private async Task<T> Serial<T>(string name, Func<Task<T>> run)
  {
    SemaphoreSlim gate;
    lock (_gate)
    {
      // One queue per bot name, created on first use under the lock; different bots write in
      // parallel.
      if (!_serial.TryGetValue(name, out gate))
        _serial[name] = gate = new(1, 1);
    }
    await gate.WaitAsync();
    try
    {
      return await run();
    }
    finally
    {
      gate.Release();
    }
  }

  private void SetLocalMeta(string name, JsonObject meta)
  {
    lock (_gate)
      Device.Meta[name] = meta;
    Persist();
    Rebuild();
  }

  /// <summary>Meta sent to the gateway: the phone-side display keys (image, pet, chat) do not
  /// travel with a patch.</summary>
  public static JsonObject Sendable(JsonObject meta)
  {
    var copy = (JsonObject)meta.DeepClone();
    copy.Remove("image");
    copy.Remove("pet");
    copy.Remove("chat");
    return copy;
  }

  /// <summary>The bot's persisted meta as the gateway holds it right now, laid over the local
  /// copy (the gateway's keys win). Throws when the gateway no longer lists the bot and it is
  /// not one this phone just created: the patch has nothing to land on.</summary>
  private async Task<JsonObject> FreshMetaAsync(string name, JsonObject local)
  {
    var rows = (await _gw.CallAsync("profiles.list", new() { ["include_sessions"] = false }, SlimTimeout))["profiles"] as JsonArray;
    var node = rows?.FirstOrDefault(r => RosterText.Trimmed(r?["name"]) == name);
    if (node is null)
    {
      // A missing row is normal only while our create overlay is still the truth.
      lock (_gate)
      {
        // While a create overlay exists, a missing gateway row is expected, so the local meta is
        // returned unmerged.
        if (_createdRows.ContainsKey(name)) return local;
      }
      throw new BotWriteException("", "Your gateway no longer lists this bot.");
    }
    var clean = (JsonObject)RosterText.CleanRow(node);
    lock (_gate)
    {
      var i = _rows.FindIndex(r => RosterText.Trimmed(r["name"]) == name);
      if (i >= 0)
      {
        // Overlay the meta fields only.
        var copy = (JsonObject)_rows[i].DeepClone();
        copy["ui_meta"] = clean["ui_meta"]?.DeepClone();
        copy["ui_meta_revisions"] = clean["ui_meta_revisions"]?.DeepClone();
        _rows[i] = copy;
      }
    }
    // Without a gateway copy under this store's key, the local meta is returned as is.
    if (clean["ui_meta"]?[BotsKey] is not JsonObject serverMeta) return local;
    var merged = (JsonObject)local.DeepClone();
    // Gateway keys overwrite local ones; keys only the phone holds are kept.
    foreach (var (key, value) in serverMeta)
      merged[key] = value?.DeepClone();
    return merged;
  }

  /// <summary>profiles.configure's own report: null when the meta was applied, or the plain
  /// sentence that explains why not.</summary>
  public static string MetaOutcome(JsonNode result) =>
    result["applied"] is not JsonObject applied
      ? "This gateway can’t save bot settings yet. Update Taltedex on the computer running Taltedex, then try again."
      : RosterText.Bool(applied["ui_meta"]) != true
        ? "Your gateway didn’t save the change."
        : null;

  /// <summary>Persist a meta patch: serialized per bot, read fresh THEN patched, optimistic
  /// with rollback on failure. A patch that returns null changes nothing and the write returns
  /// null. <paramref name="undo"/> names further keys the rollback restores.</summary>
  public Task<JsonObject> WriteMetaAsync(
    string name,
    string failureTitle,
    Func<JsonObject, JsonObject> patch,
    Func<JsonObject, JsonObject, JsonObject> undo = null
  )
  {
    // Read-only fails at once, before joining the bot's queue.
    if (ReadOnly) throw new BotWriteException(failureTitle, ReadOnlyReason);
    return Serial(
      name,
      async () =>
      {
        // The fresh read comes first: a queued write must carry the previous writes.
        var current = await FreshMetaAsync(name, CurrentMeta(name));
        var next = patch(current);
        if (next is null) return null;
        // Patch keys overwrite the fresh meta. A key patched to null is sent as null, which clears
        // it.
        var merged = (JsonObject)current.DeepClone();
        foreach (var (key, value) in next)
          merged[key] = value?.DeepClone();
        // The rollback target is the meta as read, with undo's keys laid over it. Keys that only
        // the patch added vanish locally, because SetLocalMeta replaces the whole entry.
        var restored = (JsonObject)current.DeepClone();
        if (undo?.Invoke(current, next) is { } implied)
          foreach (var (key, value) in implied)
            restored[key] = value?.DeepClone();
        SetLocalMeta(name, merged);
        PatchRowMeta(name, merged);

        void Restore()
        {
          SetLocalMeta(name, restored);
          PatchRowMeta(name, restored);
        }
        try
        {
          var result = await _gw.CallAsync(
            "profiles.configure",
            new()
            {
              ["name"] = name,
              // sectionId/sectionName live INSIDE ui_meta, not at the top level: nulls clear them.
              ["ui_meta"] = new JsonObject { [BotsKey] = Sendable(merged) }
            },
            TimeSpan.FromSeconds(10)
          );
          // The gateway answered here, so only the local copy rolls back and no revert is sent.
          var failure = MetaOutcome(result);
          if (failure is not null)
          {
            Restore();
            throw new BotWriteException(failureTitle, failure);
          }
          // Stamped only after the gateway confirmed. A full read issued before this moment keeps
          // the local meta for up to 60 seconds.
          lock (_gate)
            _metaWriteAt[name] = DateTimeOffset.UtcNow;
          return merged;
        }
        catch (GatewayException e)
        {
          // The write did not land, or the answer was lost in transit: the earlier meta goes
          // back locally and, in the background, on the gateway too.
          Restore();
          // The call may have landed even though the answer was lost, so the earlier meta is sent
          // again. Any failure of that resend is ignored.
          _ = Task.Run(async () =>
          {
            try
            {
              await _gw.CallAsync(
                "profiles.configure",
                new() { ["name"] = name, ["ui_meta"] = new JsonObject { [BotsKey] = Sendable(restored) } },
                TimeSpan.FromSeconds(10)
              );
            }
            catch (GatewayException) { }
          });
          throw new BotWriteException(failureTitle, BotWriteException.ReasonOf(e), e.Message);
        }
      }
    );
  }

  /// <summary>Write a bot's meta into its held roster row's ui_meta.</summary>
  private void PatchRowMeta(string name, JsonObject meta)
  {
    lock (_gate)
    {
      var index = _rows.FindIndex(r => RosterText.Trimmed(r["name"]) == name);
      if (index < 0) return;
      var copy = (JsonObject)_rows[index].DeepClone();
      if (copy["ui_meta"] is JsonObject uiMeta)
        uiMeta[BotsKey] = Sendable(meta);
      else
        copy["ui_meta"] = new JsonObject { [BotsKey] = Sendable(meta) };
      _rows[index] = copy;
    }
  }

  // MARK: - Mutations

  /// <summary>Pin/Unpin and Hide/Show: the gateway's generic ui_meta patch.</summary>
  public Task SetPinnedAsync(string name, string display, bool pinned) =>
    WriteMetaAsync(
      name,
      pinned ? $"Couldn’t Pin {display}" : $"Couldn’t Unpin {display}",
      meta => PinnedSection.PinPatch(meta, pinned, SectionName)
    );

  public Task SetHiddenAsync(string name, string display, bool hidden) =>
    WriteMetaAsync(
      name,
      hidden ? $"Couldn’t Hide {display}" : $"Couldn’t Show {display}",
      // A bot whose meta already says so has nothing to change.
      meta => RosterText.Truthy(meta["hidden"]) != hidden ? new JsonObject { ["hidden"] = hidden } : null,
      // Rolling the write back restores the opposite state.
      (_, _) => new JsonObject { ["hidden"] = !hidden }
    );

  /// <summary>Move to Section / Remove from Section: every move carries the section NAME
  /// inside ui_meta. null id = Ungrouped.</summary>
  public Task MoveAsync(string name, string display, string target) =>
    WriteMetaAsync(
      name,
      $"Couldn’t Move {display}",
      meta =>
      {
        // A pinned-section patch, when one applies, decides alone; an empty one means there is
        // nothing to move.
        if (PinnedSection.SectionMovePatch(meta, target, SectionName) is { } acted)
          return acted.Count > 0 ? acted : null;
        var sectionName = target is null ? null : SectionName(target);
        // A null target compares sectionName with the empty string, so moving an ungrouped bot to
        // Ungrouped changes nothing.
        return PinnedSection.Current(meta) == target && RosterText.Text(meta["sectionName"]) == (sectionName ?? "")
          ? null
          : new JsonObject { ["sectionId"] = target, ["sectionName"] = sectionName };
      }
    );

  public RosterSectionRecord AppendSection(string name)
  {
    var clean = name.Trim();
    // A 50-character name keeps its first 40 characters.
    if (clean.Length > 40) clean = clean[..40];
    var created = new RosterSectionRecord(BotIdentity.NewSectionId(), clean);
    lock (_gate)
      Device.Sections.Add(created);
    Persist();
    Rebuild();
    return created;
  }

  /// <summary>Member names of one section, roster order.</summary>
  public List<string> Members(string sectionId) =>
    Profiles()
      .Select(p => p.Name)
      .Where(n => PinnedSection.Current(CurrentMeta(n)) == sectionId)
      .ToList();

  public async Task RenameSectionAsync(string id, string name)
  {
    var clean = name.Trim();
    if (clean.Length > 40) clean = clean[..40];
    int index;
    List<string> members;
    lock (_gate)
    {
      index = Device.Sections.FindIndex(s => s.Id == id);
    }
    // A name that is empty after trimming, or an unknown section, changes nothing.
    if (clean.Length == 0 || index < 0) return;
    members = Members(id);
    var old = Device.Sections[index].Name;
    // A section with no members renames locally even with writes off; only members need the
    // gateway.
    if (ReadOnly && members.Count > 0) throw new BotWriteException($"Couldn’t Rename {old}", ReadOnlyReason);
    lock (_gate)
    {
      Device.Sections[index] = Device.Sections[index] with { Name = clean };
    }
    Persist();
    Rebuild();
    // Each member carries the new section name; if the first write fails the old name comes back.
    var landed = 0;
    foreach (var member in members)
      try
      {
        if (await WriteMetaAsync(
              member,
              $"Couldn’t Move {Bot(member)?.Name ?? member}",
              meta =>
                PinnedSection.Current(meta) == id && RosterText.Text(meta["sectionName"]) != clean
                  ? new() { ["sectionId"] = id, ["sectionName"] = clean }
                  : null
            ) is not null) landed++;
      }
      catch (BotWriteException)
      {
        // The old name comes back only while no member write has returned a patched meta. A write
        // whose patch changed nothing does not count. Once one member carries the new name, a
        // later failure keeps it and just rethrows.
        if (landed == 0)
        {
          lock (_gate)
          {
            var i = Device.Sections.FindIndex(s => s.Id == id);
            // Reverted only if the section still holds this rename's name, so a newer rename is
            // not overwritten.
            if (i >= 0 && Device.Sections[i].Name == clean)
              Device.Sections[i] = Device.Sections[i] with { Name = old };
          }
          Persist();
          Rebuild();
        }
        throw;
      }
  }

  public bool CanMoveSection(string id, int delta)
  {
    var i = Device.Sections.FindIndex(s => s.Id == id);
    return i >= 0 && i + delta >= 0 && i + delta < Device.Sections.Count;
  }

  public void MoveSection(string id, int delta)
  {
    lock (_gate)
    {
      var sections = Device.Sections;
      var i = sections.FindIndex(s => s.Id == id);
      if (i < 0 || i + delta < 0 || i + delta >= sections.Count) return;
      var moved = sections[i];
      sections.RemoveAt(i);
      sections.Insert(i + delta, moved);
    }
    Persist();
    Rebuild();
  }

  /// <summary>Remove the section from the device layout, and remember which one to put back and
  /// where: no confirmation, Undo instead.</summary>
  public SectionDeletion BeginDeleteSection(string id)
  {
    int index;
    RosterSectionRecord record;
    List<string> members;
    lock (_gate)
    {
      index = Device.Sections.FindIndex(s => s.Id == id);
      if (index < 0) return null;
      record = Device.Sections[index];
    }
    members = Members(id);
    if (ReadOnly && members.Count > 0)
      throw new BotWriteException($"Couldn’t Delete “{record.Name}”", ReadOnlyReason);
    lock (_gate)
    {
      // The pending mark keeps ApplyFull from adopting the section again until the delete holds or
      // is put back.
      _pendingSectionDeletes.Add(id);
      Device.Sections.RemoveAt(index);
    }
    Persist();
    Rebuild();
    return new(record, index, members);
  }

  /// <summary>Free the deleted section's members, stopping on an Undo, and dispose of the
  /// record.</summary>
  public async Task FinishDeleteSectionAsync(SectionDeletion deletion)
  {
    var id = deletion.Record.Id;
    try
    {
      // Undo may land while a member move is already in flight or still pending in the loop.
      foreach (var member in deletion.Members)
      {
        // An Undo between members stops the loop. The patch checks Undone again for a move already
        // queued behind another write on the same bot.
        if (deletion.Undone) break;
        await WriteMetaAsync(
          member,
          $"Couldn’t Move {Bot(member)?.Name ?? member}",
          meta => deletion.Undone || PinnedSection.Current(meta) != id
            ? null
            : new() { ["sectionId"] = null, ["sectionName"] = null }
        );
      }
    }
    catch (BotWriteException)
    {
      // A member write refused: the section comes back where it was.
      if (deletion.Undone) return;
      // PutBack clears the pending mark and reinserts at the remembered index.
      PutBack(deletion);
      throw;
    }
    // Only a delete that holds is final.
    lock (_gate)
      if (!deletion.Undone) _pendingSectionDeletes.Remove(id);
  }

  /// <summary>Undo within the toast: the section is back at once and every member it held is
  /// moved into it.</summary>
  public void UndoDeleteSection(SectionDeletion deletion)
  {
    // Undo runs once; a second call does nothing.
    if (deletion.Undone) return;
    deletion.Undone = true;
    PutBack(deletion);
    var id = deletion.Record.Id;
    var name = deletion.Record.Name;
    // Each member moves back on its own background task, and failures are swallowed. A member
    // already sitting in a section is left where it is.
    foreach (var member in deletion.Members)
      _ = System.Threading.Tasks.Task.Run(async () =>
      {
        try
        {
          await WriteMetaAsync(
            member,
            $"Couldn’t Move {Bot(member)?.Name ?? member}",
            meta => PinnedSection.Current(meta) is { } held
              ? null // a member already in a section stays there
              : new() { ["sectionId"] = id, ["sectionName"] = name }
          );
        }
        catch (BotWriteException) { }
      });
  }

  private void PutBack(SectionDeletion deletion)
  {
    lock (_gate)
    {
      _pendingSectionDeletes.Remove(deletion.Record.Id);
      // A section already present gets no second copy.
      if (Device.Sections.Any(s => s.Id == deletion.Record.Id)) return;
      // The saved index is clamped to the current count: index 3 with two sections left inserts at
      // 2.
      Device.Sections.Insert(Math.Min(deletion.Index, Device.Sections.Count), deletion.Record);
    }
    Persist();
    Rebuild();
  }

  public sealed record EditOutcome(bool? TitleApplied, bool? DescriptionApplied, string Reason)
  {
    /// <summary>
    /// Null means that half was not attempted, which is not a failure.
    /// </summary>
    public bool Succeeded => TitleApplied != false && DescriptionApplied != false;
  }

  /// <summary>profiles.configure can move a title and a description independently; the outcome
  /// keeps that split so the screen says what landed.</summary>
  public Task<EditOutcome> SaveEditAsync(string name, string title, string description)
  {
    if (ReadOnly) throw new BotWriteException("Couldn’t Save Changes", ReadOnlyReason);
    return Serial(
    name,
    async () =>
    {
      // Title is ui_meta; description is a profile field.
      var recorded = await FreshMetaAsync(name, CurrentMeta(name));
      var previousTitle = RosterText.Text(recorded["title"]) ?? "";
      var previousDescription = Profiles().FirstOrDefault(p => p.Name == name)?.Description ?? "";
      var titleChanged = title.Trim() != previousTitle;
      var descriptionChanged = description.Trim() != previousDescription;
      // When nothing changed, no request is sent and both halves stay null, which Succeeded counts
      // as success.
      if (!titleChanged && !descriptionChanged)
        return new EditOutcome(null, null, null);
      bool? titleApplied = null;
      bool? descriptionApplied = null;
      string reason = null;
      if (titleChanged)
      {
        // The title is not applied optimistically: local meta changes only after the gateway
        // reports ui_meta applied.
        var next = (JsonObject)recorded.DeepClone();
        // A title equal to its display name defines nothing.
        next["title"] = BotIdentity.PersistedTitle(name, title);
        try
        {
          var result = await _gw.CallAsync(
            "profiles.configure",
            new() { ["name"] = name, ["ui_meta"] = new JsonObject { [BotsKey] = Sendable(next) } },
            TimeSpan.FromSeconds(10)
          );
          reason = MetaOutcome(result);
          titleApplied = reason is null;
          if (titleApplied == true)
          {
            SetLocalMeta(name, next);
            PatchRowMeta(name, next);
            lock (_gate)
              _metaWriteAt[name] = DateTimeOffset.UtcNow;
          }
        }
        catch (GatewayException e)
        {
          titleApplied = false;
          reason = BotWriteException.ReasonOf(e);
        }
      }
      if (descriptionChanged)
      {
        try
        {
          var result = await _gw.CallAsync(
            "profiles.configure",
            new() { ["name"] = name, ["description"] = description.Trim() },
            TimeSpan.FromSeconds(10)
          );
          // Only an explicit ok of true counts as saved.
          descriptionApplied = RosterText.Bool(result["ok"]) == true;
        }
        catch (GatewayException e)
        {
          descriptionApplied = false;
          // A reason from the title is kept; the description only fills an empty one.
          reason ??= BotWriteException.ReasonOf(e);
        }
        if (descriptionApplied == true)
        {
          lock (_gate)
          {
            var index = _rows.FindIndex(r => RosterText.Trimmed(r["name"]) == name);
            if (index >= 0)
            {
              var copy = (JsonObject)_rows[index].DeepClone();
              copy["description"] = description.Trim();
              _rows[index] = copy;
            }
            // The description overlay holds until the next full read, which clears every overlay.
            _descriptions[name] = description.Trim();
          }
          Persist();
          Rebuild();
        }
      }
      return new EditOutcome(titleApplied, descriptionApplied, reason);
    });
  }

  public bool IsTaken(string slug) => Profiles().Any(p => p.Name == slug);

  /// <summary>The default bot: the literal name, or the roster's is_default flag.</summary>
  public bool IsDefaultBot(string name)
  {
    if (name.Equals("default", StringComparison.OrdinalIgnoreCase)) return true;
    return Profiles().FirstOrDefault(p => p.Name == name)?.IsDefault == true;
  }

  public sealed class NewBotNameException(string message) : Exception(message) { }

  private async Task<bool> ProfileExistsAsync(string name)
  {
    try
    {
      var result = await _gw.CallAsync(
        "profiles.list",
        new() { ["include_sessions"] = false },
        SlimTimeout
      );
      // A failing check answers false, so the caller reports the original timeout.
      return result["profiles"] is JsonArray rows && rows.Any(x => RosterText.Trimmed(x?["name"]) == name);
    }
    catch (GatewayException) { return false; }
  }

  private const string ReadOnlyReason =
    "Changes are turned off for this gateway in this build.";

  /// <summary>What creating a bot produced.</summary>
  public sealed record NewBotResult(string Name, string DisplayName, bool NeedsModel);

  /// <summary>New bot = profiles.create, then its meta, a model check and its first chat.</summary>
  public async Task<NewBotResult> CreateBotAsync(string typedName, string typedTitle, string description)
  {
    var (slug, title) = BotIdentity.ProfileIdentity(typedName, typedTitle);
    var display = BotIdentity.DisplayName(slug, title);
    var failTitle = $"Couldn’t Create {display}";
    // Read-only refuses before the name is validated.
    if (ReadOnly) throw new BotWriteException(failTitle, ReadOnlyReason);
    if (!BotIdentity.IsValidProfileId(slug))
      throw new BotWriteException(failTitle, "Give the bot a name with letters or numbers.");
    var descriptionText = BotIdentity.DescriptionText(title, description);
    // The new bot's soul is composed with the current roster's names and descriptions.
    var roster = Profiles().Select(p => (p.Name, p.Description)).ToList();
    // An unknown protocol flag is taken as true.
    var soul = BotIdentity.ComposeSoul(slug, title, description, BotModeProtocol ?? true, roster);
    try
    {
      await _gw.CallAsync(
        "profiles.create",
        new()
        {
          ["name"] = slug,
          ["description"] = descriptionText,
          ["clone_from"] = "default",
          ["no_skills"] = false,
          ["share_auth"] = true,
          ["soul"] = soul
        },
        TimeSpan.FromSeconds(90)
      );
    }
    catch (GatewayException e) when (e.RpcCode == 4062)
    {
      // Code 4062 surfaces as NewBotNameException carrying the gateway's message, not as a write
      // failure.
      throw new NewBotNameException(e.Message);
    }
    catch (GatewayException e)
    {
      // A timeout whose roster already contains slug is NOT treated as an error.
      if (e.Code != "timeout" || !await ProfileExistsAsync(slug))
        throw new BotWriteException(failTitle, BotWriteException.ReasonOf(e), e.Message);
    }
    var createdAt = Math.Floor(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1.0);
    JsonObject meta = new() { ["shape"] = "blobatar", ["imageKind"] = "shape", ["title"] = title, ["created"] = createdAt };
    lock (_gate)
    {
      // The create overlay shows the bot before any full read lists it, and lets FreshMetaAsync
      // accept the bot's absence. ApplyFull drops the overlay once the name is listed.
      _createdRows[slug] = new()
      {
        ["name"] = slug,
        ["description"] = descriptionText,
        ["is_default"] = false,
        ["ui_meta"] = new JsonObject { [BotsKey] = meta.DeepClone() },
        ["ui_meta_revisions"] = new JsonObject()
      };
      Device.Meta[slug] = (JsonObject)meta.DeepClone();
    }
    Persist();
    Rebuild();
    try
    {
      // The bot already exists, so a failed meta write leaves the local meta in place and is not
      // reported.
      await WriteMetaAsync(slug, failTitle, _ => (JsonObject)meta.DeepClone());
    }
    catch (BotWriteException) { }

    // The bot is made, but its chat will not answer until a model is picked; the caller says so.
    var needsModel = false;
    try
    {
      var check = await _gw.CallAsync(
        "setup.runtime_check",
        new() { ["profile"] = slug },
        TimeSpan.FromSeconds(30)
      );
      // Only an explicit ok of false asks for a model. A failed check leaves needsModel false.
      needsModel = RosterText.Bool(check["ok"]) == false;
    }
    catch (GatewayException) { }
    try
    {
      // Creation still succeeds when the first chat cannot be made; opening the bot mints it
      // later.
      await MintFreshChatAsync(slug, display);
    }
    catch (GatewayException) { }
    return new(slug, display, needsModel);
  }

  /// <summary>Duplicate: a server-side copy via clone_from, then the copied meta in one
  /// follow-up patch.</summary>
  public async Task<string> DuplicateAsync(string baseName, string display)
  {
    var failTitle = $"Couldn’t Duplicate {display}";
    if (ReadOnly) throw new BotWriteException(failTitle, ReadOnlyReason);
    var roster = Profiles();
    // DuplicateName sees every current name, create overlays included; null means none was free.
    var name = BotIdentity.DuplicateName(baseName, roster.Select(p => p.Name).ToHashSet())
      ?? throw new BotWriteException(failTitle, "No free name for the duplicate.");
    // The description travels in the create body.
    var description = roster.FirstOrDefault(p => p.Name == baseName)?.Description ?? "";
    var meta = BotIdentity.DuplicateMeta(CurrentMeta(baseName));
    try
    {
      await _gw.CallAsync(
        "profiles.create",
        new()
        {
          ["name"] = name,
          ["clone_from"] = baseName,
          ["description"] = description
        },
        TimeSpan.FromSeconds(90)
      );
    }
    catch (GatewayException e)
    {
      if (e.Code != "timeout" || !await ProfileExistsAsync(name))
        throw new BotWriteException(failTitle, BotWriteException.ReasonOf(e), e.Message);
    }
    lock (_gate)
    {
      // The overlay row carries only the sendable keys, while Device.Meta keeps the full copied
      // meta.
      _createdRows[name] = new()
      {
        ["name"] = name,
        ["description"] = description,
        ["is_default"] = false,
        ["ui_meta"] =
          new JsonObject { [BotsKey] = Sendable(meta) },
        ["ui_meta_revisions"] = new JsonObject()
      };
      Device.Meta[name] = (JsonObject)meta.DeepClone();
    }
    Persist();
    Rebuild();
    // When nothing was copied, no follow-up patch is sent.
    if (meta.Count > 0)
      try
      {
        await WriteMetaAsync(name, failTitle, _ => (JsonObject)meta.DeepClone());
      }
      catch (BotWriteException) { }
    return name;
  }

  /// <summary>Deletion goes through the REST endpoint; the default profile is refused and a
  /// profile already gone counts as deleted.</summary>
  public async Task DeleteAsync(string name, string display)
  {
    var failTitle = $"Couldn’t Delete {display}";
    if (ReadOnly) throw new BotWriteException(failTitle, ReadOnlyReason);
    // Refused before any request. Both the literal name, in any letter case, and the is_default
    // flag count.
    if (IsDefaultBot(name))
      throw new BotWriteException(failTitle, "The default profile cannot be deleted.");
    RestAnswer answer;
    try
    {
      answer = await _gw.RestAsync(
        HttpMethod.Delete,
        "/api/profiles/" + Uri.EscapeDataString(name)
      );
    }
    catch (GatewayException e)
    {
      throw new BotWriteException(failTitle, BotWriteException.ReasonOf(e), e.Message);
    }
    // A 404 means the profile is already gone, which counts as deleted.
    if (!answer.Ok && answer.Status != 404)
      throw new BotWriteException(failTitle, RestReason(answer), $"HTTP {answer.Status}");
    lock (_gate)
    {
      // _rows is not edited. Profiles hides the name through _deletedAt until a full read settles
      // it. The device meta, mute and pin position go now.
      _deletedAt[name] = DateTimeOffset.UtcNow;
      _createdRows.Remove(name);
      Device.Meta.Remove(name);
      Device.Mutes.Remove(name);
      Device.PinOrder.Remove(name);
    }
    Persist();
    Rebuild();
  }

  /// <summary>The gateway's own words when a rest call fails, else the bare status.</summary>
  public static string RestReason(RestAnswer a) =>
    a.Json?["detail"] is JsonValue detail && RosterText.Text(detail) is { Length: > 0 } text
      ? text
      : $"Your gateway answered {a.Status}.";

  // MARK: - Open a chat

  /// <summary>This bot's own Bot Chat row, by profile. A hidden row counts: the conversation
  /// is still there.</summary>
  public async Task<RosterSessionRef> RegistryLookupAsync(string name, CancellationToken ct = default)
  {
    var result = await _gw.CallAsync(
      "session.list",
      new()
      {
        ["profile"] = name,
        ["title"] = "Bot Chat",
        ["limit"] = 200,
        ["include_hidden"] = true
      },
      TimeSpan.FromSeconds(30),
      ct
    );
    // Hidden chats count. Within the first 200 returned, the first Bot Chat with a non-empty id
    // wins.
    return (result["sessions"] as JsonArray)?.Select(RosterSessionRef.From).OfType<RosterSessionRef>()
      .FirstOrDefault(s => s.Id.Length > 0 && s.IsBotChat);
  }

  /// <summary>Open's first step: the held chat, else mint one.</summary>
  public async Task<string> BotChatIdAsync(string name, CancellationToken ct = default)
  {
    var row = Bot(name);
    if (row?.OpenId is { } id) return id;
    var display = row?.Name ?? name;
    return await MintFreshChatAsync(name, display, ct);
  }

  /// <summary>A fresh bot's Bot Chat, minted by the app: session.create with
  /// follow_profile_config, hidden at creation and titled right after. A title collision
  /// looks the registry up again. Held in _minted only.</summary>
  private async Task<string> MintFreshChatAsync(string name, string display, CancellationToken ct = default)
  {
    // A chat already minted or found is reused without a request.
    lock (_gate)
      if (_minted.TryGetValue(name, out var held)) return held;
    // The registry is checked before creating, so reopening a bot does not make a second Bot Chat.
    if (await RegistryLookupAsync(name, ct) is { } existing)
    {
      lock (_gate)
        _minted[name] = existing.OpenId;
      Rebuild();
      return existing.OpenId;
    }
    // Read-only blocks only creating; finding an existing chat still works.
    if (ReadOnly) throw new BotWriteException($"Couldn’t Open {display}", ReadOnlyReason);
    var created = await SessionCreate.CallAsync(
      _gw.CallAsync,
      new()
      {
        ["profile"] = name,
        ["title"] = "Bot Chat",
        ["hidden"] = true,
        ["follow_profile_config"] = true
      },
      name,
      TimeSpan.FromSeconds(30),
      null,
      ct
    );
    // The stored id opens the chat; nodes that report only a runtime id use that instead.
    var stored = RosterText.Trimmed(created["stored_session_id"])
      ?? RosterText.Trimmed(created["session_id"])
      ?? throw new GatewayException("rpc", $"Could not open {display}’s chat: the gateway returned no session id");
    // Titling needs the runtime id; with only a stored id the chat stays untitled.
    if (RosterText.Trimmed(created["session_id"]) is { } runtime)
    {
      try
      {
        await _gw.CallAsync(
          "session.title",
          new()
          {
            ["session_id"] = runtime,
            ["title"] = "Bot Chat",
            ["profile"] = name
          },
          TimeSpan.FromSeconds(30),
          ct
        );
      }
      catch (GatewayException e) when (e.Message.Contains("already in use", StringComparison.OrdinalIgnoreCase))
      {
        // Another chat took the title first, so that chat's id is used. Other titling failures
        // keep the new chat as it is.
        if (await RegistryLookupAsync(name, ct) is { } concurrent) stored = concurrent.OpenId;
      }
      catch (GatewayException) { }
    }
    // Held until a full read reports a canonical session for this bot.
    lock (_gate)
      _minted[name] = stored;
    Rebuild();
    return stored;
  }
}
