namespace Taltedex.Core.Activity;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// The single store for delegated subtasks: the pure rules in
/// <see cref="SubagentRules"/> mean nothing without one owner deciding what
/// the list *is*. Upsert, prune, clear, reconcile — the whole mutation
/// surface — is here; the model-held <see cref="ValueList{T}"/> is a
/// read-only view.
///
/// Why retire and not just remove: once a subagent reaches a terminal state,
/// any later gateway echo of the same id is suppressed by
/// <see cref="Retired"/> — that is what keeps `taltedex logs` replay from
/// resurrecting a finished "thinking…" row.
/// </summary>
public sealed class SubagentRoster
{
	private ValueList<SubagentProgress> _items;
	private readonly HashSet<string> _retired = new(StringComparer.Ordinal);

	public SubagentRoster(IEnumerable<SubagentProgress>? items = null)
	{
		_items = items is null ? ValueList<SubagentProgress>.Empty : new(items);
	}

	public ValueList<SubagentProgress> Items => _items;
	public IReadOnlySet<string> Retired => _retired;
	public int LiveCount => _items.Count(s => s.IsLive);

	private void Replace(IEnumerable<SubagentProgress> next)
	{
		// Remember every terminal id so a later gateway echo of the same
		// subagent can't bring it back.
		foreach (var s in _items)
			if (s.Status.IsTerminal()) _retired.Add(s.Id);
		// Terminal ids are taken from the outgoing list, so a finished row is retired once it is
		// replaced or filtered out, even by a prune.
		_items = new ValueList<SubagentProgress>(next);
	}

	//// ---- event ingestion --------------------------------------------

	/// <summary>
	/// Apply one subagent event. Returns false when dropped (retired id,
	/// unknown id unless <paramref name="createIfMissing"/>, or already terminal).
	/// </summary>
	public bool Upsert(JsonObject payload, bool createIfMissing, string eventType, double now)
	{
		var id = SubagentRules.IdOf(payload);
		var idx = IndexOf(_items, id);
		// The retired check comes first, so even createIfMissing cannot bring back a retired id.
		if (_retired.Contains(id) || (idx < 0 && !createIfMissing)) return false;

		var existing = idx >= 0 ? _items[idx] : null;
		// Terminal rows are frozen, and a late progress event for one is dropped.
		if (existing is not null && existing.Status.IsTerminal()) return false;

		var merged = SubagentRules.ToProgress(payload, existing, eventType ?? "", now);
		var list = _items.ToList();
		if (idx >= 0) list[idx] = merged; else list.Add(merged);
		Replace(list);
		return true;
	}

	/// <summary>
	/// The user pressed clear: drop finished rows, keep what's still running.
	/// The contract isn't "empty the panel," it's "stop showing finished
	/// things" — clearing the whole list made a panel vanish that *should*
	/// have survived the keypress, because its subagents were still going.
	/// </summary>
	public bool PruneFinished() => Filter(s => s.IsLive);

	/// <summary>Drop stand-ins (no real subagent behind them).</summary>
	public bool PruneDelegateStandIns() => Filter(s => !s.IsDelegateStandIn);

	/// <summary>Drop stand-ins that are still running — the real subagents
	/// they were waiting for are already on the list.</summary>
	public bool PruneLiveDelegateStandIns() => Filter(s => !s.IsDelegateStandIn || !s.IsLive);

	/// <summary>Unconditionally empty the list. Returns true when something changed.</summary>
	public bool Clear()
	{
		// Forgetting retired ids is also a change, and after Clear an echo of a finished id can
		// create a row again.
		var changed = _items.Count > 0 || _retired.Count > 0;
		_items = ValueList<SubagentProgress>.Empty;
		_retired.Clear();
		return changed;
	}

	/// <summary>The server's /api/subagents/list is ground truth about what's still
	/// running: drop rows it no longer reports (they finished without an
	/// echoed result). Stand-ins are never pruned against it.</summary>
	public bool KeepLive(IReadOnlySet<string> listed) =>
		Filter(s => !s.IsLive || s.IsDelegateStandIn || listed.Contains(s.Id));

	private bool Filter(Func<SubagentProgress, bool> keep)
	{
		var next = _items.Where(keep).ToList();
		// Filter only removes rows, so an unchanged count means nothing was dropped.
		if (next.Count == _items.Count) return false;
		Replace(next);
		return true;
	}

	private static int IndexOf(IReadOnlyList<SubagentProgress> list, string id)
	{
		for (var i = 0; i < list.Count; i++) if (list[i].Id == id) return i;
		return -1;
	}

	//// ---- reconciliation ----------------------------------------------

	/// <summary>
	/// Fold a /api/subagents/list snapshot into the roster — the REST source
	/// that recovers subagents whose SSE we never saw (missed events,
	/// dashboard-side delegation). Returns true when the list changed.
	///
	/// `children`: the server's ACTIVE subagents. `failedDelegations`: the
	/// delegate_task trace (active subagents are indexed as they dispatch,
	/// so the trace's only contribution is finished delegations that errored
	/// without ever registering one).
	/// </summary>
	public bool Reconcile(
		IReadOnlyList<JsonObject> children,
		IReadOnlyList<JsonObject>? failedDelegations,
		double now)
	{
		var before = _items;
		var current = _items;
		var ids = children.Select(c => ActivityJson.Str(c["subagent_id"])).Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
		// Terminal rows and stand-ins survive the snapshot. Any other row the server no longer
		// lists is dropped.
		var next = current
			.Where(s => s.Status.IsTerminal() || s.IsDelegateStandIn || ids.Contains(s.Id))
			.ToList();

		foreach (var child in children)
		{
			var id = ActivityJson.Str(child["subagent_id"]);
			if (id.Length == 0 || _retired.Contains(id)) continue;
			var idx = IndexOf(next, id);
			var existing = idx >= 0 ? next[idx] : null;
			if (existing?.Status.IsTerminal() == true) continue;

			var row = SubagentRules.ToProgress(child, existing, "", now);
			var started = ActivityJson.Num(child["started_at"]);
			// A missing or non-positive started_at keeps the existing start time.
			row = row with { StartedAt = started is > 0 ? started.Value : (existing?.StartedAt ?? row.StartedAt) };
			// UpdatedAt comes from the existing row, so a snapshot alone never looks like fresh
			// activity. A new row starts at StartedAt.
			row = row with { UpdatedAt = existing?.UpdatedAt ?? row.StartedAt };

			var lastTool = ActivityJson.Str(child["last_tool"]);
			// The last tool is only a placeholder, used when no stream has been seen yet.
			if (row.Stream.Count == 0 && lastTool.Length > 0)
				row = row with { Stream = ValueList.Create<SubagentStreamEntry>(new SubagentStreamEntry(row.UpdatedAt, false, SubagentStreamKind.Tool, SubagentRules.FormatTool(lastTool, ""))) };

			// Assigning only on inequality helps the comparison below report no change when
			// nothing differs.
			if (idx >= 0) { if (next[idx] != row) next[idx] = row; }
			else next.Add(row);
		}

		foreach (var failure in failedDelegations ?? Array.Empty<JsonObject>())
		{
			var id = SubagentRules.FailedDelegationId(failure);
			var delegationId = ActivityJson.Str(failure["delegation_id"]);
			var taskIndex = ActivityJson.Int(failure["task_index"]) ?? 0;
			// A missing task_index counts as 0. A failure already shown under its id, or under the
			// same delegation and task slot, is not added twice.
			if (delegationId.Length == 0 || _retired.Contains(id) || next.Any(s =>
				s.Id == id
				|| (s.DelegationId == delegationId && s.TaskIndex == taskIndex)))
				continue;

			var completedAt = ActivityJson.Num(failure["completed_at"]) is > 0d
				? ActivityJson.Num(failure["completed_at"])!.Value
				: now;
			// Without dispatched_at the duration is 0. For example, dispatched 100.0 and completed
			// 112.5 gives 12.5 seconds, and a negative gap clamps to 0.
			var dispatchedAt = ActivityJson.Num(failure["dispatched_at"]) is > 0d
				? ActivityJson.Num(failure["dispatched_at"])!.Value
				: completedAt;
			// The clone leaves the caller's failure object unmodified.
			var payload = (JsonObject)failure.DeepClone();
			payload["subagent_id"] = id;
			payload["summary"] = ActivityJson.Str(failure["error"]);
			var row = SubagentRules.ToProgress(payload, null, "subagent.complete", now) with
			{
				DurationSeconds = Math.Max(0, ActivityJson.Round(completedAt - dispatchedAt)),
				Id = id,
				StartedAt = dispatchedAt,
				UpdatedAt = completedAt,
			};
			next.Add(row);
		}

		if (new ValueList<SubagentProgress>(next) == before) return false;
		Replace(next);
		return true;
	}
}
