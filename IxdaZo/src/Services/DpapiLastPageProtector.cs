/*
 * Encrypts and decrypts the browser's saved last-page bytes with Windows DPAPI for the current
 * user, mixing in a fixed entropy value. Protect and Unprotect both go through Run, which pins the
 * input and entropy arrays, calls the native protect or unprotect routine, copies the native
 * output into a managed array and frees it. Protect turns a failed call into an IOException, while
 * Unprotect returns null so the caller can skip the restore.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Browser;

namespace IxdaZo.Services;

/// <summary>
/// Windows DPAPI (CurrentUser scope). <c>CRYPTPROTECT_UI_FORBIDDEN</c> keeps it non-interactive — losing
/// the disk page on a profile this user can't decrypt simply means no restore, which fails open.
/// </summary>
public sealed class DpapiLastPageProtector : IBrowserLastPageProtector
{
    /// <summary>
    /// Protect and Unprotect must pass the same bytes here; changing them makes earlier stored
    /// pages undecryptable, so Unprotect returns null for them.
    /// </summary>
    private static readonly byte[] Entropy = "ai.taltedex.hqwindows.browser.lastpage.v1"u8.ToArray();
    private const int UiForbidden = 0x0000_0001;

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxdaZo", "Cache", "browser-last-page");

    public byte[] Protect(byte[] plain)
        => Run(plain, protect: true) ?? throw new IOException("Windows could not protect the last page.");

    public byte[]? Unprotect(byte[] stored) => Run(stored, protect: false);

    private static byte[]? Run(byte[] input, bool protect)
    {
        // Pinning stops the garbage collector from moving the arrays while native code reads
        // through their addresses.
        var buffer = GCHandle.Alloc(input, GCHandleType.Pinned);
        var entropyBuffer = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        var output = default(DataBlob);
        try
        {
            var source = new DataBlob { Size = input.Length, Data = buffer.AddrOfPinnedObject() };
            var entropy = new DataBlob { Size = Entropy.Length, Data = entropyBuffer.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref source, null, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                : CryptUnprotectData(ref source, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
            // A failed call and a missing output pointer both end as null.
            if (!ok || output.Data == IntPtr.Zero) return null;
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            // DPAPI allocates the output buffer, so it is released with LocalFree even when the
            // copy throws.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            buffer.Free();
            entropyBuffer.Free();
        }
    }

    /// <summary>
    /// Field order matches the native blob layout: a 32-bit length, then a pointer.
    /// </summary>
    private struct DataBlob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);
}
