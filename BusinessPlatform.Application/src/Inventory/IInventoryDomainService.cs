using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// Every member except GetBalanceAsync takes the tenant first and requires it, so all writes are
/// scoped to one tenant.
/// </summary>
public interface IInventoryDomainService
{
    Task UpdateBalanceAsync(TenantId tenantId, UpdateBalanceDto dto, CancellationToken ct = default);
    Task UpsertThresholdAsync(TenantId tenantId, UpsertThresholdDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deletes by id alone within the tenant. The caller needs no product or warehouse to do it.
    /// </summary>
    Task DeleteThresholdAsync(TenantId tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// The nullable warehouse, service level and analysis window let a caller leave them unset.
    /// What value the implementation uses for each unset one is its own choice, not fixed by this
    /// contract.
    /// </summary>
    Task<ReorderPointResultDto> CalculateReorderPointAsync(TenantId tenantId, Guid productId, Guid? warehouseId, decimal? serviceLevel, int? analysisDays, CancellationToken ct = default);
    Task<IReadOnlyList<StockAlertDto>> GetAlertsAsync(TenantId tenantId, CancellationToken ct = default);
    /// <summary>
    /// The resolving user is nullable, so a status change can be recorded without a known user.
    /// </summary>
    Task UpdateAlertStatusAsync(TenantId tenantId, Guid id, UpdateAlertStatusDto dto, Guid? resolvedByUserId, CancellationToken ct = default);
    /// <summary>
    /// Returns a count rather than the alerts themselves. Callers that need the alerts read them
    /// back through GetAlertsAsync.
    /// </summary>
    Task<int> GenerateVelocityAlertsAsync(TenantId tenantId, CancellationToken ct = default);
    Task TransferStockAsync(TenantId tenantId, TransferStockDto dto, CancellationToken ct = default);
    /// <summary>
    /// Tenant comes after the ids and is optional here, unlike every other member, so a caller can
    /// look a balance up without one. A null result means no balance was found, so callers must
    /// handle it rather than assume zero stock.
    /// </summary>
    Task<StockBalance?> GetBalanceAsync(Guid productId, Guid? warehouseId, TenantId? tenantId = null, CancellationToken ct = default);

    /// <summary>
    /// Re-prices a product's existing stock at the current moving-average weighted
    /// cost, scoped by store (warehouse) and/or branch, and adjusts the balance
    /// values and the inventory valuation via one balanced journal.
    /// </summary>
    Task RevalueMovingAverageCostAsync(TenantId tenantId, Guid productId, Guid? warehouseId, Guid? branchId, Guid? varianceAccountId, Guid? performedByUserId, CancellationToken ct = default);

    /// <summary>
    /// Bulk stock re-valuation: for each product the user has ticked from a
    /// warehouse's stock, set the new purchase (unit cost) price and sale prices,
    /// and book the resulting inventory value change.
    /// </summary>
    Task<RevalueResultDto> RevalueStockAsync(TenantId tenantId, RevalueStockBulk dto, Guid? performedByUserId, CancellationToken ct = default);

    /// <summary>
    /// Read-only dry-run of <see cref="RevalueStockAsync"/> for the preview modal:
    /// computes the same per-line deltas and the split of the inventory value change
    /// WITHOUT writing a balance, a line, a variant or a journal.
    /// </summary>
    Task<RevaluePreviewDto> PreviewRevalueStockAsync(TenantId tenantId, RevalueStockBulk dto, CancellationToken ct = default);
}

/// <summary>One ticked product: its current batch is found by the user's product + variant + batch.</summary>
/// <param name="BatchNo">Optional explicit batch: revalue this batch. Null = the product (/variant)'s newest batch.</param>
/// <param name="NewMrpPrice">Maximum Retail Price.</param>
/// <param name="NewWholesalePrice">Wholesale price.</param>
/// <param name="NewSecondaryPrice">Secondary price.</param>
/// <param name="NewPackPrices">Optional per-pack prices the user repriced inline.</param>
public sealed record RevalueStockLine(
    Guid ProductId,
    Guid? VariantId,
    decimal NewUnitCost,
    string? BatchNo = null,
    decimal? NewSalePrice = null,
    decimal? NewMrpPrice = null,
    decimal? NewWholesalePrice = null,
    decimal? NewSecondaryPrice = null,
    IReadOnlyList<PackPriceInput>? NewPackPrices = null);

/// <summary>The ticked products to revalue at one warehouse plus the shared re-valuation date and note.</summary>
/// <param name="Reason">Why the stock is being revalued. Defaults to <see cref="AdjustmentReason.EntryCorrection"/>.</param>
public sealed record RevalueStockBulk(IReadOnlyList<RevalueStockLine> Lines, Guid? WarehouseId = default, DateOnly Date = default, string? Note = null, AdjustmentReason Reason = AdjustmentReason.EntryCorrection);

/// <summary>
/// Revalued is a count and ValueDelta a money amount, so a zero count with a zero delta is a valid
/// result for an empty or fully skipped request.
/// </summary>
public sealed record RevalueResultDto(int Revalued, decimal ValueDelta);

/// <summary>
/// The revalue preview: the eligible lines plus the split of the inventory value
/// change the commit would book, and how many documents, production batches and
/// transfer losses would be restated.
/// </summary>
public sealed record RevaluePreviewDto(
    IReadOnlyList<RevaluePreviewLine> Lines,
    decimal ToEquity,
    decimal ToProfitAndLoss,
    decimal SoldCostChange,
    decimal WrittenOffCostChange,
    int DocumentsRestated,
    int ProductionBatches = 0,
    int TransferLosses = 0);
