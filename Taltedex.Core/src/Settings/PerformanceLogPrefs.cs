using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// Core policy for the Performance Logs toggle and its panic-mark, so the behavior is
/// testable without WinUI. The toggle defaults ON.
public static class PerformanceLogPrefs
{
    /// `hqn.perfLog.enabled`, the stored preference key.
    public const string EnabledKey = "hqn.perfLog.enabled";

    public const string Title = "Send Performance Logs to Taltedex";
    public const string MarkLabel = "Mark a Slow Moment";
    public const string MarkNote = "Flags this moment in the log on the computer running Taltedex.";

    /// Default ON: no value yet reads as on. Anything but an explicit "false" is on.
    public static bool IsEnabled(IPreferences prefs) => prefs.Get(EnabledKey) != "false";

    /// Sets the toggle: on clears the stored value, off stores "false". The optional log
    /// callback records the change.
    public static void SetEnabled(IPreferences prefs, bool on, Action<string, string>? log = null)
    {
        // On stores null rather than "true", so "on" and "never set" read the same in IsEnabled.
        prefs.Set(EnabledKey, on ? null : "false");
        log?.Invoke("settings", $"performance logs {(on ? "on" : "off")}");
    }

    /// Asks Taltedex to flag this moment in its own performance log. A best-effort diagnostic
    /// request: any failure is reported, not thrown.
    public static async Task<bool> MarkSlowMomentAsync(
        GatewaySession session, string appVersion, CancellationToken ct = default)
    {
        // A null session yields false instead of throwing.
        if (session == null) return false;
        try
        {
            var body = new JsonObject
            {
                ["kind"]      = "slow_moment",
                ["platform"]  = "windows",
                ["version"]   = appVersion,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
            };
            await session.SendAsync(HttpMethod.Post, "/api/perf-logs/mark",
                body: body, timeout: TimeSpan.FromSeconds(5), ct: ct);
            return true;
        }
        catch (Exception ex) when (ex is GatewayException or HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }
}
