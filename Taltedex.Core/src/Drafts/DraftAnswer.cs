namespace Taltedex.Core.Drafts;

/// <summary>
/// The user's answer to a draft card, as read from a
/// "[IxdaZo draft d-…: send]" or "[IxdaZo draft d-…: skip]" message.
/// </summary>
public abstract record DraftAnswer
{
    /// The user said do not send the marked message.
    public sealed record Skip : DraftAnswer;

    /// The user approved sending a marked message, possibly with edits.
    /// Null <see cref="Body"/> means "nothing spoken; send exactly the card
    /// text," which is what a blank draft field answers.
    public sealed record Send(string? Body) : DraftAnswer;
}

// DraftThreadMessage stands in CachedDrafts.cs; the identical repeat that stood here is left out (DraftAnswer.2.cs).
