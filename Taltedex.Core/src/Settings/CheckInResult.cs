/*
 * Builds a check-in result from a JSON reply, falling back to Ok true and slot "manual" when those
 * lookups yield null.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>Result returned by <c>POST /checkin</c>.</summary>
public sealed record CheckInResult(
    bool Ok,
    string? DeliveryId,
    string Slot)
{
    public static CheckInResult Parse(JsonNode root)
        => new(
            Ok: J.Bool(root, "ok") ?? true,
            DeliveryId: J.Text(root, "delivery_id"),
            Slot: J.Text(root, "slot") ?? "manual");
}
