namespace Taltedex.Core.Attachments;

/// <summary>
/// How a file is opened and drawn (<see cref="MediaKinds.Kind"/>): a picture, a recording, an
/// office document, another known type, a type nothing here knows, or a folder or link.
/// </summary>
public enum MediaKind
{
    Image,
    Audio,
    Office,
    Other,
    Unsupported,
    Folder,
    Link
}
