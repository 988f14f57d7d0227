using System;
using System.Collections.Concurrent;
using System.Linq;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer;

// =============================================================================
// ModelCatalogCache — the process-wide model-catalog cache. Owned by nobody
// in particular: it lives for the SESSION, not for any
// one Composer window or App instance, so tab 2's picker opens on tab 1's
// freshly fetched catalog instead of a cold "Loading models…".
//
// It is the cache SUBSTRATE and nothing else: no UI, no timers, no single
// flights. It only makes an entry outlive every Composer instance, keyed by
// account + profile + scope.
//
// N.B. THE KEY. A model catalog is not account-global: two profiles of one
// account see two genuinely different catalogs. It is also not simply
// per profile once the same profile has been OPENED WITH DIFFERENT JOINS — the
// ?vault=…&root=… bind REPLACES the /home/taltedex/.taltedex root, and with it
// config.yaml, .env, models.yaml and the active session (ServerSelfUpdate.cs:38-40
// and :212-213) — so default and default+work are different effective
// profiles. `scope` is the .vhd join of the opened profile only; a window that
// joined a different vault/root of the same profile hashes to a different
// scope and never reads this entry.
//
// The cache stores the WIRE answer ModelOptions, never a view model: the
// model line's labels are derived per read at that read's
// Profile.EffectiveDefaultModelProvider() (GrokTuiModelMenuView.DynamicText /
// GrokTui.SetModelInfo), otherwise a stale empty provider would freeze the
// line unresolved after the catalog answered.
// =============================================================================

public sealed class ModelCatalogCache
{
	// 30 seconds comfortably bounds every timer in chat — the call gate's
	// 20-second poll and its fixed 25-second retry. Inside that bound a tab and
	// its elsewhere-retry agree to the second; past it the watcher refetches.
	public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Public so a caller can hold a store separate from Shared; instances share nothing.
	/// </summary>
	public ModelCatalogCache() { }

	/// <summary>
	/// One instance for the whole process, created on first access to the type.
	/// </summary>
	public static ModelCatalogCache Shared { get; } = new();

	/// <summary>
	/// Value equality over all three strings, compared ordinally and case-sensitively, so "Work"
	/// and "work" are different keys.
	/// </summary>
	public readonly record struct Key(string Account, string Profile, string Scope);

	// ConcurrentDictionary, because this store is written from BACKGROUND
	// threads: the load watcher's executor and health task write it from their
	// own thread, and the gate's poll timers and every UI read work on the
	// dispatcher. The dictionary already locks per bucket, which is the entire
	// lock it needs — no further lock of our own, so the store can never nest
	// one inside another and a reader never blocks behind a fetch.
	private readonly ConcurrentDictionary<Key, Entry> _entries = new();
	/// <summary>
	/// Only true is ever stored: presence of a key is the failure flag, so LoadFailed is a plain
	/// ContainsKey.
	/// </summary>
	private readonly ConcurrentDictionary<Key, bool> _failed = new();
	/// <summary>
	/// Keyed without scope, so every scope of one profile shares a single reasoning effort.
	/// </summary>
	private readonly ConcurrentDictionary<(string Account, string Profile), string> _profileEfforts = new();

	// Cached reasoning per profile, so a tab switch over a cached profile
	// reproduces [yolo] before the load watcher even runs. The
	// per-profile cache exists but no earlier caller read it: a switch/window-open
	// preselect waited on the async ReasoningResponse (GrokTui.Configuration.cs),
	// so once the cache is session-wide the switch must source reasoning from it
	// synchronously — the same bar as the model sibling below. A tab switch
	// OVERWRITES the effort this store holds, mirroring runs-here's profile-global
	// ArtifactRegistry._reasoning, so the store is
	// last-writer-wins rather than once-per-key.
	public string ProfileEffort(string account, string profile)
		=> _profileEfforts.GetValueOrDefault((account, profile));

	public void StoreProfileEffort(string account, string profile, string value)
		=> _profileEfforts[(account, profile)] = value;

	// Exact, with no staleness opinion: the freshest catalog this profile+root
	// has answered in the session, however old — the gate's baseline, which
	// must diff a CONSECUTIVE answer set and so needs the sibling, not a
	// fresh verdict. The cache is session-process: every answer pulls the live
	// fleet, so "fresh" here means "reachable", not "contents unchanged".
	public ModelOptions Cached(Key key)
		=> _entries.TryGetValue(key, out var entry) ? entry.Options : null;

	// The sibling: the most recent stored answer of the SAME account and
	// profile under ANY scope, this key's own included — the catalog a window
	// paints first on open. Ordered by age, newest first, so a second sibling
	// generation wins over an expired first one.
	public ModelOptions Sibling(Key key)
		=> _entries.Where(p => p.Key.Account == key.Account && p.Key.Profile == key.Profile)
			.OrderByDescending(p => p.Value.At)
			.Select(p => p.Value.Options)
			.FirstOrDefault();

	// Fresh means BOTH conditions — within FreshFor AND not invalidated.
	// A stale entry is still returnable for painting and
	// for the gate's baseline; it just must not steer a load.
	public ModelOptions Fresh(Key key, DateTimeOffset? now = null)
	{
		// A missing or invalidated entry is never fresh, however recently it was stored.
		if (!_entries.TryGetValue(key, out var entry) || entry.Stale)
		{
			return null;
		}

		// Stored at 12:00:00, a read at 12:00:29 returns the catalog; at 12:00:30 the age equals
		// FreshFor, fails the strict "<" and returns null.
		return (now ?? DateTimeOffset.UtcNow) - entry.At < FreshFor ? entry.Options : null;
	}

	/// <summary>
	/// A new Entry resets At and clears Stale, making the key fresh again, but it leaves any load
	/// failure recorded in _failed.
	/// </summary>
	public void Store(ModelOptions options, Key key)
	{
		_entries[key] = new Entry(options, DateTimeOffset.UtcNow);
		CatalogStored?.Invoke(key.Account);
	}

	/// <summary>Fires with the account id after a catalog of that account is stored.</summary>
	public event Action<string>? CatalogStored;

	/// <summary>
	/// The provider rows of the account's newest stored catalog, under any profile or scope; empty
	/// when none is cached.
	/// </summary>
	public IReadOnlyList<ModelProviderRow> RawProviders(string account)
		=> _entries.Where(p => p.Key.Account == account)
			.OrderByDescending(p => p.Value.At)
			.Select(p => p.Value.Options.Providers)
			.FirstOrDefault() ?? [];

	public void MarkStale(Key key)
	{
		// An absent key stays absent; this never creates an entry.
		if (_entries.TryGetValue(key, out var entry))
		{
			// Keeps At unchanged, so Sibling's newest-first order is not disturbed.
			_entries.TryUpdate(key, entry with { Stale = true }, entry);
		}
	}

	// Repaints the cached answer with the machine's settings — one shared
	// picture for the taltedex CLI, the web app and chat, and every
	// Composer window bound to the cache paints this same answer.
	public void Paint(Key key, string model, string provider)
	{
		// Only an existing entry is repainted, and its At and Stale are kept, so painting never
		// makes a catalog fresh.
		if (_entries.TryGetValue(key, out var entry))
		{
			_entries.TryUpdate(key, entry with { Options = entry.Options with { Model = model, Provider = provider } }, entry);
		}
	}

	public bool LoadFailed(Key key) => _failed.ContainsKey(key);

	public void SetLoadFailed(bool failed, Key key)
	{
		if (failed)
		{
			_failed[key] = true;
		}
		else
		{
			// Clearing a key that was never marked failed is a no-op.
			_failed.TryRemove(key, out _);
		}
	}

	// An account leaving takes all of its catalogs, load failures and
	// reasoning efforts, across every profile and scope.
	public void Forget(string account)
	{
		// The snapshot fixes which keys go: an entry for this account stored after the snapshot
		// survives the call.
		foreach (var k in _entries.Keys.Where(k => k.Account == account).ToList())
		{
			_entries.TryRemove(k, out _);
		}

		foreach (var k in _failed.Keys.Where(k => k.Account == account).ToList())
		{
			_failed.TryRemove(k, out _);
		}

		foreach (var k in _profileEfforts.Keys.Where(k => k.Account == account).ToList())
		{
			_profileEfforts.TryRemove(k, out _);
		}
	}

	// `Stale` is the invalidation flag: MarkStale sets it, and Fresh() honours
	// it while Cached() and Sibling() still return the entry.
	private sealed record Entry(ModelOptions Options, DateTimeOffset At, bool Stale = false);
}
