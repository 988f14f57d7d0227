namespace Taltedex.Core.Transcripts;

/// <summary>
/// One author's emoji on a message. <see cref="At"/> is in unix seconds, null when unknown.
/// </summary>
public sealed record MessageReaction(string Emoji, string Author, double? At)
{
    /// <summary>Reactions this app's user made are authored "user".</summary>
    public bool IsMine => Author == "user";
}
