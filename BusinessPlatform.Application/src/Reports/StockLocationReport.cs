/*
 * Immutable records for stock reports: a quantity for a product or variant in one warehouse, and
 * totals per warehouse.
 */
using System;
using BusinessPlatform.Application.Services;

namespace BusinessPlatform.Application.Reports;

public sealed record StockLocationRow(
    Guid ProductId,
    Guid? VariantId,
    Guid WarehouseId,
    string? Warehouse,
    string? Branch,
    bool IsDefault,
    decimal Qty);

/// <summary>
/// No member derives Items, Qty or Value; the code creating the record supplies them.
/// </summary>
public sealed record StockLocationTotal(
    Guid WarehouseId,
    string? Warehouse,
    Guid? BranchId,
    string? Branch,
    bool IsDefault,
    bool IsActive,
    int Items,
    decimal Qty,
    decimal Value);
