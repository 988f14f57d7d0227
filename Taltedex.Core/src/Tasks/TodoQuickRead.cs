/*
 * Carries the fields parsed from a quick-add draft. It starts with an empty title and no tags, and
 * HasParsedDetails reports whether any due date, repeat rule, tag or priority was captured.
 */
namespace Taltedex.Core.Tasks;

/// <summary>
///     The shared todo quick-read shape a quick-add draft is parsed into: the title plus any captured due
///     date, repeat rule, tags and priority.
/// </summary>
public sealed record TodoQuickRead
{
    /// <summary>
    /// Gives non-null defaults, so HasParsedDetails can read Tags.Count on a default instance
    /// without failing.
    /// </summary>
    public TodoQuickRead()
    {
        // An empty title is allowed, and Title alone never makes HasParsedDetails true. HasTime
        // and DateWords do not count toward it either.
        Title = "";
        Tags = [];
    }

    /// <summary>Whether any point-of-capture decoration applies: a due date, a repeat rule, tags or a
    ///     priority.</summary>
    public bool HasParsedDetails => Due.HasValue || RepeatRule is not null || Tags.Count > 0 || Priority.HasValue;

    /// <summary>The capture title as the user wrote it.</summary>
    public string Title { get; init; }

    /// <summary>Resolved due instant.</summary>
    public DateTimeOffset? Due { get; init; }

    /// <summary>Whether `Due` carries a captured time of day.</summary>
    public bool HasTime { get; init; }

    /// <summary>The repeat span as a bare unit (`day`/`week`/`month`/`year`), or null for a one-shot.</summary>
    public string? RepeatRule { get; init; }

    /// <summary>Captured topic tags, in note order.</summary>
    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>Captured priority.</summary>
    public int? Priority { get; init; }

    /// <summary>The verbatim date words the parser consumed.</summary>
    public string? DateWords { get; init; }
}
