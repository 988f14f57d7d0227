// Stand-in for the gateway server's activity around a reply, started by what the prompt asks for:
// - "todo: a; b; c" makes the bot keep a plan of those items and work through it (todo.updated events);
// - "background: COMMAND" starts a background process for the session (process.list shows it running with
//   its uptime until process.kill ends it; nothing is really run);
// - "delegate: GOAL" has a helper subagent answer the goal in a child session (subagent.* events, and
//   subagent.list/tail/steer/interrupt, subagent.roster, agents.list);
// - "ask @name" or "tell @name" hands the message to the teammate bot of that name, which answers it in its
//   own chat; bot_delivery.list shows the hand-off queued, then picked up, then working until the answer is in
//   (when it leaves the list), and a name no bot here has fails the delivery.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>Background processes and helper subagents, under the runtime id of the session that started them.</summary>
    readonly Dictionary<string, List<JsonObject>> _processes = [], _subagents = [];
    /// <summary>Teammate deliveries under way or failed, with the sending bot under "profile".</summary>
    readonly List<JsonObject> _deliveries = [];

    static List<JsonObject> Under(Dictionary<string, List<JsonObject>> map, string runtimeId) =>
        map.TryGetValue(runtimeId, out var list) ? list : map[runtimeId] = [];

    /// <summary>The words after "keyword" (and an optional colon) to the end of its line; null without the keyword.</summary>
    static string? After(string text, string keyword) =>
        Regex.Match(text, $@"\b{keyword}\b:?[ \t]*([^\n]*)", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value.Trim() : null;

    /// <summary>Runs the activity a prompt asks for, inside its turn.</summary>
    async Task ActivityAsync(Runtime rt, string text, CancellationToken ct)
    {
        if (After(text, "todo") is { } plan) await PlanAsync(rt, plan.Length > 0 ? plan : text, ct);
        if (After(text, "background") is { Length: > 0 } command)
            lock (_gate)
                Under(_processes, rt.Id).Add(new JsonObject
                {
                    ["id"] = "proc_" + NewId(4), ["command"] = command, ["status"] = "running", ["cwd"] = rt.S.Cwd,
                    ["started_at"] = Now, ["output_tail"] = "$ " + command + "\n",
                });
        if (After(text, "delegate") is { Length: > 0 } goal) await DelegateAsync(rt, goal, ct);
        foreach (var name in Regex.Matches(text, @"\b(?:ask|tell)\s+@([\w-]+)", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).Distinct())
            Deliver(rt, name, text);
    }

    /// <summary>One plan item per ';'-separated part, done in order, each step sent whole with a new revision.</summary>
    async Task PlanAsync(Runtime rt, string plan, CancellationToken ct)
    {
        var items = plan.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var done = 0; done <= items.Length; done++)
        {
            if (done > 0) await Task.Delay(ChunkDelay, ct);
            Emit(rt, "todo.updated", new JsonObject
            {
                ["revision"] = done + 1,
                ["todos"] = new JsonArray([.. items.Select((item, i) => new JsonObject
                {
                    ["id"] = (i + 1).ToString(), ["content"] = item,
                    ["status"] = i < done ? "completed" : i == done ? "in_progress" : "pending",
                })]),
            });
        }
    }

    /// <summary>A helper answers the goal in a child session; a steer joins its answer, an interrupt (of the helper or
    /// of the turn) ends it.</summary>
    async Task DelegateAsync(Runtime rt, string goal, CancellationToken ct)
    {
        JsonObject row;
        StoredSession child;
        lock (_gate)
        {
            child = NewSession(rt.S.Profile, goal, "subagent", true, rt.S.Cwd);
            child.ParentId = rt.S.Id;
            row = new JsonObject
            {
                ["subagent_id"] = "sub_" + NewId(4), ["goal"] = goal, ["status"] = "running", ["task_index"] = 0, ["task_count"] = 1,
                ["child_session_id"] = child.Id, ["model"] = FindProfile(rt.S.Profile)?.Model, ["started_at"] = Now,
            };
            Under(_subagents, rt.Id).Add(row);
        }
        Emit(rt, "subagent.spawn_requested", (JsonObject)row.DeepClone());
        Emit(rt, "subagent.start", (JsonObject)row.DeepClone());
        var stopped = false;
        try
        {
            await Task.Delay(ChunkDelay, ct);
            Emit(rt, "subagent.progress", new JsonObject { ["subagent_id"] = Str(row, "subagent_id"), ["text"] = "Working on: " + goal });
            await Task.Delay(ChunkDelay, ct);
        }
        catch (OperationCanceledException) { stopped = true; }
        lock (_gate)
        {
            if (stopped && Str(row, "status") == "running") row["status"] = "interrupted";
            if (Str(row, "status") == "running")
            {
                var steers = (row["steers"] as JsonArray ?? []).Select(s => s?.GetValue<string>()).ToList();
                var answer = Reply(goal) + (steers.Count > 0 ? $"\n\n(also: {string.Join("; ", steers)})" : "");
                AddRow(child, "user", goal);
                AddRow(child, "assistant", answer);
                row["status"] = "completed";
                row["summary"] = answer;
            }
            row["duration_seconds"] = Now - (double)row["started_at"]!;
        }
        Emit(rt, "subagent.complete", new JsonObject
        {
            ["subagent_id"] = Str(row, "subagent_id"), ["status"] = Str(row, "status"), ["summary"] = Str(row, "summary"),
            ["duration_seconds"] = row["duration_seconds"]!.DeepClone(),
        });
        // The helper ends with the turn that started it.
        if (stopped) throw new OperationCanceledException(ct);
    }

    /// <summary>Hands the message to a teammate bot, which answers it in its own chat.</summary>
    void Deliver(Runtime rt, string name, string text)
    {
        lock (_gate)
        {
            if (name == rt.S.Profile) return;
            var row = new JsonObject
            {
                ["delivery_id"] = "dl_" + NewId(4), ["profile"] = rt.S.Profile, ["target"] = name, ["target_handle"] = "@" + name,
                ["state"] = "queued", ["since"] = Now, ["preview"] = text.Length > 80 ? text[..80] : text,
            };
            _deliveries.Add(row);
            if (FindProfile(name) is null)
            {
                row["state"] = "failed";
                row["reason"] = "runtime_offline";
                return;
            }
            _ = HandOffAsync(row, rt.S.Profile, name, text, rt.S.Cwd);
        }
    }

    /// <summary>The teammate picks the message up in its own chat, works on it, and answers; the answered hand-off
    /// leaves the ledger.</summary>
    async Task HandOffAsync(JsonObject row, string from, string name, string text, string? cwd)
    {
        await Task.Delay(ChunkDelay);
        StoredSession chat;
        lock (_gate)
        {
            chat = NewSession(name, "From " + from, "teammate", false, cwd);
            AddRow(chat, "user", text);
            row["state"] = "claimed";
        }
        await Task.Delay(ChunkDelay);
        lock (_gate) row["state"] = "working";
        await Task.Delay(ChunkDelay);
        lock (_gate)
        {
            AddRow(chat, "assistant", Reply(text));
            chat.Unread = true;
            _deliveries.Remove(row);
        }
    }

    /// <summary>A session's row by the id the call names under <paramref name="key"/>.</summary>
    JsonObject? RowOf(Dictionary<string, List<JsonObject>> map, JsonObject p, string key) =>
        map.GetValueOrDefault(Str(p, "session_id") ?? "")?.FirstOrDefault(r => Str(r, key == "process_id" ? "id" : "subagent_id") == Str(p, key));

    void MapActivity()
    {
        On("process.list", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["processes"] = new JsonArray([.. _processes.GetValueOrDefault(Str(p, "session_id") ?? "", []).Select(row =>
                    {
                        var shown = (JsonObject)row.DeepClone();
                        shown["uptime_seconds"] = (Long(row, "ended_at") is null ? Now : (double)row["ended_at"]!) - (double)row["started_at"]!;
                        return shown;
                    })]),
                };
        });
        On("process.kill", p =>
        {
            lock (_gate)
            {
                if (RowOf(_processes, p, "process_id") is not { } row) return new JsonObject { ["ok"] = false, ["status"] = "not_found" };
                if (Str(row, "status") != "running") return new JsonObject { ["ok"] = true, ["killed"] = false, ["status"] = Str(row, "status") };
                row["status"] = "killed";
                row["exit_code"] = -15;
                row["ended_at"] = Now;
                row["output_tail"] = Str(row, "output_tail") + "[killed]\n";
                return new JsonObject { ["ok"] = true, ["killed"] = true, ["status"] = "killed" };
            }
        });
        On("subagent.list", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["subagents"] = new JsonArray([.. _subagents.GetValueOrDefault(Str(p, "session_id") ?? "", []).Select(r => r.DeepClone())]),
                    ["delegations"] = new JsonArray(),
                };
        });
        On("subagent.tail", p =>
        {
            lock (_gate)
            {
                if (RowOf(_subagents, p, "subagent_id") is not { } row || _sessions.GetValueOrDefault(Str(row, "child_session_id")!) is not { } child)
                    return new JsonObject { ["available"] = false, ["text"] = "" };
                return new JsonObject
                {
                    ["available"] = true, ["truncated"] = false, ["summary"] = Str(row, "summary"),
                    ["text"] = string.Join("\n\n", child.Rows.Select(r => $"{Str(r, "role")}: {Str(r, "content")}")),
                };
            }
        });
        On("subagent.steer", p =>
        {
            lock (_gate)
            {
                if (RowOf(_subagents, p, "subagent_id") is not { } row || Str(row, "status") != "running" || Str(p, "text") is not { Length: > 0 } text)
                    return new JsonObject { ["status"] = "rejected" };
                (row["steers"] ??= new JsonArray()).AsArray().Add(text);
                return new JsonObject { ["status"] = "queued" };
            }
        });
        On("subagent.interrupt", p =>
        {
            lock (_gate)
            {
                var row = RowOf(_subagents, p, "subagent_id");
                var running = row is not null && Str(row, "status") == "running";
                if (running) row!["status"] = "interrupted";
                return new JsonObject { ["found"] = running };
            }
        });
        // Per parent session of the bot: how many helpers and background processes are still at work.
        On("subagent.roster", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["sessions"] = new JsonArray([.. _runtimes.Values.Where(rt => rt.S.Profile == (Str(p, "profile") ?? "default")).Select(rt =>
                    {
                        var helpers = _subagents.GetValueOrDefault(rt.Id, []).Where(r => Str(r, "status") == "running").ToList();
                        return new JsonObject
                        {
                            ["session_id"] = rt.S.Id, ["subagents"] = helpers.Count, ["tasks"] = new JsonArray([.. helpers.Select(r => r.DeepClone())]),
                            ["background"] = _processes.GetValueOrDefault(rt.Id, []).Count(r => Str(r, "status") == "running"),
                        };
                    })]),
                };
        });
        On("agents.list", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["agents"] = new JsonArray([.. _runtimes.Values.Where(rt => rt.S.Profile == (Str(p, "profile") ?? "default"))
                        .SelectMany(rt => _subagents.GetValueOrDefault(rt.Id, []).Select(r =>
                        {
                            var row = (JsonObject)r.DeepClone();
                            row["parent_session_id"] = rt.S.Id;
                            return row;
                        }))]),
                };
        });
        On("bot_delivery.list", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["deliveries"] = new JsonArray([.. _deliveries.Where(d => Str(p, "profile") is not { } profile || Str(d, "profile") == profile)
                        .Select(d => d.DeepClone())]),
                };
        });
    }
}
