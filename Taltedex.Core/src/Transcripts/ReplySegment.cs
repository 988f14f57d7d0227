namespace Taltedex.Core.Transcripts
{
    /// <summary>
    /// Base of the parts a reply body is split into.
    /// </summary>
    public abstract record ReplySegment
    {
    }
}
