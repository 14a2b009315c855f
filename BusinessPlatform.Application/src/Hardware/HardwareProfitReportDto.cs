namespace BusinessPlatform.Application.Hardware;

/// <summary>Отчёт по прибыли за период (даты по мск, границы — локальные месячные). Текущие остатки — на сегодня.</summary>
public sealed record HardwareProfitReportDto(
    DateOnly From,
    DateOnly To,
    int Orders,
    decimal Revenue,
    decimal GoodsRevenue,
    decimal DeliveryCollected,
    decimal CostOfGoods,
    decimal ShippingCost,
    decimal WarrantyCost,
    decimal GrossProfit,
    decimal NetProfit,
    int UncostedOrders,
    decimal UncostedRevenue,
    int StockUnits,
    decimal StockValueAtCost,
    decimal StockValueAtPrice,
    int ProductsWithoutCost,
    IReadOnlyList<HardwareProfitLineDto> Lines);

/// <summary>Строка разреза прибыли: позиции или товары.</summary>
public sealed record HardwareProfitLineDto(
    string Kind,
    Guid ItemId,
    string Name,
    int Units,
    decimal Revenue,
    decimal Cost,
    decimal Profit);
