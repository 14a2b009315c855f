/*
 * Immutable record carrying a new unit cost for a product or optional variant.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// When omitted, Date is default(DateOnly), Reason is EntryCorrection, and the other optional
/// fields are null.
/// </summary>
public sealed record RevalueStock(
    Guid ProductId,
    Guid? VariantId,
    decimal NewUnitCost,
    Guid? WarehouseId = null,
    string? BatchNo = null,
    DateOnly Date = default,
    string? Note = null,
    decimal? NewSalePrice = null,
    AdjustmentReason Reason = AdjustmentReason.EntryCorrection,
    decimal? NewMrpPrice = null);
