/*
 * Saves, reads and deletes one API key per account as a DPAPI-encrypted file, in a folder that
 * defaults to composio-keys under the app root. Each account id is hashed into a fixed filename,
 * and file access in all three methods goes through one lock. SaveKey validates and encrypts, then
 * writes through a temporary file; ReadKey reverses this and turns any failure into null. RunDpapi
 * is the shared step for both directions, passing the fixed entropy and the no-UI flag.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Taltedex.Core.Composio;
using IxdaZo.Services;

namespace IxdaZo.Features.ConnectApps;

/// <summary>
/// Where a connected account's Composio API key lives: encrypted with Windows DPAPI, one file per
/// account. DPAPI binds the key to this Windows account on this device; `CurrentUser` scope means
/// another account on the same PC cannot read it either.
/// </summary>
internal sealed class ComposioKeyStore : IComposioKeyStore
{
    // CryptUnprotectData can show UI (the prompt flag); with this flag it fails instead.
    private const int UiForbidden = 0x1;

    /// <summary>Mixed into the ciphertext as entropy, so the blob is only readable alongside
    /// this exact string (belt to DPAPI's own braces).</summary>
    private static readonly byte[] Entropy = "ai.taltedex.hqwindows.composio.apikey.v1"u8.ToArray();

    private readonly object _gate = new();
    private readonly string _folder;

    public ComposioKeyStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(AppPaths.Root, "composio-keys");
    }

    /// <summary>
    /// SHA-256 of the UTF-8 id, as lowercase hex, cut to 24 characters (12 bytes), so one id always
    /// maps to the same composio-&lt;24 hex&gt;.bin.
    /// </summary>
    private string PathFor(string accountId)
    {
        // Hash the id rather than embedding it: ids can carry characters a filename must not.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)))[..24];
        return Path.Combine(_folder, $"composio-{hash}.bin");
    }

    public string? ReadKey(string accountId)
    {
        lock (_gate)
        {
            try
            {
                var path = PathFor(accountId);
                if (!File.Exists(path)) return null;
                var cipher = File.ReadAllBytes(path);
                // An empty file and a decryption that returns nothing both read as no key, like a
                // missing file.
                if (cipher.Length == 0) return null;
                var plain = RunDpapi(cipher, protect: false);
                if (plain is null || plain.Length == 0) return null;
                var key = Encoding.UTF8.GetString(plain).Trim();
                Array.Clear(plain);
                // A key that decrypts to only whitespace counts as absent.
                return key.Length > 0 ? key : null;
            }
            catch (Exception)
            {
                // DPAPI failures read as "no key".
                return null;
            }
        }
    }

    public void SaveKey(string accountId, string apiKey)
    {
        var key = apiKey.Trim();
        // Validation sits outside the try, so a rejected key reaches the caller as BadKey
        // and not the generic HostFailed.
        if (!ComposioKeyRules.Plausible(key))
            throw new ComposioException(ComposioErrorKind.BadKey, "That doesn’t look like a Composio key.");

        var plain = Encoding.UTF8.GetBytes(key);
        try
        {
            // Encryption runs before the lock is taken, since it touches no shared state.
            var cipher = RunDpapi(plain, protect: true)
                         ?? throw new ComposioException(ComposioErrorKind.HostFailed, "This PC couldn’t save the key.");
            lock (_gate)
            {
                Directory.CreateDirectory(_folder);
                var path = PathFor(accountId);
                // Writing the full ciphertext to a .tmp file and then moving it over the target
                // replaces the final file only once the new bytes are on disk.
                var temp = path + ".tmp";
                File.WriteAllBytes(temp, cipher);
                File.Move(temp, path, overwrite: true);
            }
        }
        catch (ComposioException)
        {
            // Passes the exception through unchanged instead of letting the general catch below
            // rewrap it.
            throw;
        }
        catch (Exception)
        {
            throw new ComposioException(ComposioErrorKind.HostFailed, "This PC couldn’t save the key.");
        }
        finally
        {
            // Runs on every path, so the plaintext bytes are zeroed whether the save succeeds or
            // throws.
            Array.Clear(plain);
        }
    }

    public void DeleteKey(string accountId)
    {
        lock (_gate)
        {
            try
            {
                var path = PathFor(accountId);
                // Any failure is swallowed, so a delete that cannot complete returns quietly.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }

    // --- DPAPI P/Invoke (crypt32 / kernel32; no extra NuGet dependency) --------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        /// <summary>
        /// Sequential layout mirrors the native blob: byte count, then pointer.
        /// </summary>
        public int Size;
        public IntPtr Data;
    }

    private static byte[]? RunDpapi(byte[] input, bool protect)
    {
        // Pinning keeps the GC from moving the arrays while native code reads their addresses.
        var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        var output = new DataBlob();
        try
        {
            var inBlob = new DataBlob { Size = input.Length, Data = inputHandle.AddrOfPinnedObject() };
            var entBlob = new DataBlob { Size = Entropy.Length, Data = entropyHandle.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
            // Null means failure in either direction; ReadKey maps it to no key and SaveKey to
            // HostFailed.
            if (!ok || output.Data == IntPtr.Zero) return null;
            var result = new byte[output.Size];
            // DPAPI allocates the output buffer, so it is copied into a managed array before
            // LocalFree releases it in the finally block.
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            inputHandle.Free();
            entropyHandle.Free();
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);
}
