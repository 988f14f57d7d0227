// Stand-in for the gateway server's chat turns: a bot's reply is computed from the prompt (it says the prompt
// back with its word and character counts), streamed as numbered events and written into the session's
// history. A prompt that mentions "tool" first runs a word_count tool. Queue, steer, stop and reactions act
// on the live turn.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string ImageMarker = "[Image attached at: ";

    /// <summary>The reply the stand-in bot gives to a prompt (as stored, with its image lines).</summary>
    public static string Reply(string prompt)
    {
        var lines = prompt.Split('\n');
        var images = lines.Where(l => l.StartsWith(ImageMarker)).Select(l => Path.GetFileName(l[ImageMarker.Length..].TrimEnd(']'))).ToList();
        var text = string.Join("\n", lines.Where(l => !l.StartsWith(ImageMarker))).Trim();
        var words = WordCount(text);
        return $"You said: {text}\n\n({words} word{(words == 1 ? "" : "s")}, {text.Length} characters)"
            + (images.Count > 0 ? $"\n\nImages: {string.Join(", ", images)}" : "");
    }

    static int WordCount(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    void MapChat()
    {
        _rpc.Add("prompt.submit", c =>
        {
            lock (_gate)
            {
                var rt = LiveRuntime(c.P);
                var text = Str(c.P, "text") ?? "";
                if (text.Trim().Length == 0 && rt.Images.Count == 0) throw new RpcError(4000, "There is nothing to send.");
                var submission = Str(c.P, "submission_id");
                if (submission != null && rt.Submitted.TryGetValue(submission, out var earlier)) return Task.FromResult<JsonNode?>(earlier.DeepClone());
                // Images attached since the last prompt, and those the submit carries, go in as marker lines.
                var images = rt.Images.Concat((c.P["attachments"] as JsonArray ?? []).Select(a => Str(a, "path")).OfType<string>()).ToList();
                rt.Images.Clear();
                text += string.Concat(images.Select(i => $"\n{ImageMarker}{i}]"));
                JsonObject result;
                if (rt.Running != null)
                {
                    if (Bool(c.P, "queued") != true) throw new RpcError(4009, "The session is busy with a reply.");
                    rt.Queued.Enqueue(text);
                    result = new JsonObject { ["ok"] = true, ["status"] = "queued" };
                }
                else
                {
                    // A rewind drops the rows from the named one on; the rows that stay keep their ids.
                    var survivors = new JsonObject();
                    if (Long(c.P, "truncate_before_row_id") is { } before)
                    {
                        rt.S.Rows.RemoveAll(r => Long(r, "id") >= before);
                        foreach (var id in (c.P["rebind_survivor_row_ids"] as JsonArray ?? []).Select(n => n?.GetValue<long>()).OfType<long>())
                            survivors[id.ToString()] = rt.S.Rows.Any(r => Long(r, "id") == id) ? id : null;
                    }
                    var userRow = BeginTurn(rt, text, out var start);
                    c.After = start;
                    result = new JsonObject { ["ok"] = true, ["status"] = "started", ["user_row_id"] = userRow, ["survivor_row_id_map"] = survivors };
                }
                if (submission != null) rt.Submitted[submission] = result.DeepClone();
                return Task.FromResult<JsonNode?>(result);
            }
        });
        On("session.interrupt", p =>
        {
            lock (_gate)
            {
                var rt = LiveRuntime(p);
                var running = rt.Turn is { } turn && !turn.IsCancellationRequested;
                rt.Turn?.Cancel();
                return new JsonObject { ["ok"] = true, ["interrupted"] = running, ["status"] = running ? "interrupted" : "not_interrupted" };
            }
        });
        // A steer joins the running reply at its next chunk; with no reply running, it joins the next one.
        On("session.redirect", p =>
        {
            lock (_gate)
            {
                var rt = LiveRuntime(p);
                var text = Str(p, "text")?.Trim() is { Length: > 0 } t ? t : throw new RpcError(4000, "There is nothing to send.");
                rt.Steers.Add(text);
                return new JsonObject { ["status"] = rt.Running != null ? "redirected" : "queued" };
            }
        });
        On("message.react", p =>
        {
            lock (_gate)
            {
                var rows = LiveRuntime(p).S.Rows;
                var row = Long(p, "row_id") is { } id ? rows.FirstOrDefault(r => Long(r, "id") == id)
                    : rows.LastOrDefault(r => Str(r, "role") == (Str(p, "newest_role") ?? "assistant"));
                if (row is null) throw new RpcError(4000, "That message isn't in this chat.");
                var author = Str(p, "author") ?? "user";
                var reactions = new JsonArray([.. (row["reactions"] as JsonArray ?? []).Where(x => Str(x, "author") != author).Select(x => x!.DeepClone())]);
                if (Str(p, "emoji") is { Length: > 0 } emoji) reactions.Add(new JsonObject { ["emoji"] = emoji, ["author"] = author, ["at"] = Now });
                row["reactions"] = reactions;
                return new JsonObject { ["reactions"] = reactions.DeepClone() };
            }
        });
        On("approval.pending", _ => new JsonObject { ["approvals"] = new JsonArray() });
    }

    /// <summary>Writes the prompt into history and readies its turn; <paramref name="start"/> runs it.</summary>
    long BeginTurn(Runtime rt, string text, out Action start)
    {
        var userRow = (long)AddRow(rt.S, "user", text)["id"]!;
        rt.Running = text;
        rt.TurnStartedAt = Now;
        var turn = rt.Turn = new CancellationTokenSource();
        start = () => _ = Task.Run(() => RunTurnAsync(rt, text, userRow, turn.Token));
        return userRow;
    }

    async Task RunTurnAsync(Runtime rt, string text, long userRow, CancellationToken ct)
    {
        Emit(rt, "session.info", Info(rt));
        Emit(rt, "message.start", new JsonObject { ["role"] = "assistant" });
        var words = WordCount(string.Join("\n", text.Split('\n').Where(l => !l.StartsWith(ImageMarker))));
        var reasoning = $"The prompt has {words} word{(words == 1 ? "" : "s")}; saying it back.";
        Emit(rt, "reasoning.delta", new JsonObject { ["text"] = reasoning });
        var said = new StringBuilder();
        var status = "complete";
        (string Id, string Result)? tool = null;
        string? answered = null;
        try
        {
            if (QuestionFor(text, rt.Id) is { } question)
                answered = AnswerLine(question.Method, await AskAsync(rt, question.Method, question.Params, ct));
            await ActivityAsync(rt, text, ct);
            await ToolLinesAsync(rt, text, ct);
            if (text.Contains("tool", StringComparison.OrdinalIgnoreCase))
            {
                var id = "call_" + NewId(4);
                Emit(rt, "tool.start", new JsonObject { ["tool_id"] = id, ["name"] = "word_count", ["args"] = new JsonObject { ["text"] = text } });
                await Task.Delay(ChunkDelay, ct);
                tool = (id, $"{words} words");
                Emit(rt, "tool.complete", new JsonObject
                    { ["tool_id"] = id, ["name"] = "word_count", ["result_text"] = tool.Value.Result, ["duration_s"] = ChunkDelay.TotalSeconds });
            }
            foreach (Match m in Regex.Matches(Reply(text) + (answered is null ? "" : "\n\n" + answered), @"\S+\s*"))
            {
                await Task.Delay(ChunkDelay, ct);
                var chunk = m.Value;
                lock (_gate)
                    if (rt.Steers.Count > 0)
                    {
                        chunk = $"[also: {string.Join("; ", rt.Steers)}] " + chunk;
                        rt.Steers.Clear();
                    }
                said.Append(chunk);
                Emit(rt, "message.delta", new JsonObject { ["text"] = chunk });
            }
        }
        catch (OperationCanceledException) { status = "interrupted"; }
        Action? next = null;
        lock (_gate)
        {
            if (rt.Dead) return;
            var s = rt.S;
            if (tool is { } t)
            {
                AddRow(s, "assistant", "", r => r["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = t.Id, ["function"] = new JsonObject { ["name"] = "word_count", ["arguments"] = new JsonObject { ["text"] = text }.ToJsonString() },
                }));
                AddRow(s, "tool", t.Result, r => { r["tool_call_id"] = t.Id; r["tool_name"] = "word_count"; });
            }
            var final = said.ToString().TrimEnd();
            long? finalRow = final.Length > 0 ? (long)AddRow(s, "assistant", final, r => r["reasoning"] = reasoning)["id"]! : null;
            s.Unread = true;
            Emit(rt, "message.complete", new JsonObject
            {
                ["text"] = final, ["status"] = status, ["row_id"] = finalRow,
                ["persisted_turn"] = new JsonObject { ["user_row_id"] = userRow, ["final_assistant_row_id"] = finalRow },
            });
            rt.Running = null;
            rt.Turn = null;
            Emit(rt, "session.info", Info(rt));
            if (rt.Queued.TryDequeue(out var queued)) BeginTurn(rt, queued, out next);
        }
        next?.Invoke();
    }
}
