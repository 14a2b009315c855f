namespace BusinessPlatform.Application.Reports;

/// <summary>One row of the slow-moving-stock report.</summary>
public sealed record SlowStockRow(
    Guid ProductId,
    string Product,
    string Sku,
    string? Category,
    string Unit,
    decimal QtyOnHand,
    decimal StockValue,
    DateOnly? LastSold,
    DateOnly? LastReceived,
    int? DaysSinceSale);

/// <summary>Slow-moving stock as of a report date.</summary>
public sealed record SlowStockReport(
    DateOnly AsOf,
    int IdleDays,
    IReadOnlyList<SlowStockRow> Rows,
    decimal TotalValue,
    int NeverSoldCount,
    decimal AllStockValue);
