namespace Taltedex.Core.Attachments;

/// <summary>What a message's attachment is. Stored by name (AttachmentCodec), so members keep their names.</summary>
public enum AttachmentKind
{
    File,
    Image,
    Folder,
    Link
}
