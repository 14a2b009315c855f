/*
 * Plain request records for a stock adjustment: a header carrying warehouse, date, reason, an
 * optional note and client reference wraps a list of lines, each naming a product, batch and
 * base-unit quantity change.
 */
using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// Every member after QtyBaseDelta defaults to null, so a line may omit cost, expiry, lot, serials
/// and new prices.
/// </summary>
public sealed record AdjustmentLineInput(
    Guid ProductId, Guid? VariantId, string BatchNo, decimal QtyBaseDelta,
    decimal? UnitCost = null, DateOnly? ExpiryDate = null,
    decimal? NewSalePrice = null, decimal? NewMrpPrice = null,
    Guid? LotId = null, IReadOnlyList<string>? Serials = null,
    decimal? NewWholesalePrice = null, decimal? NewSecondaryPrice = null,
    IReadOnlyList<PackPriceInput>? NewPackPrices = null);

/// <summary>
/// WarehouseId may be null.
/// </summary>
public sealed record CreateAdjustment(Guid? WarehouseId, DateOnly Date, AdjustmentReason Reason,
                                      IReadOnlyList<AdjustmentLineInput> Lines, string? Note = null,
                                      Guid? ClientRef = null);
