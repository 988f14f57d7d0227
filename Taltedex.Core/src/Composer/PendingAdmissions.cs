/*
 * Converts the server's admission array into records and then into queued-message entries for the
 * composer. ToQueuedMessages filters through Visible first, so hidden and terminal admissions
 * never reach the queue.
 */
namespace Taltedex.Core.Composer;

using System.Text.Json.Nodes;

public static class PendingAdmissions
{
    public static IReadOnlyList<PendingAdmission> Parse(JsonNode json)
    {
        var list = new List<PendingAdmission>();
        // A non-array input yields an empty list instead of throwing. Entries that
        // PendingAdmission.Parse rejects are skipped, and the rest keep their order.
        var arr = json as JsonArray ?? new JsonArray();
        list.AddRange(arr.Select(PendingAdmission.Parse).OfType<PendingAdmission>());
        return list.AsReadOnly();
    }

    /// <summary>Visible queued rows exclude hidden and terminal admissions.</summary>
    public static IReadOnlyList<PendingAdmission> Visible(IEnumerable<PendingAdmission> items)
    {
        var list = new List<PendingAdmission>();
        // Status is compared with "terminal" case-insensitively. Any other status, including an
        // unknown one, stays visible.
        list.AddRange(items.Where(i => !i.IsHidden && !string.Equals(
            i.Status,
            "terminal",
            StringComparison.OrdinalIgnoreCase)));
        return list.AsReadOnly();
    }

    /// <summary>Normalize visible authority rows into queue handles.</summary>
    public static IReadOnlyList<QueuedMessage> ToQueuedMessages(IEnumerable<PendingAdmission> items)
    {
        var list = new List<QueuedMessage>();
        // Visible has already removed hidden rows, so IsHidden is always false here. Preview,
        // platform, attachments, automation and the sending client are not carried over from the
        // admission: a queue row holds none of them.
        list.AddRange(Visible(items).Select(i => new QueuedMessage(
            Id: i.AdmissionId,
            Text: i.Text,
            Display: null,
            Hidden: i.IsHidden,
            AttachmentCount: 0)));
        return list.AsReadOnly();
    }
}
