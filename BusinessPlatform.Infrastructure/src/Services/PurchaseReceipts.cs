using BusinessPlatform.Application.Purchases;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// What a re-entered purchase bill takes over from the bill it replaces.
/// </summary>
internal static class PurchaseReceipts
{
    /// <summary>
    /// Re-keys a corrected bill's line onto the serial units the original bill received and that are still held:
    /// the line's quantity (paid and free) is turned into base units through the original bill's own factor for that
    /// product and unit, and that many held serials are taken, in order, for the line. A unit the original never
    /// used counts one base unit each. Lines of products with nothing held pass through unchanged.
    /// </summary>
    public static Func<PurchaseLineInput, PurchaseLineInput> Rekeyed(
        Dictionary<(Guid ProductId, Guid? VariantId), Queue<string>> held,
        IReadOnlyDictionary<(Guid, Guid), decimal> factors) =>
        line => !held.ContainsKey((line.ProductId, line.VariantId))
            ? line
            : line with
            {
                Serials = SerialLedger.Take(held, line.ProductId, line.VariantId,
                    (line.Qty + line.FreeQty) * factors.GetValueOrDefault((line.ProductId, line.UnitId), 1m)),
            };
}
