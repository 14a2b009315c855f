using BusinessPlatform.Domain.Inventory;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Expiry-first FEFO lot priority (undated lots are end-of-queue; ties broken by
/// oldest received then batch number then id — deterministic).
/// </summary>
public static class LotOrder
{
    /// <summary>
    /// false sorts before true, so dated lots come first; the final Id key makes the order total,
    /// so equal lots never swap between calls.
    /// </summary>
    public static IOrderedEnumerable<StockBalance> Sort(IEnumerable<StockBalance> lots) =>
        lots.OrderBy(l => !l.ExpiryDate.HasValue)
            .ThenBy(l => l.ExpiryDate)
            .ThenBy(l => l.ReceivedOn)
            .ThenBy(l => l.BatchNo, StringComparer.Ordinal)
            .ThenBy(l => l.Id);

    /// <summary>An undated lot can never be already expired.</summary>
    public static bool IsExpired(StockBalance lot, DateOnly on) =>
        lot.ExpiryDate is { } d && d < on;
}
