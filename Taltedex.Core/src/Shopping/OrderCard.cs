namespace Taltedex.Core.Shopping;

/// <summary>
/// A confirmed purchase, shaped so a view can draw a receipt.
/// </summary>
/// <param name="Id">Identifier the store gave the order.</param>
/// <param name="Store">Which retailer it was placed with.</param>
/// <param name="Site">The store's site.</param>
/// <param name="Items">What was bought.</param>
/// <param name="Charges">Each charge on the order, broken out so a view can itemise the
/// bill: shipping, tax, a voucher, a price-match refund.</param>
/// <param name="Total">What was charged.</param>
/// <param name="Currency">ISO 4217 code.</param>
/// <param name="ShipName">Who the order is sent to, as the store had it.</param>
/// <param name="ShipAddress">The multi-line delivery address.</param>
/// <param name="PayWith">The payment instrument the store took.</param>
/// <param name="Arrives">The estimated delivery, as the store wrote it.</param>
/// <param name="Note">Extra detail worth showing verbatim, such as a discount line.</param>
public sealed record OrderCard(
    string Id, string Store, Uri Site,
    IReadOnlyList<OrderItem> Items,
    IReadOnlyList<OrderCharge> Charges,
    double Total, string Currency,
    string ShipName, string ShipAddress,
    string PayWith, string Arrives,
    string? Note);
