using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row of the StockMovement history report — a movement decorated with
/// its product, sku and warehouse names for display (no per-row lookup),
/// plus the running stock after the movement while the query rebuilt it.
/// </summary>
public sealed record StockMovementRow(
    Guid Id,
    DateTimeOffset OccurredAtUtc,
    Guid ProductId,
    string Product,
    string Sku,
    string VariantName,
    Guid WarehouseId,
    string Warehouse,
    StockMovementType Type,
    decimal QtyDelta,
    decimal UnitCost,
    decimal RunningQty,
    decimal RunningAvgCost,
    string? BatchNo,
    AllocationTargetType? SourceType,
    Guid? SourceId,
    string? Note,
    int Serial = 0,            // step of accounting in the day (in - then out)
    decimal QtyBefore = 0m,    // balance before this step
    string? SourceNumber = null,
    string? SourceParty = null,
    DateTimeOffset RecordedAtUtc = default, // when keyed (no back-dating)
    DateOnly? ReceivedOn = null,            // supplier ship date (пакетни)
    bool SourceCancelled = false,           // the document itself is cancelled
    string? SourceReplacedBy = null,        // ← the correction's number
    // The ORIGINAL transaction line as typed — phone_card 25 × 1; USB×1 | 13;
    // icecreame tumbler 4 × 0.5; PCC hamsters 0.5 box
    decimal? LineQty = null,
    string? LineUnit = null,
    string? BaseUnit = null);

/// <summary>Totals over the filtered movement history — inside stock value too,
/// so the quantity rows can carry money without a per-row lookup.</summary>
public sealed record StockHistoryTotals(int Rows, decimal QtyIn, decimal QtyOut, decimal ValueIn, decimal ValueOut);
