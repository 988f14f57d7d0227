namespace Taltedex.Core.Tasks;

/// <summary>
/// Where a goal stands against its due: on pace, a positive lead, or a
///  shortfall measured in days (behind) or overshoot (late).
/// </summary>
public abstract record GoalPace
{
    protected GoalPace() { }

    /// <summary>
    /// Period sentences: days up to a week, then whole weeks; singular day.
    /// </summary>
    public string Words => this switch
    {
        OnPace => "on pace",
        Ahead => "ahead",
        Behind { Days: var days } =>
            days switch
            {
                < 7 => days == 1 ? "1 day behind" : $"{days} days behind",
                < 14 => "a week behind",
                var d => $"{d / 7} weeks behind",
            },
        Late { Days: var days } => days == 1 ? "1 day late" : $"{days} days late",
        _ => "",
    };

    /// <summary>
    /// OnPace and Ahead share the Good tone; only Behind and Late stand out.
    /// </summary>
    public GoalPaceTone Tone => this switch
    {
        Behind => GoalPaceTone.Behind,
        Late => GoalPaceTone.Late,
        _ => GoalPaceTone.Good,
    };

    /// <summary>
    /// Words rounds Behind weeks down: 7 to 13 days read "a week behind", 20 reads "2 weeks
    /// behind"; Late always stays in days.
    /// </summary>
    public sealed record OnPace : GoalPace;
    public sealed record Ahead : GoalPace;
    /// <param name="Days">how far short of where the pace says she should be</param>
    public sealed record Behind(int Days) : GoalPace;
    /// <param name="Days">overshoot past the due date</param>
    public sealed record Late(int Days) : GoalPace;
}
