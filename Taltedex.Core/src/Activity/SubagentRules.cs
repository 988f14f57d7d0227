/*
 * Turns loosely shaped JSON event payloads about helper subagents into SubagentProgress snapshots
 * and display text. ToProgress is the hub. It derives a status, builds new entries with Stream,
 * folds them onto the previous stream through Append, and fills each field from the payload or
 * else from the previous snapshot. DelegatePayloads expands one delegate_task tool event into
 * per-task payload objects with the keys ToProgress and Stream read. The remaining helpers format
 * durations, ages, counts and a stats line, and no method keeps state between calls.
 */
namespace Taltedex.Core.Activity;

using System.Globalization;
using System.Text.Json.Nodes;

public static class SubagentRules {
    /// <summary>
    /// MaxStream caps how many entries Append keeps, PreviewMax is Compact's default length, and
    /// ToolPreviewMax limits the quoted hint in FormatTool.
    /// </summary>
    public const int MaxStream = 24, PreviewMax = 220, ToolPreviewMax = 96;
    /// <summary>
    /// An explicit subagent_id wins. Otherwise the id joins parent (or root), task_index (0 when
    /// missing) and goal with colons, so a payload with no parent_id, index 2 and goal scan gets
    /// root, the index and scan.
    /// </summary>
    public static string IdOf(JsonNode p) {
        var explicit_ = ActivityJson.Str(J.Get(p, "subagent_id")); if (explicit_.Length > 0) return explicit_;
        var parent = ActivityJson.Str(J.Get(p, "parent_id"));
        return $"{(parent.Length == 0 ? "root" : parent)}:{ActivityJson.JsNumber(ActivityJson.Num(J.Get(p, "task_index")) ?? 0)}:{ActivityJson.Str(J.Get(p, "goal"))}";
    }
    public static string FailedDelegationId(JsonNode p) => "delegation:" + ActivityJson.Str(J.Get(p, "delegation_id")) + ":" + ActivityJson.JsNumber(ActivityJson.Num(J.Get(p, "task_index")) ?? 0);
    public static SubagentStatus Status(JsonNode value, bool terminalEvent) => Status(ActivityJson.Str(value), terminalEvent);
    /// <summary>
    /// Arm order matters: recognised words map first, then on a terminal event any other value,
    /// including queued or empty, counts as Failed; only non-terminal events reach Queued or the
    /// Running default.
    /// </summary>
    public static SubagentStatus Status(string s, bool terminalEvent) => s switch {
        "completed" => SubagentStatus.Completed, "failed" => SubagentStatus.Failed,
        "interrupted" => SubagentStatus.Interrupted, "timeout" or "error" => SubagentStatus.Failed,
        "cancelled" or "canceled" => SubagentStatus.Interrupted, _ when terminalEvent => SubagentStatus.Failed,
        "queued" => SubagentStatus.Queued, _ => SubagentStatus.Running };
    /// <summary>
    /// Splitting on null collapses every whitespace run to one space. When the result is too long,
    /// it keeps max - 1 units and adds one ellipsis character, so the output fits max.
    /// </summary>
    public static string Compact(string text, int max = PreviewMax) {
        var oneLine = string.Join(' ', text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        if (oneLine.Length == 0) return "";
        return ActivityJson.Length(oneLine) <= max ? oneLine : ActivityJson.Prefix(oneLine, max - 1) + "…";
    }
    /// <summary>
    /// Underscore-separated words are capitalised and joined with spaces, so read_file with preview
    /// a.txt gives Read File("a.txt"). A word starting with a surrogate is left as is. A name of
    /// only underscores falls back to the raw name.
    /// </summary>
    public static string FormatTool(string name, string preview = "") {
        var pretty = string.Join(' ', name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.IsSurrogate(w[0]) ? w : w[0].ToString().ToUpperInvariant() + w[1..]).ToList());
        if (pretty.Length == 0) pretty = name;
        var hint = Compact(preview, ToolPreviewMax);
        return hint.Length == 0 ? pretty : pretty + "(\"" + hint + "\")";
    }
    /// <summary>
    /// Gives text only for status timeout, and shows ? when duration_seconds is absent.
    /// </summary>
    public static string TimeoutSummary(JsonNode p) => ActivityJson.Str(J.Get(p, "status")) != "timeout" ? "" :
        "Timed out after " + (ActivityJson.Num(J.Get(p, "duration_seconds")) is { } d ? ActivityJson.JsNumber(d) : "?") + "s";
    /// <summary>
    /// Entries come out in a fixed order: output_tail items, then the current tool, then a progress
    /// or thinking line, then a summary when the status is terminal.
    /// </summary>
    public static List<SubagentStreamEntry> Stream(JsonNode p, SubagentStatus status, string eventType, double at) {
        var entries = new List<SubagentStreamEntry>();
        var toolName = ActivityJson.Str(J.Get(p, "tool_name"));
        var toolPreview = ActivityJson.Str(J.Get(p, "tool_preview"));
        // The tool hint prefers tool_preview over text, while the progress and thinking text below
        // prefers raw text over the preview.
        var progress = toolPreview.Length == 0 ? ActivityJson.Str(J.Get(p, "text")) : toolPreview;
        var rawText = ActivityJson.Str(J.Get(p, "text"));
        var text = Compact(rawText.Length == 0 ? progress : rawText);
        var error = ActivityJson.IsTruthy(J.Get(p, "error"));
        if (J.Get(p, "output_tail") is JsonArray tail)
            foreach (var item in tail) {
                // Non-object tail items and items whose summary compacts to nothing are skipped;
                // an item without a tool becomes a Text entry.
                if (item is not JsonObject o) continue;
                var tool = ActivityJson.Str(o["tool"]);
                var preview = ActivityJson.Str(o["preview"]);
                var summary = tool.Length == 0 ? Compact(preview) : FormatTool(tool, preview);
                if (summary.Length > 0)
                    entries.Add(new SubagentStreamEntry(at, ActivityJson.IsBool(o["is_error"], true),
                        tool.Length == 0 ? SubagentStreamKind.Text : SubagentStreamKind.Tool, summary));
            }
        if (toolName.Length > 0) entries.Add(new SubagentStreamEntry(at, error, SubagentStreamKind.Tool, FormatTool(toolName, progress)));
        if (eventType == "subagent.progress" && text.Length > 0) entries.Add(new SubagentStreamEntry(at, error, SubagentStreamKind.Progress, text));
        if (eventType == "subagent.thinking" && text.Length > 0) entries.Add(new SubagentStreamEntry(at, false, SubagentStreamKind.Thinking, text));
        // Summary text falls back from summary to text to the timeout note.
        var summaryText = Compact(new[] { ActivityJson.Str(J.Get(p, "summary")), rawText, TimeoutSummary(p) }.FirstOrDefault(s => s.Length > 0) ?? "");
        if (status.IsTerminal() && summaryText.Length > 0) entries.Add(new SubagentStreamEntry(at, status == SubagentStatus.Failed, SubagentStreamKind.Summary, summaryText));
        return entries;
    }
    /// <summary>
    /// Ignores an entry matching the last one in kind, text and error flag, whatever its time, and
    /// returns the same list then. Otherwise it keeps the newest MaxStream entries, so a 25th entry
    /// drops the oldest.
    /// </summary>
    public static ValueList<SubagentStreamEntry> Append(ValueList<SubagentStreamEntry> stream, SubagentStreamEntry entry) {
        if (stream.Count > 0) { var last = stream[^1]; if (last.Kind == entry.Kind && last.Text == entry.Text && last.IsError == entry.IsError) return stream; }
        var added = stream.Append(entry).ToList();
        return new ValueList<SubagentStreamEntry>(added.Skip(Math.Max(0, added.Count - MaxStream)));
    }
    public static SubagentProgress ToProgress(JsonNode p, SubagentProgress? prev, string eventType, double now) {
        // Only subagent.complete counts as terminal, so a complete event with a missing or unknown
        // status becomes Failed.
        var status = Status(J.Get(p, "status"), eventType == "subagent.complete");
        var toolName = ActivityJson.Str(J.Get(p, "tool_name"));
        var stream = Stream(p, status, eventType, now).Aggregate(prev?.Stream ?? ValueList<SubagentStreamEntry>.Empty, Append);
        var read = ActivityJson.Strings(J.Get(p, "files_read"));
        var write = ActivityJson.Strings(J.Get(p, "files_written"));
        // Summary falls back from summary to timeout text to the previous summary, so later events
        // without one keep it.
        var summary = NullIfEmpty(ActivityJson.Str(J.Get(p, "summary"))) ?? NullIfEmpty(TimeoutSummary(p)) ?? prev?.Summary;
        // Once assigned, the id comes from the previous snapshot, so later payload fields cannot
        // change it.
        var next = new SubagentProgress(); next.Id = prev?.Id ?? IdOf(p);
        next.ParentId = NullIfEmpty(ActivityJson.Str(J.Get(p, "parent_id"))) ?? prev?.ParentId;
        // An empty goal, as DelegatePayloads sends on completion, keeps the earlier goal and falls
        // back to Helper.
        next.Goal = NullIfEmpty(ActivityJson.Str(J.Get(p, "goal"))) ?? NullIfEmpty(prev?.Goal) ?? "Helper";
        next.SessionId = NullIfEmpty(ActivityJson.Str(J.Get(p, "child_session_id"))) ?? prev?.SessionId;
        next.DelegationId = NullIfEmpty(ActivityJson.Str(J.Get(p, "delegation_id"))) ?? prev?.DelegationId;
        next.Model = NullIfEmpty(ActivityJson.Str(J.Get(p, "model"))) ?? prev?.Model;
        next.Status = status;
        // Counts default to one task at index 0; the cast truncates fractional numbers.
        next.TaskCount = (int)(ActivityJson.Num(J.Get(p, "task_count")) ?? prev?.TaskCount ?? 1);
        next.TaskIndex = (int)(ActivityJson.Num(J.Get(p, "task_index")) ?? prev?.TaskIndex ?? 0);
        next.StartedAt = prev?.StartedAt ?? now; next.UpdatedAt = now;
        next.DurationSeconds = ActivityJson.Num(J.Get(p, "duration_seconds")) ?? prev?.DurationSeconds;
        next.InputTokens = ActivityJson.Num(J.Get(p, "input_tokens")) ?? prev?.InputTokens;
        next.OutputTokens = ActivityJson.Num(J.Get(p, "output_tokens")) ?? prev?.OutputTokens;
        next.ToolCount = ActivityJson.Num(J.Get(p, "tool_count")) ?? prev?.ToolCount;
        // Empty or missing file lists keep the previous lists instead of clearing them.
        next.FilesRead = read.Count > 0 ? new ValueList<string>(read) : prev?.FilesRead ?? ValueList<string>.Empty;
        next.FilesWritten = write.Count > 0 ? new ValueList<string>(write) : prev?.FilesWritten ?? ValueList<string>.Empty;
        next.Stream = stream; next.Summary = summary;
        // A terminal status clears the current tool; otherwise an absent tool_name keeps the
        // previous one.
        next.CurrentTool = status.IsTerminal() ? null : NullIfEmpty(toolName) ?? prev?.CurrentTool;
        return next;
    }
    public static List<JsonObject> DelegatePayloads(JsonNode payload, bool complete, string sourceEventType) {
        if (ActivityJson.StrOrNull(J.Get(payload, "name")) != "delegate_task") return new();
        // Arguments come from args when that key exists, even if its value is not an object, and
        // from input otherwise.
        var args = ActivityJson.Object(ActivityJson.Has(payload, "args") ? J.Get(payload, "args") : J.Get(payload, "input"));
        var result = ActivityJson.Object(J.Get(payload, "result"));
        var tasks = args["tasks"] is JsonArray ta ? ta.Select(ActivityJson.Object).ToList() : new List<JsonObject>();
        var results = ((result["results"] as JsonArray)?.Select(ActivityJson.Object).ToList()) ?? new List<JsonObject>();
        var ordered = new Dictionary<int, JsonObject>();
        for (var i = 0; i < results.Count; i++) {
            var item = results[i]; var ti = ActivityJson.Int(item["task_index"]);
            // Results whose task_index exists but is not a usable non-negative integer are
            // dropped. Results without one use their position. An explicit index overwrites, but a
            // positional one never does: with results {task_index: 1} and then an unindexed item,
            // the second lands on 1 and is discarded.
            if (item.ContainsKey("task_index") && (!ti.HasValue || ti < 0)) continue;
            var index = ti ?? i; if (ti.HasValue || !ordered.ContainsKey(index)) ordered[index] = item;
        }
        // Without a tasks array, args stands for a single task unless it is empty and results
        // exist, in which case only the result indices produce rows.
        var effective = tasks.Count > 0 ? tasks : args.Count > 0 || results.Count == 0 ? new List<JsonObject> { args } : new List<JsonObject>();
        var indices = Enumerable.Range(0, effective.Count).Union(ordered.Keys).Distinct().Order().ToList();
        // The count is the highest index plus one, so gaps count: two tasks and a result at index
        // 4 give indices 0, 1, 4 and a count of 5.
        var taskCount = (indices.Count == 0 ? 0 : indices[^1]) + 1;
        var resultStatus = ActivityJson.Str(result["status"]).ToLowerInvariant();
        // A payload-level error or failed result status marks every task as Failed.
        var explicitFailure = ActivityJson.IsTruthy(J.Get(payload, "error")) || resultStatus is "timeout" or "error" or "failed" or "failure";
        // The id goes into each row's subagent_id, so start, progress and complete events for one
        // task get the same id from IdOf.
        var toolId = new[] { "tool_id", "tool_call_id", "id" }.Select(k => ActivityJson.Str(J.Get(payload, k))).FirstOrDefault(s => s.Length > 0) ?? "delegate_task";
        var progress = new[] { "preview", "message", "context" }.Select(k => ActivityJson.Str(J.Get(payload, k))).FirstOrDefault(s => s.Length > 0) ?? "";
        var eventType = complete ? "subagent.complete" : sourceEventType == "tool.start" ? "subagent.start" : "subagent.progress";
        return indices.Select((index, _) => {
            var task = index < effective.Count ? effective[index] : new JsonObject();
            var item = ordered.TryGetValue(index, out var o) ? o : new JsonObject();
            var itemStatus = ActivityJson.Str(item["status"]).ToLowerInvariant();
            // Before completion every row is Running. On completion, failure flags win, an empty
            // or ok status means Completed, and other words go through Status as terminal, so
            // unknown ones fail.
            var status = !complete ? SubagentStatus.Running : explicitFailure || ActivityJson.IsTruthy(item["error"]) ? SubagentStatus.Failed : itemStatus.Length == 0 || itemStatus == "ok" ? SubagentStatus.Completed : Status(itemStatus, true);
            // On completion the goal may stay empty so ToProgress keeps the one it already has.
            var goal = new[] { task["goal"], item["goal"], args["goal"], J.Get(payload, "context") }.Select(ActivityJson.Str).FirstOrDefault(s => s.Length > 0) ?? (complete ? "" : "Delegated task");
            var summary = new[] { item["summary"], result["summary"], J.Get(payload, "summary"), J.Get(payload, "message") }.Select(ActivityJson.Str).FirstOrDefault(s => s.Length > 0) ?? "";
            var row = new JsonObject { ["depth"] = 0, ["goal"] = goal, ["status"] = status.RawValue(), ["subagent_id"] = $"delegate-tool:{toolId}:{index}", ["task_count"] = (double)taskCount, ["task_index"] = (double)index };
            var d = ActivityJson.Num(item["duration_seconds"]) ?? ActivityJson.Num(J.Get(payload, "duration_s")); if (d.HasValue) row["duration_seconds"] = d.Value;
            if (summary.Length > 0) row["summary"] = summary;
            // Progress rows always carry text, falling back to the goal, so Stream can emit a
            // progress entry.
            if (eventType == "subagent.progress") row["text"] = progress.Length == 0 ? goal : progress;
            // Start rows name the tool so Stream emits a tool entry for the delegation.
            if (eventType == "subagent.start") { row["tool_name"] = "delegate_task"; if (progress.Length > 0) row["tool_preview"] = progress; }
            // The tail item lets Stream emit a Delegate Task entry holding the summary, flagged as
            // an error when the task failed.
            if (complete && summary.Length > 0) row["output_tail"] = new JsonArray(new JsonObject { ["is_error"] = status == SubagentStatus.Failed, ["preview"] = summary, ["tool"] = "delegate_task" });
            return row;
        }).ToList();
    }
    internal static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
    /// <summary>
    /// Clamps negatives to zero; 59 gives 59s, 125 gives 2:05 and 3725 gives 1:02:05.
    /// </summary>
    public static string FormatElapsed(int seconds) { var s = Math.Max(0, seconds); if (s < 60) return $"{s}s"; if (s < 3600) return string.Create(CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}"); return string.Create(CultureInfo.InvariantCulture, $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}"); }
    /// <summary>
    /// Negative or non-finite input gives an empty string. Under a second shows at least 1ms, under
    /// ten seconds one decimal (3.4s), then whole units: 125 gives 2m 5s, 3600 gives 1h, 7260 gives
    /// 2h 1m, with seconds dropped past an hour.
    /// </summary>
    public static string FormatDurationSeconds(double seconds) {
        if (!double.IsFinite(seconds) || seconds < 0) return "";
        if (seconds < 1) return Math.Max(1, (int)ActivityJson.Round(seconds * 1000)) + "ms";
        if (seconds < 60) return seconds < 10 ? seconds.ToString("F1", CultureInfo.InvariantCulture) + "s" : ((int)ActivityJson.Round(seconds)) + "s";
        var whole = (int)ActivityJson.Round(seconds); var m = whole / 60; var s = whole % 60;
        if (m < 60) return s <= 0 ? $"{m}m" : $"{m}m {s}s"; var h = m / 60; var mm = m % 60; return mm <= 0 ? $"{h}h" : $"{h}h {mm}m";
    }
    /// <summary>
    /// Null, zero and negative durations give an empty string.
    /// </summary>
    public static string FormatDuration(double? seconds) => seconds is > 0 and var s ? FormatDurationSeconds(s) : "";
    /// <summary>
    /// Under two seconds reads now; 90 gives 1m ago and 7200 gives 2h ago.
    /// </summary>
    public static string FormatAge(double seconds) { var s = Math.Max(0, (int)ActivityJson.Round(seconds)); if (s < 2) return "now"; if (s < 60) return s + "s ago"; var m = s / 60; return m >= 60 ? m / 60 + "h ago" : m + "m ago"; }
    /// <summary>
    /// The thresholds sit where rounding would carry over, so 999.5 prints 1k rather than 1000, and
    /// 999950 prints 1M rather than 1000k. A trailing .0 is trimmed, so 1500 gives 1.5k and 2000
    /// gives 2k. Non-finite or non-positive values print 0.
    /// </summary>
    public static string CompactNumber(double value) {
        string Scaled(double v, string suffix) { var t = v.ToString("F1", CultureInfo.InvariantCulture); if (t.EndsWith(".0", StringComparison.Ordinal)) t = t[..^2]; return t + suffix; }
        if (!double.IsFinite(value) || value <= 0) return "0"; if (value >= 999_950) return Scaled(value / 1_000_000, "M"); if (value >= 999.5) return Scaled(value / 1000, "k");
        return ((long)ActivityJson.Round(value)).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Duration prefers the reported DurationSeconds, else floored time since StartedAt. Empty
    /// parts, including a zero duration, are dropped, and the updated age always appears.
    /// </summary>
    public static string StatsLine(SubagentProgress s, double now) {
        var elapsed = Math.Max(0, Math.Floor(now - s.StartedAt));
        var duration = Math.Max(0, s.DurationSeconds is { } d ? ActivityJson.Round(d) : elapsed);
        var tokens = (s.InputTokens ?? 0) + (s.OutputTokens ?? 0);
        var parts = new[] { s.Model ?? "", FormatDuration(duration), s.ToolCount is > 0 and var t ? ActivityJson.JsNumber(t) + " tools" : "", tokens > 0 ? CompactNumber(tokens) + " tok" : "", "updated " + FormatAge(now - s.UpdatedAt) };
        return string.Join(" · ", parts.Where(p => p.Length > 0));
    }
    /// <summary>
    /// Only exactly one is singular, so zero reads 0 helpers.
    /// </summary>
    public static string ChipWords(int liveCount) => liveCount == 1 ? "1 helper" : $"{liveCount} helpers";
}
