namespace Taltedex.Core.Attachments;

/// <summary>What a draft attachment is: a photo or picture, any other file, or a link.</summary>
public enum DraftKind
{
    File,
    Image,
    Link
}
