using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Rpc;
using Taltedex.Core.Transcripts;
using Seat = Taltedex.Core.Groups.DeliveryMessages.Seat;
using J = Taltedex.Core.Activity.ActivityJson;

namespace Taltedex.Core.Activity;
using JNode=System.Text.Json.Nodes.JsonNode;

/// <summary>The live step line for each busy runtime.</summary>
public sealed class LiveSteps
{
    /// <summary>
    /// Keyed by session id. A key exists only while a step line shows, because Set removes it
    /// rather than storing null.
    /// </summary>
    readonly Dictionary<string,string> _byRuntime=new();

    public IReadOnlyDictionary<string,string> ByRuntime=>_byRuntime;

    /// <summary>Update one runtime from an event; true when changed.</summary>
    public bool Handle(RpcEvent e,IReadOnlyList<Seat>? roster=null)
    {
        var rt=e.SessionId;
        // Events without a session id never change state.
        if(string.IsNullOrEmpty(rt))return false;
        var p=e.Payload;
        switch(e.Type)
        {
        case "tool.start":
            // Silent tools and tool starts with a blank name leave the current line as it is.
            if(NonEmptyString(J.Get(p,"name"))is not{}name
               ||RunSummary.IsSilent(name)) return false;
            return Set(rt,Phrase(name,p,roster??Array.Empty<Seat>()));
        case "message.delta":
            // Returns true only if a step existed and was cleared. Once the first non-blank text
            // arrives, the line is cleared.
            if(_byRuntime.ContainsKey(rt)&&!IsBlank(J.Get(p,"text"))) return Set(rt,null);
            return false;
        case "message.start" or "message.complete" or "error"
          or "session.interrupt":
            return Set(rt,null);
        case "session.info":
            // Only an explicit JSON false clears the line. A missing or true running value changes
            // nothing.
            return J.Get(p,"running") is JsonValue running
                && running.GetValueKind()==System.Text.Json.JsonValueKind.False
                && Set(rt,null);
        default:
            return false;
        }
    }

    /// <summary>Drop a runtime’s step.</summary>
    public bool Clear(string runtime)=>Set(runtime,null);

    /// <summary>Forget every step.</summary>
    public void Reset()=>_byRuntime.Clear();

    /// <summary>The rendered line: the phrase sentence-cased, ellipsis-terminated.</summary>
    public static string Line(string phrase)=>phrase.Length switch
    {
        0=>"…",
        _=>phrase[..1].ToUpperInvariant()+phrase[1..]+"…"
    };

    /// <summary>The status phrase for a tool call; a message_agent call
    /// names its target by the roster name.</summary>
    public static string Phrase(string name,JNode? p,IReadOnlyList<Seat> roster)
    {
        // Arguments come from args, then arguments, then parsed args_text. If all are empty,
        // context becomes the only argument.
        var a=FirstNonEmptyObject(J.Get(p,"args"),J.Get(p,"arguments"));
        if(a.Count==0)a=ToolArgs.Parse(ToolNow.Str(J.Get(p,"args_text"))).ToDictionary(kv=>kv.Key,kv=>kv.Value);
        if(a.Count==0&&NonEmptyString(J.Get(p,"context"))is{}context)
            a["context"]=JsonValue.Create(context);

        // With an empty roster or no string target, message_agent falls back to the generic
        // phrase.
        if(name=="message_agent"&&roster.Count>0
           &&ToolNow.Str(a.GetValueOrDefault("target"))is{}target)
            return "messaging "+ToolNow.Short(SenderName(target,roster));
        return ToolNow.Phrase(name,a);
    }

    /// <summary>The roster name for a target path; otherwise the
    /// path's last segment.</summary>
    public static string SenderName(string target,IReadOnlyList<Seat> roster)
    {
        // Lookup order is profile, roster handle, then display name, all compared lowercased.
        // "taltedex" maps to the default profile. Example: "team/@Ops" looks up "ops". Without a
        // match, the untrimmed last segment is returned.
        var raw=target.Split('/').LastOrDefault()??target;
        var handle=raw.Trim(['@',' ']).ToLowerInvariant();
        var seat=roster.FirstOrDefault(s=>s.Profile.ToLowerInvariant()==handle)
            ??roster.FirstOrDefault(s=>RosterRules.Handle(s.Profile)==handle)
            ??roster.FirstOrDefault(s=>s.Name.Trim(' ').ToLowerInvariant()==handle)
            ?? (handle=="taltedex"?roster.FirstOrDefault(s=>s.Profile=="default"):null);
        return seat?.Name??raw;
    }

    bool Set(string runtime,string? words)
    {
        // Comparing first makes repeated identical events, and clearing an absent runtime, return
        // false.
        if(_byRuntime.GetValueOrDefault(runtime)==words)return false;
        if(words==null)_byRuntime.Remove(runtime);else _byRuntime[runtime]=words;
        return true;
    }

    static string? NonEmptyString(JNode? v)=>
        ToolNow.Str(v) is {} s && s.Trim().Length > 0 ? s : null;

    static Dictionary<string,JNode?> FirstNonEmptyObject(params JNode?[] values)
    {
        foreach(var candidate in values)
        {
            JsonObject? value=candidate as JsonObject;
            // A string that starts with '{' is parsed as an object. Empty or unparsable candidates
            // fall through to the next one.
            if(value==null&&ToolNow.Str(candidate) is {} raw)
            {
                var trimmed=raw.Trim();
                if(trimmed.StartsWith('{'))value=J.Parse(trimmed) as JsonObject;
            }
            if(value is {Count:>0}value_)
                return value_.ToDictionary(kv=>kv.Key,kv=>kv.Value);
        }
        return new();
    }

    /// <summary>
    /// An array is blank when no item carries non-blank text. Anything that is neither a string nor
    /// an array, including a missing value, counts as blank.
    /// </summary>
    static bool IsBlank(JNode? value)=>value switch
    {
        JsonValue{} v when v.GetValueKind()==System.Text.Json.JsonValueKind.String =>
            v.GetValue<string>().Trim().Length==0,
        JsonArray{} v => v.All(item=>(ToolNow.Str(item)??ToolNow.Str(J.Get(item,"text"))??ToolNow.Str(J.Get(item,"output_text"))??"").Trim().Length==0),
        _ => true
    };
}
