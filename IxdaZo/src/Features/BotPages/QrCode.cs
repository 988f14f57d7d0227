using Net.Codecrete.QrCodeGenerator;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// A QR code's square of modules, for drawing. The encoding is Net.Codecrete.QrCodeGenerator's, at
/// the medium error-correction level.
/// </summary>
internal sealed class QrCode
{
    readonly Net.Codecrete.QrCodeGenerator.QrCode _code;

    QrCode(Net.Codecrete.QrCodeGenerator.QrCode code) => _code = code;

    /// <summary>The code for <paramref name="text"/>; null when the text is too long for any QR code.</summary>
    public static QrCode? Encode(string text)
    {
        try { return new QrCode(Net.Codecrete.QrCodeGenerator.QrCode.EncodeText(text, Net.Codecrete.QrCodeGenerator.QrCode.Ecc.Medium)); }
        catch (DataTooLongException) { return null; }
    }

    /// <summary>Modules per side, without the quiet zone.</summary>
    public int Size => _code.Size;

    /// <summary>Whether the module at column <paramref name="x"/>, row <paramref name="y"/> is dark.</summary>
    public bool this[int x, int y] => _code.GetModule(x, y);
}
