namespace Taltedex.Core.Attachments;

/// <summary>
/// A file that is either chosen for sending or received with a message.
/// <c>UploadedPath</c> holds the path returned by a gateway upload while a
/// <c>Local</c> source is being promoted to <c>Gateway</c> on success.
/// </summary>
public sealed record MessageAttachment(
    AttachmentKind Kind,
    AttachmentSource Source,
    string Name,
    int? PixelWidth = null,
    int? PixelHeight = null,
    long? ByteSize = null,
    string? UploadedPath = null)
{
    public bool IsImage => Kind == AttachmentKind.Image;

    /// <summary>
    /// The path to use when embedding this attachment in an outgoing message:
    /// the gateway path of a <c>Gateway</c> source, or the path from a draft
    /// <c>Local</c> source's upload (the usable cache entry while sending).
    /// </summary>
    public string? GatewayPath => Source switch
    {
        AttachmentSource.Gateway g => g.Path,
        AttachmentSource.Local => UploadedPath,
        _ => null,
    };

    /// <summary>
    /// This attachment for the persisted/cached conversation: a <c>Local</c>
    /// source whose upload succeeded is promoted to a <c>Gateway</c> source so
    /// retries re-embed and history loads can warm the cache.
    /// </summary>
    public MessageAttachment? Cacheable
    {
        get
        {
            // Sources other than Local are already cacheable and are returned unchanged.
            if (Source is not AttachmentSource.Local)
            {
                return this;
            }

            // A Local source with no upload yet yields null, so it is left out of the cached copy.
            // On promotion, UploadedPath is cleared because the Gateway path now holds it.
            return UploadedPath is { } path
                ? this with { Source = new AttachmentSource.Gateway(path), UploadedPath = null }
                : null;
        }
    }

    /// <summary>
    /// Folder and Link get fixed labels; other kinds are described from name and a possibly null
    /// byte size.
    /// </summary>
    public string Detail => Kind switch
    {
        AttachmentKind.Folder => "Folder",
        AttachmentKind.Link => "Link",
        _ => MediaKinds.Detail(Name, ByteSize),
    };

    /// <summary>
    /// Image and Folder come from Kind; only other kinds are classified from the file name.
    /// </summary>
    public MediaKind MediaKind => Kind switch
    {
        AttachmentKind.Image => MediaKind.Image,
        AttachmentKind.Folder => MediaKind.Folder,
        _ => MediaKinds.Kind(Name),
    };
}
