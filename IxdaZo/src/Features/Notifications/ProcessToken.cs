using System.ComponentModel;
using System.Runtime.InteropServices;

using Taltedex.Core.Notifications;

namespace IxdaZo.Features.Notifications;

/// <summary>
/// Reads the elevation and integrity of the running process's primary token —
/// the ground truth behind the diagnostics. Windows-only.
/// </summary>
/// <remarks>
/// Hand-rolled P/Invoke against the *W-free advapi32/kernel32 entry points.
/// </remarks>
internal static class ProcessToken
{
    /// <summary>
    /// Query access is enough for GetTokenInformation, and the class numbers must match
    /// TOKEN_INFORMATION_CLASS.
    /// </summary>
    private const uint TokenQuery = 0x0008;
    private const int TokenElevationTypeClass = 18;
    private const int TokenIntegrityLevelClass = 25;

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returned);

    [DllImport("advapi32.dll", EntryPoint = "GetSidSubAuthority")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("advapi32.dll", EntryPoint = "GetSidSubAuthorityCount")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Null when the token can't be read; <paramref name="error"/> says why.</summary>
    public static ProcessElevation? Read(out string? error)
    {
        error = null;
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token))
        {
            // The error code is read straight away because a later call could overwrite it.
            error = "OpenProcessToken: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return null;
        }
        try
        {
            // TokenElevationType is an enum int; the pseudo-handle is never closed (documented).
            var payload = Marshal.AllocHGlobal(4);
            try
            {
                if (!GetTokenInformation(token, TokenElevationTypeClass, payload, 4, out _))
                {
                    error = "TokenElevationType: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return null;
                }
                // TOKEN_MANDATORY_LABEL = { PSID Label; ... } — the PSID is first, so the integrity
                // RID is the last sub-authority of the label SID (S-1-16-<RID>).
                GetTokenInformation(token, TokenIntegrityLevelClass, nint.Zero, 0, out var size);
                // This first call is meant to fail for lack of a buffer; only the size it reports
                // is used, so its return value is ignored.
                if (size <= 0)
                {
                    error = "TokenIntegrityLevel size: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return null;
                }
                var label = Marshal.AllocHGlobal(size);
                try
                {
                    if (!GetTokenInformation(token, TokenIntegrityLevelClass, label, size, out _))
                    {
                        error = "TokenIntegrityLevel: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return null;
                    }
                    // The SID pointer points into the label buffer, so it stays valid only until
                    // label is freed below.
                    var sid = Marshal.ReadIntPtr(label);
                    var subCount = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    // The integrity RID is the last sub-authority: for S-1-16-8192 the count is 1,
                    // the index is 0 and the RID is 8192. The unchecked cast keeps values with the
                    // top bit set.
                    var rid = unchecked((uint)Marshal.ReadInt32(GetSidSubAuthority(sid, subCount - 1u)));
                    return new ProcessElevation(Marshal.ReadInt32(payload), rid);
                }
                finally
                {
                    Marshal.FreeHGlobal(label);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(payload);
            }
        }
        finally
        {
            // This runs on every path, including the early null returns, after both buffers are
            // freed.
            CloseHandle(token);
        }
    }
}
