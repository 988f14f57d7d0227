using System.Collections.Generic;

namespace Taltedex.Core.Chat;

/// <summary>An off-screen assistant reply to surface as a non-focused-chat notification.</summary>
public readonly record struct OffScreenReply(string Profile, string StoredId, string Text);

/// <summary>Failure / stop detail to stamp on a turn's banner, keyed on the owning
/// <b>Profile</b> name.</summary>
/// <param name="Reason"><c>"stopped"</c> for a user-initiated stop; anything else a failure
/// reason. Null when unset.</param>
public readonly record struct TurnOutcome(string Profile, bool Failed, string Message = null, string Reason = null);

/// <summary>A step ended for this profile.</summary>
public readonly record struct StepEnd(string Profile, string StoredId);

/// <summary>
/// The dependency-neutral turn-row change a UI bridge applies to its presentation layer as
/// one unit. <see cref="Profiles"/> and <see cref="Ended"/> carry the row changes;
/// <see cref="Replies"/> carries any off-screen assistant reply notifications;
/// <see cref="Outcomes"/> any turn failure/stop details; <see cref="StepEnds"/> any
/// step-crossing to invalidate against.
/// </summary>
public readonly record struct TurnRowsChange(
    IReadOnlyList<string> Profiles,
    IReadOnlyList<string> Ended,
    IReadOnlyList<OffScreenReply> Replies = null,
    IReadOnlyList<TurnOutcome> Outcomes = null,
    IReadOnlyList<StepEnd> StepEnds = null,
    bool Steps = false)
{
    /// <summary>
    /// Profiles and Ended get empty lists while the other lists stay null; OnlySteps counts a null
    /// list as zero, so both forms read as empty and IsEmpty is true here. The getter builds a new
    /// value on each access. Record equality compares these lists by reference, not by contents, so
    /// test a change with IsEmpty rather than comparing it to None.
    /// </summary>
    public static TurnRowsChange None
        => new([], [], null, null, null, false);

    /// <summary>True when this change would move no rows, no banner cache, no indicator,
    /// and no check-offs. Contained step-crossings (<b>Steps</b>, <b>Replies</b>,
    /// <b>Outcomes</b>, <b>StepEnds</b>) count as work in flight, so a finishing turn with
    /// banner data, a reply, an outcome, or a step-crossing is never considered empty.</summary>
    public bool IsEmpty => !Steps && OnlySteps;

    /// <summary>True when nothing beyond the <b>Steps</b> flag is carried — no row changes
    /// (<b>Profiles</b>/<b>Ended</b>), no <b>Replies</b>, no <b>Outcomes</b> and no
    /// <b>StepEnds</b>.</summary>
    public bool OnlySteps
        => (Profiles?.Count ?? 0) == 0
        && (Ended?.Count ?? 0) == 0
        && (Replies?.Count ?? 0) == 0
        && (Outcomes?.Count ?? 0) == 0
        && (StepEnds?.Count ?? 0) == 0;
}
