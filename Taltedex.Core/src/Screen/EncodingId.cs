namespace Taltedex.Core.Screen;

/// <summary>The pixel encodings this viewer decodes, by their number on the wire.</summary>
public enum EncodingId
{
    Raw = 0,
    CopyRect = 1,
    Tight = 7,
}
