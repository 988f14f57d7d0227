#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// What the server says about the TODO world.
/// 
/// <para><b>Rev.</b> The list's revision number. The client sends the number it has,
/// and the server either answers <c>unchanged</c> or sends everything.</para>
/// 
/// <para><b>Unchanged</b> means what it says — there is nothing new, take nothing,
/// reload nothing.</para>
/// </summary>
public sealed record TodoListAnswer(
    int Rev,
    IReadOnlyList<TodoTask>? Tasks,
    TodoSettings? Settings,
    IReadOnlyList<TodoUserSection>? Sections,
    bool Unchanged,
    bool Fields,
    bool Files,
    bool Lists)
{
    /// <summary>
    /// What else the answer carries besides the list itself.
    ///
    /// <para><b>Goals</b>: <c>null</c> means the answer held no goals at all; an empty
    /// list means there are none.</para>
    ///
    /// <para><b>Ideas</b> are only counted here. <see cref="Pages"/> says whether the
    /// server serves their page at all.</para>
    ///
    /// <para><b>Offers</b> are proposed tasks. <c>null</c> means the answer held
    /// none.</para>
    /// </summary>
    public IReadOnlyList<Goal>? Goals { get; init; }
    public bool Pages { get; init; }
    public int IdeasCount { get; init; }
    public IReadOnlyList<TodoOffer>? Offers { get; init; }
    public bool GoalBots { get; init; }

    /// <summary>
    /// Missing flags read as false, a missing rev as 0 and a negative ideas count as 0. An absent
    /// array stays null, while an empty one gives an empty list.
    /// </summary>
    public static TodoListAnswer From(JsonNode n)
    {
        long rev = J.Int(n, "rev") ?? 0;
        // Entries that read back as null are dropped, so the list can be shorter than the array.
        JsonArray? tasks = J.Arr(n, "tasks");
        // Settings count only when they are a JSON object; any other shape reads as absent.
        JsonObject? ob = J.Get(n, "settings") as JsonObject;
        JsonArray? sections = J.Arr(n, "sections");
        JsonArray? goals = J.Arr(n, "goals");
        // Unchanged is passed on as read; this record does not clear Tasks or the other parts when
        // it is set.
        return new TodoListAnswer(
            (int)rev,
            tasks == null ? null : [.. tasks.Select(TodoTask.From).OfType<TodoTask>()],
            ob == null ? null : TodoSettings.From(ob),
            sections == null ? null : [.. sections.Select(TodoUserSection.From).OfType<TodoUserSection>()],
            J.Bool(n, "unchanged") ?? false,
            J.Bool(n, "fields") ?? false,
            J.Bool(n, "files") ?? false,
            J.Bool(n, "lists") ?? false)
        {
            Goals = goals == null ? null : [.. goals.Select(Goal.From).OfType<Goal>()],
            Pages = J.Bool(n, "pages") ?? false,
            // `ideas_count` falls back to the old bare `ideas` number; `ideas_count` wins
            // when both are there.
            IdeasCount = (int)Math.Max(0, J.Int(n, "ideas_count") ?? J.Int(n, "ideas") ?? 0),
            Offers = J.Arr(n, "offers") is { } offers
                ? [.. offers.Select(TodoOffer.From).OfType<TodoOffer>()] : null,
            GoalBots = J.Bool(n, "goal_bots") ?? false,
        };
    }
}
