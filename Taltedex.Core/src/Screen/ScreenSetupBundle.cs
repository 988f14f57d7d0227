using System.IO;
using System.Security.Cryptography;

namespace Taltedex.Core.Screen;

/// <summary>The bundled screen-setup source, made concrete: the exact payload
/// IxdaZo attaches, verified against its built-in SHA-256.</summary>
public sealed record ScreenSetupBundle(string File, string DataUrl, string Sha256, string HelperApp)
{
    /// <summary>The attachment name the sent copy must carry.</summary>
    public const string Filename = "ixdazo-screen-setup.zip";
    public const string Resource = "IxdaZoScreenSetup";
    /// <summary>The exact payload size the installer ships.</summary>
    public const int ByteCount = 550200;
    /// <summary>The installer's expected SHA-256.</summary>
    public const string ExpectedSha256 = "71ff241d0a3e803b8a457a9df5f91c14df48c1f227893d785974837af0c8de09";
    /// <summary>The signed helper inside the bundle.</summary>
    public const string HelperAppPath = "ixdazo-screen-setup/IxdaZo Screen.app";

    /// <summary>
    /// The hex is lowercase so the case-sensitive comparison with ExpectedSha256 can succeed.
    /// </summary>
    public static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <returns>The bundle, whose DataUrl is ready to attach; always verified.</returns>
    public static ScreenSetupBundle Verified(byte[]? data)
    {
        // The cheap size check runs before hashing. A null input and a wrong length both raise the
        // same Installer error with no text, so the user sees the generic receive message.
        if (data is null || data.Length != ByteCount)
            throw new ScreenSetupError(ScreenSetupFailure.Installer, null);
        string sha = Hex(data);
        if (sha != ExpectedSha256)
            throw new ScreenSetupError(ScreenSetupFailure.Installer, null);
        // Base64 grows the payload by a third: 550200 bytes become 733600 characters, plus the
        // prefix.
        var url = "data:application/zip;base64," + Convert.ToBase64String(data);
        return new ScreenSetupBundle(Filename, url, sha, HelperAppPath);
    }

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Screen", "IxdaZoScreenSetup.zip");

    /// <summary>
    /// The file is read off the calling thread. Only the listed read failures become a null payload
    /// and then the Installer error; any other exception faults the returned task.
    /// </summary>
    public static Task<ScreenSetupBundle> Load(string? path = null) => Task.Run(() =>
    {
        byte[]? data;
        try { data = System.IO.File.ReadAllBytes(path ?? DefaultPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        { data = null; }
        return Verified(data);
    });
}
