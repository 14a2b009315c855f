namespace BusinessPlatform.Application.Inventory;

/// <summary>The tenant an <see cref="IInventoryDomainService"/> call is scoped to.</summary>
public readonly record struct TenantId(Guid Value);

/// <summary>Sets a product's on-hand quantity (base unit) at one warehouse.</summary>
public sealed record UpdateBalanceDto(Guid ProductId, Guid? VariantId, Guid WarehouseId, decimal QtyBase);

/// <summary>The low-stock threshold of a product, at one warehouse or (null) everywhere.</summary>
public sealed record UpsertThresholdDto(Guid ProductId, Guid? WarehouseId, decimal MinQty);

/// <summary>The computed reorder point of a product.</summary>
public sealed record ReorderPointResultDto(Guid ProductId, Guid? WarehouseId, decimal ReorderPoint);

/// <summary>The new status of a stock alert.</summary>
public sealed record UpdateAlertStatusDto(string Status);

/// <summary>Moves a quantity (base unit) of a product from one warehouse to another.</summary>
public sealed record TransferStockDto(Guid ProductId, Guid? VariantId, Guid FromWarehouseId, Guid ToWarehouseId, decimal QtyBase);

/// <summary>A product whose stock is at or below its threshold.</summary>
public sealed record StockAlertDto(string Product, string Variant, decimal Stock, decimal Threshold);
