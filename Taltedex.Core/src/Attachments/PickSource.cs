namespace Taltedex.Core.Attachments;

/// <summary>Where a picked item came from.</summary>
public enum PickSource
{
    Files,
    Photos,
    Camera,
    Capture,
    Clipboard,
    Picker,
    FilePicker
}
