using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Shell;

/// <summary>
/// The native Groups–activity assertions: the ⋯ menu in its place order, the activity
/// rows with and without a time, and the membership line. Each returns null when the
/// state is right, else the words describing what is wrong.
/// </summary>
public static class GroupActivityWalkProof
{
    public const string LaunchKey = "id:rfixture-launch";
    public const string QuietKey = "id:rfixture-quiet";
    public const string QuietTitle = "Quiet Room";
    public const string QuietMembers = "Ivy, Research";
    public const string Line = "Who has the launch checklist?";

    public static string Menu(IReadOnlyList<string> ids)
    {
        // Each wanted id is located by its first occurrence. Other items may sit between them.
        var order = new[] { "room.more.find", "room.more.info", "room.more.activity", "room.more.delete" }
            .Select(w => ids.ToList().IndexOf(w)).ToList();
        if (order.Any(i => i < 0))
            return "the room's ⋯ has " + string.Join(", ", ids);
        // The positions must ascend. For example, positions 0, 2, 1, 3 fail.
        return order.SequenceEqual(order.Order()) ? null : "the room's ⋯ is in the order " + string.Join(", ", ids);
    }

    /// <summary>The sheet after a round: titled Activity, with rows, your send as the last
    /// row and not the first, and every row timed.</summary>
    public static string Activity(string title, IReadOnlyList<(string Action, string Relative)> rows, bool emptyShown)
    {
        if (title != "Activity") return "the sheet is titled " + title;
        if (emptyShown || rows.Count == 0) return "Activity shows no rows after a round";
        // The rows run newest first, so the last row is the oldest and must be your send.
        if (rows[^1].Action != "You sent a message") return $"the oldest row reads \"{rows[^1].Action}\", not your send";
        // A single-row sheet also fails here, since its only row is the send.
        if (rows[0].Action == "You sent a message") return "the rows are oldest first";
        // A default tuple has a null Action, so null means every row has a time.
        var untimed = rows.FirstOrDefault(r => r.Relative.Length == 0).Action;
        return untimed != null ? $"\"{untimed}\" has no time" : null;
    }

    /// <summary>An empty room's sheet: titled Activity, no rows, and the empty text.</summary>
    public static string EmptyActivity(string title, IReadOnlyList<(string Action, string Relative)> rows, string emptyText)
    {
        if (title != "Activity") return "the sheet is titled " + title;
        // Any row fails, even when the empty text is right.
        if (rows.Count > 0) return $"an empty room's Activity shows {rows.Count} rows";
        return emptyText == "No activity in this turn yet." ? null : "the empty Activity reads \"" + emptyText + "\"";
    }

    /// <summary>The fixture's second room — its title, members, and quiet hint.</summary>
    public static string EmptyRoom(bool shown, string name, string members, string hint)
    {
        if (!shown) return "the empty room isn't showing";
        // Checks run in order, and only the first mismatch is reported.
        if (name != QuietTitle) return "the empty room is named " + name;
        if (members != QuietMembers) return "the empty room lists \"" + members + "\"";
        return hint == "Everyone here sees what you send. Type @ to ask one bot."
            ? null
            : "the empty room's hint reads \"" + hint + "\"";
    }

    /// <summary>The turn-header motion: three dots, a wave running on each while motion
    /// is on, none of them while off, and the phase advancing.</summary>
    public static string DotsMoving(
        bool animationsEnabled, IReadOnlyList<bool> running, IReadOnlyList<double> before, IReadOnlyList<double> after)
    {
        // Exactly three dots are required before motion is judged.
        if (running.Count != 3) return $"the typing row has {running.Count} dots";
        // With animations off, the sheet passes only if no dot runs. Phases are not compared.
        if (!TypingDots.Animates(animationsEnabled))
            return running.Any(r => r) ? "the dots move with animations off" : null;
        if (running.Any(r => !r)) return "a typing dot's wave isn't running";
        // Each dot's phase must move by at least 1e-6 between the two samples, and both samples
        // must cover the same dots.
        if (before.Count != after.Count || before.Zip(after).Any(p => Math.Abs(p.First - p.Second) < 1e-6))
            return "a typing dot's wave stood still";
        return null;
    }
}
