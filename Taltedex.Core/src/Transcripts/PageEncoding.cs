using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;

namespace Taltedex.Core.Transcripts;

/// Resolves encoding for a page before it is
/// drawn.
public static partial class PageEncoding
{
  /// <summary>
  /// Writes no byte mark and throws on invalid bytes instead of substituting.
  /// </summary>
  private static readonly System
    .Text.UTF8Encoding
    Strict =
    new(
      false,
      true);

  private static readonly byte[]
    Bom = [
      0xEF,
      0xBB,
      0xBF
    ];

  private static readonly byte[]
    Utf16Be = [
      0xFE,
      0xFF
    ];

  private static readonly byte[]
    Utf16Le = [
      0xFF,
      0xFE
    ];

  /// Whether the drawing surface would misread
  /// these bytes as Latin-1 — bytes above 0x7F,
  /// not BOM, not UTF-16, no charset or encoding
  /// declaration, strictly valid UTF-8.
  public static bool NeedsUtf8(
    ReadOnlySpan<byte> data)
  {
    // Pure ASCII reads the same under Latin-1, so it needs no change.
    if (!data.ContainsAnyInRange(
      (byte)0x80,
      (byte)0xFF))
      return false;
    if (
      data.StartsWith(Bom) ||
      data.StartsWith(
        Utf16Be) ||
      data.StartsWith(Utf16Le)
    )
      return false;
    // Only the first 1024 bytes are searched. Lowercasing lets "Charset" and "ENCODING=" match,
    // and any mention of them, even in text, counts as declared.
    string head =
      Encoding.UTF8.GetString(
        data[..Math.Min(
          1024,
          data.Length)])
      .ToLowerInvariant();
    if (head.Contains(
          "charset") ||
        head.Contains("encoding="))
      return false;
    try {
      // Throws DecoderFallbackException on any invalid sequence anywhere in the data.
      Strict.GetCharCount(data);
      return true;
    } catch (
      DecoderFallbackException
    ) {
      return false;
    }
  }

  /// <summary>The page's bytes when it needs to be drawn as UTF-8 (see <see cref="NeedsUtf8"/>),
  /// otherwise, or when it can't be read, null.</summary>
  private static byte[]? Utf8Undeclared(string file)
  {
    try {
      byte[] data = File.ReadAllBytes(file);
      return NeedsUtf8(data) ? data : null;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      return null;
    }
  }

  /// The name a page is drawn under. A page held
  /// without a declared encoding is laid
  /// beside itself under a .utf8 name with a byte
  /// mark; the original is left as found.
  public static string DrawableFile(
    string file)
  {
    byte[]?
      data =
        Utf8Undeclared(
          file);
    if (data is null)
      return
        file;
    // "/a/report.html" becomes "/a/report.utf8.html". With no directory the name stands alone.
    var sibling =
      Path.Combine(
        Path.GetDirectoryName(
          file) ??
          "",
        Path.GetFileNameWithoutExtension(
            file)
          + ".utf8"
          + Path.GetExtension(
            file));
    // File.Create overwrites a sibling already there.
    try {
      using FileStream
        fs =
        File.Create(
          sibling);
      fs.Write(Bom);
      fs.Write(data);
      return sibling;
    } catch (
      Exception e
    ) when (
      e is
          IOException or
          UnauthorizedAccessException
    ) {
      // If the sibling cannot be written, the page is drawn from the file as given.
      return file;
    }
  }
}
