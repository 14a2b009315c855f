namespace BusinessPlatform.Application.Reports;

/// <summary>One page of the movement feed. <see cref="NextCursor"/> null = last page; the totals
/// are the whole-filter “in / out” headline, identical on every page.</summary>
public sealed record StockHistoryFeed(
    IReadOnlyList<StockMovementRow> Items, string? NextCursor,
    DateOnly From, DateOnly To, StockHistoryTotals Totals);

/// <summary>Opaque keyset cursor: <c>{CreatedAtUtc.Ticks}.{Id:N}</c>, written/parsed as one unit.
/// Monotonic over (CreatedAtUtc DESC, Id DESC) — backdating an <c>AppliedAtUtc</c> never shifts it.</summary>
public static class StockHistoryCursor
{
    /// <summary>
    /// UtcTicks, not Ticks, so two offsets naming the same instant write the same cursor; TryParse
    /// rebuilds it at offset zero.
    /// </summary>
    public static string Write(DateTimeOffset createdAtUtc, Guid id) => $"{createdAtUtc.UtcTicks}.{id:N}";

    /// <summary>False for any malformed cursor → the caller serves the first page.</summary>
    public static bool TryParse(string? cursor, out DateTimeOffset createdAtUtc, out Guid id)
    {
        // The outs are reset first so every false return hands back defaults, never a half-parsed
        // value.
        createdAtUtc = default;
        id = default;
        if (string.IsNullOrEmpty(cursor))
        {
            return false;
        }
        var parts = cursor.Split('.');
        // Exactly one dot is required, so a Guid in any format but "N" (no hyphens, no dots) fails
        // here.
        if (parts.Length != 2 || !long.TryParse(parts[0], out var ticks) || ticks < 0
            || ticks > DateTime.MaxValue.Ticks || !Guid.TryParseExact(parts[1], "N", out id))
        {
            return false;
        }
        // Example: Write at 2024-01-01T00:00Z gives "638396640000000000.<32 hex>", and parsing it
        // yields that same instant with a zero offset.
        createdAtUtc = new DateTimeOffset(ticks, TimeSpan.Zero);
        return true;
    }
}

/// <summary>One non-zero stock lot (batch) with a REAL ExpiryDate, with its remaining value.
/// <see cref="LotId"/> is the FEFO/consume identity — distinct lots of the same product+warehouse
/// are distinct rows, each a separate Quarantine/Block/scrap option. The per-warehouse row's
/// <see cref="BatchNo"/> is the comma-joined set of that warehouse's lots' non-blank batch numbers.</summary>
public sealed record ExpiryRow(
    Guid ProductId, string Product, string? Sku, Guid? VariantId, string? VariantName,
    Guid WarehouseId, string Warehouse, string? BatchNo, DateOnly ExpiryDate,
    decimal QtyOnHand, decimal AvgCost, decimal StockValue, int DaysToExpiry, bool IsExpired,
    Guid? LotId = null, DateOnly? ReceivedOn = null);

/// <summary>The expiry report — one row per stocked BATCH LOT carrying a real expiry date, expired
/// first then by days-to-expiry. <see cref="AsOf"/> is the warehouse OPERATIONAL date, resolved once;
/// <see cref="WithinDays"/> the window the caller asked for.
/// <para><see cref="MissingDateCount"/> is the count of STOCKED lots with NO expiry date recorded —
/// reported COUNT-ONLY (never a row): with no expiry there is no window to place them in, so they
/// are excluded from <see cref="Rows"/>/<see cref="ExpiredCount"/>/<see cref="ExpiringCount"/> without
/// disclosing WHICH products — the bare tri-state pill reads clean while the number a trade list
/// needs is still surfaced. Declared last so existing positional constructions are unaffected.</para></summary>
public sealed record ExpiryReport(
    DateOnly AsOf, int WithinDays, IReadOnlyList<ExpiryRow> Rows,
    decimal TotalValue, int ExpiredCount, int ExpiringCount,
    int MissingDateCount = 0);
