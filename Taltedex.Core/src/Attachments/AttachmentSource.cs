namespace Taltedex.Core.Attachments;

/// <summary>
/// Where an attachment's bytes/path live. The typed state machine:
/// <c>Local</c> → (upload succeeds) → <c>Gateway</c> (cacheable);
/// <c>Inline</c> for received inline images; <c>Remote</c> for received files
/// over the PC URL cap; <c>TooLarge</c> for received files with no URL.
/// </summary>
public abstract record AttachmentSource
{
    /// <summary>
    /// Local is the only source whose embed path comes from the attachment's UploadedPath instead
    /// of from the source itself.
    /// </summary>
    public sealed record Local(string DraftId, string LocalPath) : AttachmentSource;

    public sealed record Gateway(string Path) : AttachmentSource;

    public sealed record Remote(Uri Url) : AttachmentSource;

    public sealed record Inline(string MediaKey) : AttachmentSource;

    public sealed record TooLarge : AttachmentSource;
}
