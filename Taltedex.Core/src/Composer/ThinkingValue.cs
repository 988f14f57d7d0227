namespace Taltedex.Core.Composer;

/// <summary>
/// What one thinking step says: the name the step is drawn under and what it
/// means. The name is null only for the "no thinking at all" stop, whose line
/// stands alone.
/// </summary>
public sealed record ThinkingValue(string? Name, string Line)
{
    /// <summary>
    /// The name with its line joined by a dot — the control's readable tip.
    /// </summary>
    public string Text => Name is null ? Line : $"{Name} · {Line}";

    /// <summary>
    /// What a person listening to the control hears: the name and the line
    /// joined by a comma, so a screen reader pauses between them.
    /// </summary>
    public string AccessibleValue => Name is null ? Line : $"{Name}, {Line}";
}
