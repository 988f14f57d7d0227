using Taltedex.Core.Notifications;
using Taltedex.Core.Shell;
using IxdaZo.Features.Notifications;
using Microsoft.Windows.AppNotifications;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>Reads the fixture notification back from this app's Windows
    /// notification history; null when it is there exactly once and safe,
    /// otherwise the reason it is not.</summary>
    private static async Task<string?> ReadWindowsHistory(ToastRecord record, NotificationCopy copy, ReplyPhase? phase, DesktopProof proof)
    {
        // A refused toast never reaches history, so its reason is returned without reading it.
        if (record.Delivery == ToastDelivery.NotShown)
        {
            Note($"{ProcessElevation.GapLabel(NotificationsFeature.Elevation)}: {record.Toast.Kind}: {record.Why}");
            return record.Why;
        }
        IList<AppNotification> all;
        try
        {
            all = await AppNotificationManager.Default.GetAllAsync();
        }
        catch (Exception e) { return $"own notification history unavailable: {e.GetType().Name} 0x{e.HResult:X8}"; }
        // Matches on the toast's argument as an ordinal substring of the payload, so the app's
        // other notifications are ignored.
        // The toast's argument is the first one Windows keeps (empty values are left out).
        var argument = record.Toast.Arguments.FirstOrDefault(a => a.Value.Length > 0).Value ?? record.Toast.Id;
        var history = all.Where(n => n.Payload.Contains(argument, StringComparison.Ordinal)).ToArray();
        // Zero or several matches both fail, because a duplicate cannot be told from the one just
        // sent.
        if (history.Length != 1) return "missing or ambiguous fixture notification in this app's history";
        // Wrong content throws and stops the walk instead of returning a reason.
        if (ToastsWalkProof.PayloadShows(history[0].Payload, copy) is not null) throw new InvalidOperationException("unexpected words in own fixture notification");
        // The reply payload is checked only when a phase is given.
        if (phase is {} read && !proof.IsReplyPayload(history[0].Payload, read)) throw new InvalidOperationException("unsafe or unexpected reply payload; not invoking");
        Note($"{record.Toast.Kind} read back from Windows ({record.Delivery})");
        return null;
    }
}
