namespace Taltedex.Core.Attachments;

/// <summary>Where a draft attachment's upload stands.</summary>
public abstract record UploadState
{
    /// <summary>Queued, or deferred until a send asks for it.</summary>
    public sealed record Waiting : UploadState;

    /// <summary>Being copied or normalised on this PC; the fraction when it is known.</summary>
    public sealed record Preparing(double? Fraction) : UploadState;

    public sealed record Uploading(long Sent, long Total) : UploadState;

    /// <summary>On the gateway at <paramref name="Path"/>, inside its staging <paramref name="Folder"/>.</summary>
    public sealed record Uploaded(string Path, string Folder) : UploadState;

    public sealed record Failed(string Reason, bool Retryable) : UploadState;

    /// <summary>Ready to upload.</summary>
    public static readonly UploadState Ready = new Waiting();
}
