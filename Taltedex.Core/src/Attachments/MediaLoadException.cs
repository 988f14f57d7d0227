/*
 * Records a failed media load as one of six kinds and turns that kind into user-facing text.
 */
namespace Taltedex.Core.Attachments;

public sealed class MediaLoadException : Exception
{
    public enum Kinds
    {
        NotFound,
        Forbidden,
        TooLarge,
        Unreachable,
        NotImage,
        Unavailable,
    }

    public MediaLoadException(Kinds kind)
    {
        Kind = kind;
    }

    public Kinds Kind { get; }

    /// <summary>
    /// Message is computed from Kind on each read rather than passed to the base constructor, so it
    /// always matches FileMessage.
    /// </summary>
    public override string Message => FileMessage;

    /// <summary>
    /// Unreachable, NotImage and Unavailable all share the generic try-again text.
    /// </summary>
    public string FileMessage => Kind switch
    {
        Kinds.NotFound => "This file isn’t on your gateway anymore.",
        Kinds.Forbidden => "Your gateway keeps this file private.",
        Kinds.TooLarge => "This file is larger than 512 MB, the most IxdaZo can open.",
        _ => "Couldn’t reach your gateway. Try again.",
    };
}
