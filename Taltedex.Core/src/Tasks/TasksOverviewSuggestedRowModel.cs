/*
 * Maps the Suggested row's looking flag, on/off state and idea count to a fixed identifier, a
 * subtitle and a spoken label.
 */
namespace Taltedex.Core.Tasks;

/// <summary>
/// The Suggested row on the tasks overview — shows the on/off toggle state,
/// whether ideas are still being looked for, and the suggested-task count.
/// </summary>
public sealed record TasksOverviewSuggestedRowModel(int Count, bool IsOn, bool Looking = false)
{
    public string Identifier => "tasks.view.suggested";

    public string? Subtitle
    {
        get
        {
            // Looking is checked before IsOn, so a row that is off but still looking shows the
            // looking text; a row that is on has no subtitle.
            if (Looking) return "Looking for ideas…";
            if (!IsOn) return "Off";
            return null;
        }
    }

    public string Spoken
    {
        get
        {
            if (Looking)
                return "Suggested, looking for ideas";
            if (!IsOn)
                return "Suggested, off";
            // Reached only when on and not looking, so Count is spoken only then; a Count of 1
            // gives "Suggested, 1 idea".
            return $"Suggested, {Count} {(Count == 1 ? "idea" : "ideas")}";
        }
    }
}
