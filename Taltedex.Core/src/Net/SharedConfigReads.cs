namespace Taltedex.Core.Net;

using Taltedex.Core;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The daemon's wire reads that MUST be single-flight: today several
/// reads share one engine Mutex (the config read being the contended
/// one), and a web client's BFF fires concurrent polls per page load, so
/// N callers on one key collapse into ONE wire read sharing its result
/// (a shared await, NOT a racing pre-check: the first registers before
/// it awaits). A cat of runtime.* is the unit today; other families
/// follow as they appear. Keys are exact query + named-args equality
/// (KeyValuePairs order-sensitively), never an RPC summary. Failed or
/// cancelled reads are not sticky: the slot clears and a waiter falls
/// back to its own read.
/// </summary>
/// <remarks>
/// Finished reads keep their value for a short maximum age: a client
/// polling on its own clock transmits the next request only after the
/// previous response returns, so concurrency coalescing alone leaves
/// that purely sequential client paying the full path every poll.
/// Staleness is bounded by that age, never by "latest": the contract
/// promises a freshness age, and polling clients tolerate T by design.
/// A value is NEVER kept past its age and NEVER after invalidation:
/// runtime.reload/runtime.restart call <see cref="Invalidate"/>, and
/// runtime.reset invalidates through clearing applies (which journal
/// and broadcast a runtime report).
/// </remarks>
public sealed class SharedConfigReads
{
    /// <summary>How long a finished value may be served; small enough
    /// that no poller waits materially longer than its cadence, and the
    /// outside bound on the freshness runtime.statusV1 reports.</summary>
  public static readonly System.TimeSpan DefaultMaxAge =
      System.TimeSpan.FromSeconds(10);

  readonly System.TimeProvider _time;
  /// <summary>Ids disambiguate same-key runs that overlap after a
  /// failure: a late-finishing old run must not steal the new one's
  /// slot.</summary>
  ulong _nextId;
  readonly object _gate = new();
  readonly Dictionary<string, Flight> _flights = new();
  readonly Dictionary<string, Kept> _kept = new();
  /// <summary>
  /// Counts wire reads started, not callers served. It is read under the same gate it is written
  /// under.
  /// </summary>
  int _started;

  private sealed record Flight(ulong Id, Task<byte[]> Task);

  private sealed record Kept(byte[] Data, long At);

  /// <summary>A null time provider means the system clock (the
  /// constructor's contract, as elsewhere on the wire path).</summary>
  public SharedConfigReads(System.TimeProvider time = null)
  {
    _time = time ?? System.TimeProvider.System;
  }

  /// <summary>The coalescing identity: exact query order plus named-args
  /// document bytes. Pure, so it is tested without a socket.</summary>
  public static string Key(
      IEnumerable<KeyValuePair<string, string>> query) =>
      string.Join("&", query.Select(q =>
          (q.Key?.Length ?? 0) + ":" + q.Key + "="
          + (q.Value?.Length ?? 0) + ":" + q.Value));

  /// <summary>Accounting for the contract test: how many wire reads
  /// actually started (N poll loops -> 1).</summary>
  public int ReadsStarted
  {
    get { lock (_gate) { return _started; } }
  }

  /// <summary>
  /// The bytes for <paramref name="query"/>: joins an in-flight identical
  /// read, or serves a finished value younger than
  /// <paramref name="maxAge"/> (defaulting to <see cref="DefaultMaxAge"/>;
  /// zero disables retention), or starts <paramref name="read"/> and
  /// shares it. A caller that cancels abandons only its
  /// own wait, and an identical later caller can still join the live
  /// work instead of starting a competing read.
  /// </summary>
  public Task<byte[]> DataAsync(
      IReadOnlyList<KeyValuePair<string, string>> query,
      System.TimeSpan? maxAge,
      System.Func<Task<byte[]>> read)
  {
    System.TimeSpan age = maxAge ?? DefaultMaxAge;
    string key = Key(query);
    // The timestamp is taken before the lock, so a value's age is judged at call entry and time
    // spent waiting on the gate does not count against it.
    long now = _time.GetTimestamp();
    lock (_gate)
    {
      // A zero or negative age skips retention. With the 10 s default, a value kept at t=0 is
      // still served at exactly t=10 s, because the check is <=.
      if (age > System.TimeSpan.Zero && _kept.TryGetValue(key, out Kept kept)
          && _time.GetElapsedTime(kept.At, now) <= age)
        return Task.FromResult(kept.Data);
      // This is reached only when retention misses. An expired kept entry stays in the dictionary
      // until a later successful Finish overwrites it or Invalidate clears it.
      if (_flights.TryGetValue(key, out Flight flight))
        return flight.Task;
      // The flight is registered inside the lock before anything awaits, so a caller that arrives
      // next finds this flight instead of starting a second read.
      ulong id = ++_nextId;
      _started++;
      // Run returns at its first await (Task.Yield), so the read delegate never executes while
      // _gate is held.
      Task<byte[]> task = Run(key, id, read);
      _flights[key] = new Flight(id, task);
      return task;
    }
  }

  private async Task<byte[]> Run(
      string key, ulong id, System.Func<Task<byte[]>> read)
  {
    // The lead joins the LIVE flight like every other caller instead of
    // reading before the slot exists (the read is off the wire: the
    // socket was already accepted by the server loop).
    await Task.Yield();
    try
    {
      byte[] bytes = await read();
      Finish(key, id, bytes);
      return bytes;
    }
    catch
    {
      // Null marks failure. The slot is released but nothing is kept, so the next caller starts a
      // fresh read, and callers already joined receive this same exception.
      Finish(key, id, null);
      throw;
    }
  }

  private void Finish(string key, ulong id, byte[] data)
  {
    lock (_gate)
    {
      // Clear only this instance's slot: a replaced id (an older
      // run finishing after its successor started) must not remove
      // the successor's in-flight read.
      if (!_flights.TryGetValue(key, out Flight current) || current.Id != id)
        return;
      // Reaching this point means this run still owns the slot. A run whose slot Invalidate
      // cleared returns above, so a result that may predate the change is never retained.
      _flights.Remove(key);
      if (data is not null)
        _kept[key] = new Kept(data, _time.GetTimestamp());
    }
  }

  /// <summary>Drop every retained value and forget every in-flight read
  /// (reload/restart: the covered state generation may have changed), so
  /// a later caller starts a fresh read instead of joining one that may
  /// predate the change. A read already in flight still answers the
  /// callers that joined it.</summary>
  public void Invalidate()
  {
    lock (_gate)
    {
      _kept.Clear();
      _flights.Clear();
    }
  }

  /// <summary>Whether an RPC method writes engine state, so a dispatch
  /// that served it must invalidate before the response is sent (the
  /// client then never observes the pre-write value as its write's
  /// answer). Pure, so the routing rule is tested without a dispatch:
  /// today only runtime.* reads are covered, exactly what
  /// <see cref="Dispatch.DataAsync"/> retains.</summary>
  public static bool Writes(string rpcMethod) =>
      rpcMethod.StartsWith("config.", System.StringComparison.Ordinal);
}
