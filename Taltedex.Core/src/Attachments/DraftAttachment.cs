namespace Taltedex.Core.Attachments;

/// <summary>
/// One attachment in a chat's draft: the local copy it sends from, what it is, and where its
/// upload stands.
/// </summary>
public sealed record DraftAttachment(
    string Id,
    DraftKind Kind,
    string Name,
    string LocalFile,
    long ByteSize,
    int? PixelWidth,
    int? PixelHeight,
    UploadState Upload,
    string? RefText)
{
    /// <summary>Files larger than this upload only when a send asks for them.</summary>
    public const long DeferredUploadBytes = 25L * 1024 * 1024;

    public bool IsLink => Kind == DraftKind.Link;

    /// <summary>True while it is being copied or normalised on this PC.</summary>
    public bool IsPreparing => Upload is UploadState.Preparing;

    /// <summary>The failed upload, or null.</summary>
    public UploadState.Failed? Failure => Upload as UploadState.Failed;

    /// <summary>Whether trying the upload again can help.</summary>
    public bool OffersRetry => Failure?.Retryable == true;

    /// <summary>
    /// A large file waits for its message to be sent before it uploads, so a tile removed again
    /// costs no transfer.
    /// </summary>
    public bool DefersUpload => Kind == DraftKind.File && ByteSize > DeferredUploadBytes;

    /// <summary>Where the gateway holds the upload, once it has it.</summary>
    public string? GatewayPath => (Upload as UploadState.Uploaded)?.Path;

    /// <summary>The gateway folder the upload was staged in, once it has it.</summary>
    public string? StagingFolder => (Upload as UploadState.Uploaded)?.Folder;
}
