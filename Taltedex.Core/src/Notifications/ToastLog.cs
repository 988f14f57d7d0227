/*
 * Keeps a process-wide list of recent toast records, guarded by one lock and trimmed to Capacity,
 * beside static helpers that format toast state, settings and exceptions as log text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Taltedex.Core.Notifications;

public sealed class ToastLog
{
    public const int Capacity = 64;
    public void Note(LocalToast toast, ToastDelivery delivery, string why)
    { lock (_gate) { _records.Add(new ToastRecord(toast, delivery, why, DateTimeOffset.UtcNow)); if (_records.Count > Capacity) { _records.RemoveRange(0, _records.Count - Capacity); } } }
    public IReadOnlyList<ToastRecord> All() { lock (_gate) { return [.. _records]; } }
    public void Clear() { lock (_gate) { _records.Clear(); } }
    /// <summary>
    /// LastOrDefault returns the most recently added match, or null when none matches.
    /// </summary>
    public ToastRecord? Newest(string kind, string stored) { string group = LocalToast.Key(stored); lock (_gate) { return _records.LastOrDefault(r => r.Toast.Kind == kind && r.Toast.Group == group); } }
    public static ToastDelivery Posted(LocalToast toast) => toast.SuppressDisplay ? ToastDelivery.ListOnly : ToastDelivery.Shown;
    /// <summary>
    /// Registration is checked first, so an unregistered app reports "toasts unavailable" whatever
    /// the setting; a registered app returns null only when the setting is "Enabled".
    /// </summary>
    public static string? Blocked(bool registered, string? registrationError, string setting) => registered ? (setting == "Enabled" ? null : "not allowed (" + setting + ")") : "toasts unavailable: " + (registrationError ?? "not registered");
    public static string Error(Exception x) => $"{x.GetType().Name} 0x{x.HResult:X8}: {NotificationText.OneLine(x.Message)}";
    /// <summary>
    /// Gives the first 8 lowercase hex characters of the SHA-256 hash of the UTF-8 text.
    /// </summary>
    public static string ChatKey(string stored) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stored)))[..8].ToLowerInvariant();
    public static string ColdLaunchOpened(string stored) => "toast cold launch opened chat key " + ChatKey(stored);
    public static ToastLog Shared { get; } = new();
    private readonly object _gate = new();
    private readonly List<ToastRecord> _records = [];
}
