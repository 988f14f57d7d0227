/*
 * Turns JSON control payloads into typed goal records and derives the text shown for a goal.
 * ParseSnapshot hands its goal object to ParseGoal, which calls ParseContract, ParseGate,
 * ParseVerdict and ParseWaitBarrier in turn. In every parser that checks key sets, one unknown
 * key, missing required key or wrongly typed value rejects the whole result as null. Tone,
 * ChipWords and Reason read a parsed GoalSnapshot with one shared precedence: a blocked verdict
 * outranks a wait barrier, which outranks the status. Nothing is stored between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;
using Json = Taltedex.Core.Activity.ActivityJson;

namespace Taltedex.Core.Activity;

/// <summary>
/// Pure protocol rules for goals, waits, and bridge actions.
/// </summary>
public static class ControlRules
{
    /// <summary>
    /// Passes only when every required key is present and every present key is required or
    /// optional. Keys compare ordinally, so "Title" counts as unknown. A key holding JSON null
    /// still counts as present. Example: required ["a"] with {"a":1,"b":2} fails because "b" is not
    /// allowed.
    /// </summary>
    private static bool Exact(JsonObject o, string[] required, string[]? optional = null)
    {
        var allowed = new HashSet<string>(required.Concat(optional ?? []), StringComparer.Ordinal);
        return required.All(o.ContainsKey) &&
               o.Select(kv => kv.Key).All(allowed.Contains);
    }

    /// <summary>
    /// Gives (true, null) when the key is absent or JSON null. Gives (false, null) when the key
    /// holds something StrOrNull cannot read as a string, so the caller can reject the whole
    /// object.
    /// </summary>
    private static (bool Valid, string? Value) OptionalString(JsonObject o,string key)
    {
        if(o[key]==null)return(true,null);
        var s=Json.StrOrNull(o[key]);
        return s==null?(false,null):(true,s);
    }
    /// <summary>
    /// Works the same way as OptionalString, but reads the value through Json.Num.
    /// </summary>
    private static (bool Valid, double? Value) OptionalNumber(JsonObject o,string key)
    {
        if(o[key]==null)return(true,null);
        var n=Json.Num(o[key]);
        return n is{}v?(true,v):(false,null);
    }

    /// <summary>
    /// All five keys must be present, although goal, loop and heartbeat may be JSON null. Revision
    /// must read as a string and updated_at as a number.
    /// </summary>
    public static ControlSnapshot? ParseSnapshot(JsonNode? value)
    {
        if(value is not JsonObject o
           || !Exact(o,["goal","loop","heartbeat","revision","updated_at"],null)
           || Json.StrOrNull(o["revision"])is not{} rev
           || Json.Num(o["updated_at"])is not{} updated)return null;
        GoalSnapshot? goal=null;
        // A null goal leaves Goal unset. A goal that is present but fails ParseGoal rejects the
        // entire snapshot.
        if(o["goal"]!=null)
        {
            var parsedGoal=ParseGoal(o["goal"]);
            if(parsedGoal==null)return null;
            goal=parsedGoal;
        }
        var loop=o["loop"];var heartbeat=o["heartbeat"];
        if(loop!=null&&loop is not JsonObject)return null;
        if(heartbeat!=null&&heartbeat is not JsonObject)return null;
        // Loop and heartbeat are only checked to be objects. Their contents are deep-cloned, so
        // the snapshot holds its own nodes rather than the caller's tree.
        return new ControlSnapshot(goal,loop?.DeepClone(),heartbeat?.DeepClone(),rev,updated);
    }

    public static GoalSnapshot? ParseGoal(JsonNode? value)
    {
        string[] required={"title","status","turns_used","max_turns","contract","subgoals","gates"};
        string[] optional={"created_at","updated_at","paused_reason","last_verdict","last_reason","wait_barrier"};
        if(value is not JsonObject o||!Exact(o,required,optional)
           || Json.StrOrNull(o["title"])is not{}title
           || ParseGoalStatus(Json.StrOrNull(o["status"]))is not{}status
           || Json.Int(o["turns_used"])is not{}turns
           || Json.Int(o["max_turns"])is not{}maxTurns
           || o["subgoals"]is not JsonArray subgoals
           || o["gates"]is not JsonArray gates
           || ParseContract(o["contract"])is not{}contract)return null;
        // These optional fields may be absent or null, but a value of the wrong type still rejects
        // the goal.
        var pausedReason=OptionalString(o,"paused_reason");
        var lastReason=OptionalString(o,"last_reason");
        var createdAt=OptionalNumber(o,"created_at");
        var updatedAt=OptionalNumber(o,"updated_at");
        var verdictText=OptionalString(o,"last_verdict");
        if(!pausedReason.Valid||!lastReason.Valid||!createdAt.Valid
           ||!updatedAt.Valid||!verdictText.Valid)return null;
        var subgoalList=new List<string>();
        // A single non-string subgoal or invalid gate rejects the whole goal, not just that item.
        foreach(var item in subgoals)
            if(Json.StrOrNull(item)is not{}s)return null;
            else subgoalList.Add(s);
        var gateList=new List<GoalGate>();
        foreach(var item in gates)
            if(ParseGate(item)is not{}g)return null;
            else gateList.Add(g);
        GoalVerdict? verdict=null;
        // The text must name a known verdict; unrecognised text such as "maybe" rejects the goal.
        if(verdictText.Value is{}verdictName)
        {
            if(ParseVerdict(verdictName)is not{}v)return null;
            verdict=v;
        }
        WaitBarrier? barrier=null;
        if(o["wait_barrier"] is {} barrierNode)
        {
            if(ParseWaitBarrier(barrierNode) is not {} parsedBarrier)return null;
            barrier=parsedBarrier;
        }
        return new GoalSnapshot{
            Title=title,Status=status,TurnsUsed=turns,MaxTurns=maxTurns,
            Contract=contract,Subgoals=new ValueList<string>(subgoalList),
            Gates=new ValueList<GoalGate>(gateList),CreatedAt=createdAt.Value,
            UpdatedAt=updatedAt.Value,PausedReason=pausedReason.Value,
            LastVerdict=verdict,LastReason=lastReason.Value,WaitBarrier=barrier
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Active" yields null, which ParseGoal treats as
    /// invalid.
    /// </summary>
    public static GoalStatus? ParseGoalStatus(string? raw)=>raw switch{"active"=>GoalStatus.Active,"paused"=>GoalStatus.Paused,"done"=>GoalStatus.Done,_=>null};
    public static GoalVerdict? ParseVerdict(string? raw)=>raw switch{"blocked"=>GoalVerdict.Blocked,"continue"=>GoalVerdict.Continue,"done"=>GoalVerdict.Done,"skipped"=>GoalVerdict.Skipped,"wait"=>GoalVerdict.Wait,_=>null};

    public static GoalContract? ParseContract(JsonNode? value)
    {
        // The array order fixes the positional constructor arguments v[0]..v[4]. Reordering it
        // moves text into the wrong contract field.
        string[] fields={"outcome","verification","constraints","boundaries","stop_when"};
        if(value is not JsonObject o||!Exact(o,fields,null))return null;
        var v=new List<string>();
        foreach(var field in fields)
            if(Json.StrOrNull(o[field])is not{}text)return null;
            else v.Add(text);
        return new GoalContract(v[0],v[1],v[2],v[3],v[4]);
    }

    public static GoalGate? ParseGate(JsonNode? value)
    {
        if(value is not JsonObject o||!Exact(o,["command","timeout_seconds","max_retries","attempts","last_exit_code"],null)
           || Json.StrOrNull(o["command"])is not{}command
           || Json.Int(o["timeout_seconds"])is not{}timeout
           || Json.Int(o["max_retries"])is not{}retries
           || Json.Int(o["attempts"])is not{}attempts)return null;
        int? last=null;
        // The key must exist but may be null, meaning no exit code yet. DetailSections shows such
        // a gate as "Pending".
        if(o["last_exit_code"]!=null)
        {
            if(Json.Int(o["last_exit_code"])is not{}code)return null;
            last=code;
        }
        return new GoalGate(command,timeout,retries,attempts,last);
    }

    public static WaitBarrier? ParseWaitBarrier(JsonNode? value)
    {
        // The type is read before the key check so that each kind can enforce its own key set. A
        // session target must be a string, a pid target an integer, and any other type returns
        // null.
        if(value is not JsonObject o
           || Json.StrOrNull(o["type"])is not{}kind)return null;
        switch(kind)
        {
        case "until":
            if(!Exact(o,["type","until_at","reason"],null)
               || Json.Num(o["until_at"])is not{}at
               || Json.StrOrNull(o["reason"])is not{}untilReason)return null;
            return new WaitUntil(at,untilReason);
        case "session":
            if(!Exact(o,["type","target","reason"],null)
               || Json.StrOrNull(o["target"])is not{}t
               || Json.StrOrNull(o["reason"])is not{}sessionReason)return null;
            return new WaitSession(t,sessionReason);
        case "pid":
            if(!Exact(o,["type","target","reason"],null)
               || Json.Int(o["target"])is not{}pid
               || Json.StrOrNull(o["reason"])is not{}pidReason)return null;
            return new WaitPid(pid,pidReason);
        default:
            return null;
        }
    }

    /// <summary>
    /// Unlike the parsers above, nothing here is rejected: each of the five fields is read
    /// independently of the others.
    /// </summary>
    public static ControlDispatch ParseDispatch(JsonNode? value)
    {
        return new ControlDispatch(
            Json.StrOrNull(J.Get(value,"type")),
            Json.StrOrNull(J.Get(value,"output")),
            Json.StrOrNull(J.Get(value,"notice")),
            Json.StrOrNull(J.Get(value,"message")),
            Json.StrOrNull(J.Get(value,"display")));
    }

    /// <summary>
    /// A blocked verdict wins even over Done status. Example: status Done with LastVerdict Blocked
    /// gives Blocked, and Paused with no barrier gives Waiting.
    /// </summary>
    public static GoalTone Tone(GoalSnapshot goal)
    {
        if(goal.LastVerdict==GoalVerdict.Blocked)return GoalTone.Blocked;
        if(goal.WaitBarrier!=null)return GoalTone.Waiting;
        return goal.Status switch{
            GoalStatus.Paused=>GoalTone.Waiting,
            GoalStatus.Done=>GoalTone.Done,
            _=>GoalTone.Active
        };
    }

    public static string ChipWords(GoalSnapshot goal)
    {
        var countWords = goal.LastVerdict==GoalVerdict.Blocked
            ? "Goal blocked"
            : goal.WaitBarrier!=null ? "Goal waiting"
            : goal.Status==GoalStatus.Paused ? "Goal paused"
            : goal.Status==GoalStatus.Done ? "Goal done"
            : "Goal active";
        // Examples: Done after 1 turn gives " · 1 turn", and Done ignores MaxTurns. Active at 3 of
        // 10 gives " · Turn 3/10". MaxTurns 0 with 0 turns adds nothing, leaving plain "Goal
        // active".
        var tally = goal.Status==GoalStatus.Done
            ? $" · {goal.TurnsUsed} turn{(goal.TurnsUsed==1?"":"s")}"
            : goal.MaxTurns > 0 ? $" · Turn {goal.TurnsUsed}/{goal.MaxTurns}"
            : goal.TurnsUsed > 0 ? $" · Turn {goal.TurnsUsed}" : "";
        return countWords+tally;
    }

    public static string? Reason(GoalSnapshot goal)
    {
        // A barrier's reason outranks the paused and last reasons. Empty strings at each level
        // fall through to the next.
        if(goal.WaitBarrier is {} barrier)
            return barrier.Reason.Length > 0 ? "Wait condition: "+barrier.Reason : "Wait condition";
        if(!string.IsNullOrEmpty(goal.PausedReason))return goal.PausedReason;
        if(!string.IsNullOrEmpty(goal.LastReason))return goal.LastReason;
        return null;
    }

    /// <summary>
    /// DetailSections always adds an Objective, but a title alone does not count as having details.
    /// </summary>
    public static bool HasDetails(GoalSnapshot goal) =>
        !goal.Contract.IsEmpty || goal.WaitBarrier != null || goal.Gates.Count > 0;

    public static List<GoalDetailSection> DetailSections(
        GoalSnapshot goal, Func<double,string> formatDate)
    {
        var sections=new List<GoalDetailSection>{
            new("Objective",goal.Title,false)
        };
        var contract=goal.Contract;
        // Contract fields with empty text are skipped. The rest appear in this fixed order.
        foreach(var(title,text) in new[]{("Outcome",contract.Outcome),
                                        ("Verification",contract.Verification),
                                        ("Constraints",contract.Constraints),
                                        ("Boundaries",contract.Boundaries),
                                        ("Stop when",contract.StopWhen)})
            if(text.Length>0)sections.Add(new GoalDetailSection(title,text,false));
        if(goal.WaitBarrier is {} barrier)
        {
            // An unrecognised barrier subtype produces empty text, so only its reason, if any,
            // follows the newline.
            var text = barrier switch
            {
                WaitUntil u=>"Waiting until "+formatDate(u.At),
                WaitSession s=>"Waiting on session "+s.Target,
                WaitPid p=>$"Waiting on process {p.Target}",
                _=>""
            };
            if(barrier.Reason.Length>0)text+="\n"+barrier.Reason;
            sections.Add(new GoalDetailSection("Wait condition",text,false));
        }
        // Each gate becomes its own section, all titled "Quality gates". Example: attempts 1,
        // retries 3, timeout 60, no exit code gives "cmd\n1/3 attempts\n60s timeout\nPending".
        foreach(var gate in goal.Gates)
        {
            var lines=new List<string>{
                gate.Command,$"{gate.Attempts}/{gate.MaxRetries} attempts",
                $"{gate.TimeoutSeconds}s timeout",
                gate.LastExitCode is {} code? $"Exit code: {code}" : "Pending"
            };
            sections.Add(new GoalDetailSection("Quality gates",string.Join("\n",lines),true));
        }
        return sections;
    }

    public static string ActionFailure(string message)
    {
        var details=message.Trim();
        // The message is trimmed before it is measured. Past 240 by Json.Length, it keeps a
        // 239-long prefix plus "…", so a 300-long message ends at 240. A whitespace-only message
        // becomes "unknown error".
        var bounded=Json.Length(details)>240?Json.Prefix(details,239)+"…":details;
        return "Action failed: "+(bounded.Length==0?"unknown error":bounded);
    }
}
