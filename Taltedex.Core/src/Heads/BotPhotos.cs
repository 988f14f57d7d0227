using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Heads;

/// <summary>
/// Every bot's portrait as the app knows it: the decoded picture and what it was judged to be.
///
/// <para>The bytes are fetched lazily, one request at a time, and a portrait whose revisions changed
/// since it was read is read again.</para>
/// </summary>
public sealed class BotPhotos
{
    public static BotPhotos Shared { get; } = new();

    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    // Name to the observed (BotsRevision, HeadRevision) the next fetch is for.
    private readonly ConcurrentDictionary<string, (int BotsRevision, int HeadRevision)> _queued = new();

    // Only one pump runs at a time.
    private readonly SemaphoreSlim _pump = new(1, 1);

    private RpcCall? _rpc;
    private int _epoch;
    /// <summary>
    /// Announces a change to a bot's portrait: a fetch that changed it, a removal, or <see cref="HeadSaved"/>.
    /// </summary>
    public event Action<string>? Changed;

    /// <summary>
    /// The channel to fetch from. Setting it bumps <see cref="_epoch"/> and clears both collections, so
    /// nothing judged on the previous channel survives.
    /// </summary>
    public RpcCall? Rpc
    {
        get => _rpc;
        set
        {
            _rpc = value;
            Interlocked.Increment(ref _epoch);
            _entries.Clear();
            _queued.Clear();
        }
    }

    /// <summary>The decoded portrait, or null unless the bot's picture was fetched and judged to be a photo.</summary>
    public byte[]? Photo(string name) =>
        _entries.TryGetValue(name, out var e) && e.Verdict == PhotoVerdict.Photo ? e.Bytes : null;

    /// <summary>Reconciles a bot's entry against the revisions just observed, queuing a fetch when
    /// they changed.</summary>
    public void Note(Bot bot)
    {
        string name = bot.Name;
        if (!bot.HasAvatar)
        {
            // A profile that had one and lost it should not keep painting the old portrait under it.
            bool was = _entries.TryRemove(name, out var prior) && prior.Verdict == PhotoVerdict.Photo;
            // Only a dropped photo is announced, since any other verdict painted nothing.
            if (was) Announce(name);
            return;
        }
        // An entry recorded by HeadSaved stands until a newer head revision; a fetched one until
        // either revision changes.
        if (_entries.TryGetValue(name, out var e)
            && (e.BotsRevision < 0 ? e.HeadRevision >= bot.HeadRevision
                : e.BotsRevision == bot.BotsRevision && e.HeadRevision == bot.HeadRevision))
            return;
        // With no channel nothing is queued. If a fetch for the name is already queued, its
        // revisions stay as first queued.
        if (_rpc is null || !_queued.TryAdd(name, (bot.BotsRevision, bot.HeadRevision))) return;
        _ = PumpAsync(Volatile.Read(ref _epoch));
    }

    /// <summary>
    /// Records that a portrait has just been written for <paramref name="name"/> with the
    /// <paramref name="headRevision"/> it now holds, so a later <see cref="Note"/> for that revision
    /// does not fetch it again.
    /// </summary>
    public void HeadSaved(string name, int headRevision = int.MaxValue)
    {
        // This must be read before the entry is overwritten, because the new entry never holds a
        // photo.
        bool was = Photo(name) is not null;
        // BotsRevision -1 marks a saved entry for Note's check. With no bytes, Photo returns null
        // until a later fetch. The default head revision keeps it standing against any observed
        // revision.
        _entries[name] = new Entry(PhotoVerdict.Mirror, "", -1, headRevision, null);
        if (was) Announce(name);
    }

    private void Announce(string name)
    {
        Changed?.Invoke(name);
        HeadStore.NotifyChanged(name);
    }

    /// <summary>Fetches queued portraits one at a time until the queue is empty or the channel changes.</summary>
    private async Task PumpAsync(int epoch)
    {
        // This does not wait. If another pump holds the gate, this call ends at once, and that
        // pump's tail re-check picks up the name.
        if (!await _pump.WaitAsync(0)) return;
        try
        {
            while (epoch == _epoch)
            {
                var rpc = _rpc;
                if (rpc is null) break;

                // ConcurrentDictionary.Keys copies the key set.
                var name = _queued.Keys.FirstOrDefault();
                // The name is removed before the fetch so a Note during the fetch can queue it
                // again with newer revisions.
                if (name is null || !_queued.TryRemove(name, out var revs)) break;
                try
                {
                    var msg = await rpc("profiles.get_asset",
                        new JsonObject { ["name"] = name, ["asset"] = "avatar" },
                        TimeSpan.FromSeconds(30), CancellationToken.None);
                    // Nothing is written for a stale channel; the finally block still releases the
                    // gate.
                    if (epoch != _epoch) break;                // the channel moved mid-flight
                    bool found = msg["found"] is JsonValue f && f.TryGetValue<bool>(out var b) && b;
                    var c = BotPicture.Classify(found, J.Str(msg, "data"));
                    var prior = _entries.TryGetValue(name, out var p) ? p : null;
                    _entries[name] = new Entry(c.Verdict, c.Fingerprint, revs.BotsRevision, revs.HeadRevision, c.Bytes);
                    // A re-fetch that yields the same picture and verdict is silent; a first
                    // fetch, with no prior entry, is always announced.
                    if (prior?.Fingerprint != c.Fingerprint || prior?.Verdict != c.Verdict) Announce(name);
                }
                catch (Exception ex) when (ex is GatewayException or OperationCanceledException) { }
                // This spaces successive requests to the gateway by a quarter second.
                await Task.Delay(250);
            }
        }
        finally { _pump.Release(); }
        // A name queued while this pump held the gate started no pump of its own, so pick it up here.
        if (!_queued.IsEmpty) _ = PumpAsync(Volatile.Read(ref _epoch));
    }

    private sealed record Entry(PhotoVerdict Verdict, string Fingerprint, int BotsRevision, int HeadRevision, byte[]? Bytes);
}
