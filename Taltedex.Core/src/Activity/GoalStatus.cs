namespace Taltedex.Core.Activity;

/// <summary>A goal's state as the gateway stores it ("active", "paused", "done").</summary>
public enum GoalStatus
{
    Active,
    Paused,
    Done
}

/// <summary>The judge's last word on a goal turn.</summary>
public enum GoalVerdict
{
    Continue,
    Wait,
    Blocked,
    Skipped,
    Done
}

/// <summary>The colour a goal chip takes; see ControlRules.Tone.</summary>
public enum GoalTone
{
    Active,
    Waiting,
    Blocked,
    Done
}
