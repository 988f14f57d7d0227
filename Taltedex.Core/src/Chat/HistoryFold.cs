/*
 * Turns stored message rows into chat messages for rendering. Notice rows, system-role rows and
 * user rows each become their own message. Consecutive assistant and tool rows build up one open
 * assistant turn, which Flush emits when a notice or user row arrives or the rows end. Tool calls
 * start as Running parts; a later tool row marks its matching call Done through PairResult, and
 * SealTools marks any call still Running as Done at flush. Image-generation arguments are kept for
 * the whole fold so tool rows can hand them to GeneratedImages.Apply.
 */
using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;
using System.Text.Json;
using System.Text.Json.Nodes;
 
namespace Taltedex.Core.Chat;
 /// Fold stored taltedex message rows into render turns; pure.
public static class HistoryFold
{
   /// <summary>
   /// A row whose display_kind is in this set is shown as a standalone system notice with its row
   /// text, the same as model_switch rows and system-role rows.
   /// </summary>
   static readonly HashSet<string> NoticeKinds = ["auto_continue", "personality_switch",
       "async_delegation_complete", "process_complete", "failed_turn"];
   /// Paginated-tail fold: one synthetic turn per row, ids carry the page nonce so
   /// reloading the same rows reuses ids (scroll/disclosure survive).
   public static List<ChatMessage> Fold(IEnumerable<JsonNode?> rows, int pageSeq = 0)
   {
       var output = new List<ChatMessage>();
       // The open assistant turn is null when no turn is open; the turn fields below describe it,
       // and Flush resets them together.
       List<ChatPart>? turn = null;
       string? turnId = null;
       long? turnRow = null;
       long? turnWordsRow = null;
       DateTimeOffset? turnTime = null;
       DateTimeOffset? turnLatest = null;
       // Keyed by tool call id and never cleared by Flush, so an image_generate call's arguments
       // stay available to a tool row that arrives in a later turn.
       var images = new Dictionary<string, JsonNode?>();
       IReadOnlyList<MessageReaction> turnReactions = Array.Empty<MessageReaction>();
       void Flush()
       {
           // An open but empty turn emits nothing; LatestTimestamp is set only when a later row's
           // time differs from the first row's.
           if (turn is { Count: > 0 })
               output.Add(new ChatMessage(turnId!, Role.Assistant, SealTools(turn),
                   turnTime, turnRow, Reactions: turnReactions.Count > 0 ? turnReactions : null,
                   ReactionRow: turnWordsRow) { LatestTimestamp = turnLatest != turnTime ? turnLatest : null });
           turn = null; turnId = null; turnRow = null; turnTime = null; turnLatest = null;
           turnReactions = Array.Empty<MessageReaction>();
           turnWordsRow = null;
       }
       var index = 0;
       foreach (var node in rows)
       {
           // The index counts every row, skipped ones included, so fallback ids stay the same when
           // the same page is reloaded.
           var i = index++;
           if (node is not JsonObject r) continue;
           var kind = J.Str(r, "display_kind");
           if (kind == "hidden") continue;
           var role = J.Str(r, "role");
           var at = J.UnixTime(r, "timestamp");
           var rowId = J.Int(r, "row_id") ?? J.Int(r, "id");
           // For example, row id 42 gives stored-row-42-user; a row without an id falls back to
           // the page and position, so page 3 position 5 gives history-page-3-5-user.
           string Id(string w) => rowId is { } id ? $"stored-row-{id}-{w}" : $"history-page-{pageSeq}-{i}-{w}";
           // A notice always closes the open turn, even when its text is empty and no message is
           // added for it.
           if (kind == "model_switch" || (kind is not null && NoticeKinds.Contains(kind)) || role == "system")
           {
               Flush();
               var label = kind == "model_switch" ? "Model changed" : RowText(r);
               if (label.Length > 0)
                   output.Add(new ChatMessage(Id("system"), Role.System, [new TextPart(label)], at, rowId));
               continue;
           }
           switch (role)
           {
               case "user":
                   Flush();
                   var reactions = MessageReactions.FromRow(r);
                   output.Add(new ChatMessage(Id("user"), Role.User,
                       AttachmentHydration.UserParts(RowText(r), J.Get(r, "content")), at, rowId,
                       Reactions: reactions.Count > 0 ? reactions : null, ReactionRow: rowId));
                   break;
               case "assistant":
                   // Only the first assistant row in a run sets the turn's id, row and start time;
                   // later rows append to the same turn.
                   if (turn is null) { turn = []; turnId = Id("assistant"); turnRow = rowId; turnTime = at; }
                   // A row without a timestamp keeps the previous latest time.
                   turnLatest = at ?? turnLatest;
                   if (Reasoning(r) is { } reasoning)
                       turn!.Add(new ReasoningPart(reasoning));
                   var assistantText = RowText(r);
                   if (assistantText.Length > 0)
                   {
                       turn!.AddRange(AttachmentHydration.ReplyParts(assistantText));
                       // ReactionRow ends up on the last assistant row in the turn that carried
                       // text.
                       turnWordsRow = rowId ?? turnWordsRow;
                   }
                   turnReactions = MessageReactions.Merge(turnReactions, MessageReactions.FromRow(r));
                   var calls = J.Arr(r, "tool_calls") ?? new JsonArray();
                   for (var position = 0; position < calls.Count; position++)
                   {
                       var value = calls[position];
                       var function = J.Obj(value, "function");
                       var id = J.Text(value, "id") ?? J.Text(value, "tool_call_id") ?? $"stored-tool-{position}";
                       // A repeated id within the turn gets the turn id and position appended, so
                       // call_1 becomes call_1-stored-row-7-assistant-0; PairResult still matches
                       // this form by prefix.
                       if (turn!.OfType<ToolPart>().Any(t => t.Call.Id == id))
                           id = $"{id}-{turnId}-{position}";
                       var name = J.Text(value, "name") ?? J.Text(value, "tool_name") ?? J.Text(function, "name") ?? "tool";
                       var args = (function is not null ? J.Get(function, "arguments") : null)
                           ?? J.Get(value, "arguments") ?? J.Get(value, "args") ?? J.Get(value, "input");
                       // Only function.arguments or a top-level arguments field is recorded for
                       // images, never args or input.
                       if (name == "image_generate")
                           images[id] = (function is not null ? J.Get(function, "arguments") : null) ?? J.Get(value, "arguments");
                       turn!.Add(new ToolPart(new ToolCall(id, name, ArgsText(args), null,
                           ToolState.Running, null, ArgsJson(args))));
                   }
                   break;
               case "tool":
                   // A tool row with no open turn starts a turn whose id ends in tools.
                   if (turn is null) { turn = []; turnId = Id("tools"); turnRow = rowId; turnTime = at; }
                   turnLatest = at ?? turnLatest;
                   PairResult(turn, r);
                   GeneratedImages.Apply(turn, r, images);
                   break;
           }
       }
       Flush();
       return output;
   }
   /// Plain text of a stored row: prefers display_content; may be a string or an array of
   /// {type:"text",text} parts.
   public static string RowText(JsonObject r)
   {
       // When both display_content and content coerce to empty, text and then context are used;
       // content [{type:text,text:" hi "}] gives hi.
       var text = Coerce(J.Get(r, "display_content") ?? J.Get(r, "content"));
       if (text.Length == 0) text = J.Text(r, "text") ?? J.Text(r, "context") ?? "";
       return text.Trim();
   }
   /// JSON polymorphism boundary: a string, or an array/object of {type:"text",text}, or
   /// anything else -> "".
   public static string Coerce(JsonNode? v) => v switch
   {
       JsonArray a => string.Concat(a.Select(p => p is JsonObject o ? J.Str(o, "text") ?? J.Str(o, "output_text") ?? "" : J.AsString(p) ?? "")),
       JsonObject o => J.Str(o, "text") ?? J.Str(o, "output_text") ?? "",
       _ => J.AsString(v) ?? ""
   };
   static string? Reasoning(JsonObject r) =>
       J.Text(r, "display_reasoning") ?? J.Text(r, "reasoning") ?? J.Text(r, "reasoning_content");
   static void PairResult(List<ChatPart> turn, JsonObject r)
   {
       var callId = J.Text(r, "tool_call_id");
       var name = J.Text(r, "tool_name") ?? J.Text(r, "name");
       // Completes the first Running part in turn order that matches. When the row has a call id,
       // it matches by id, exact or with a dedupe suffix. Without an id, it matches by tool name,
       // or takes any Running call if there is no name. Each row completes at most one call, and a
       // row that matches none is ignored.
       for (var position = 0; position < turn.Count; position++)
       {
           if (turn[position] is not ToolPart { Call: { State: ToolState.Running } call }) continue;
           if (callId is not null
               ? call.Id != callId && !call.Id.StartsWith($"{callId}-stored-row-", StringComparison.Ordinal)
                   && !call.Id.StartsWith($"{callId}-history-page-", StringComparison.Ordinal)
               : name is not null && call.Name != name) continue;
           var resultText = Coerce(J.Get(r, "content"));
           // The summary and the capped result text are both taken from the same coerced content.
           turn[position] = new ToolPart(call with { State = ToolState.Done, Summary = Summary(resultText), ResultText = Bounded(resultText) });
           return;
       }
   }
   static List<ChatPart> SealTools(List<ChatPart> parts) =>
       parts.Select(p => p is ToolPart { Call.State: ToolState.Running } tool
           ? new ToolPart(tool.Call with { State = ToolState.Done, Summary = tool.Call.Summary ?? "Result unavailable" })
           : p).ToList();
   public static string? ArgsText(JsonNode? args)
   {
       // A string argument is parsed as JSON when parsing yields a node. For example, a string
       // holding {"path":"a.txt"} gives a.txt. The first listed key with text wins; otherwise a
       // non-empty object is shown as compact JSON, and an empty object or blank text gives null.
       JsonNode? node = args is JsonValue { } value && value.TryGetValue<string>(out var s) ? J.Parse(s) ?? args : args;
       if (node is JsonObject obj)
           foreach (var key in new[] { "command", "cmd", "path", "file_path", "query", "url", "pattern", "code" })
               if (J.Text(obj, key) is { } framed) return framed;
       return node is JsonObject o && o.Count == 0 ? null
           : node is JsonObject o2 ? o2.ToJsonString(new JsonSerializerOptions { WriteIndented = false })
           : J.AsString(node)?.Trim() is { Length: > 0 } s2 ? s2 : null;
   }
   /// <summary>
   /// A string argument is kept verbatim, and an empty string gives null; any other node is
   /// serialised.
   /// </summary>
   public static string? ArgsJson(JsonNode? args) => args switch
   {
       null => null,
       JsonValue v when v.TryGetValue<string>(out var s) => s.Length > 0 ? s : null,
       _ => args.ToJsonString()
   };
   /// <summary>
   /// Null or empty text gives null; anything longer than 65536 characters is cut to that length.
   /// </summary>
   public static string? Bounded(string? text) =>
       string.IsNullOrEmpty(text) ? null : text.Length <= 65536 ? text : text[..65536];
   public static string? Summary(string? result)
   {
       if (string.IsNullOrWhiteSpace(result)) return null;
       // A result that is not a JSON object uses its own text. An object prefers the error,
       // output, stdout, result and content fields in that order and falls back to the raw text.
       // In both cases the first line is taken with a limit of 120.
       if (J.Parse(result) is not JsonObject obj) return ToolCall.FirstLine(result, 120);
       var framed = J.Text(obj, "error") ?? J.Text(obj, "output") ?? J.Text(obj, "stdout")
           ?? J.Text(obj, "result") ?? J.Text(obj, "content") ?? result;
       return ToolCall.FirstLine(framed, 120);
   }
}
