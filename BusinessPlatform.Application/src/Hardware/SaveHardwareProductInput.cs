/*
 * Immutable records that carry the values for saving a hardware product and for stock adjustments
 * and receipts; they hold data only and do no validation.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Hardware;

/// <summary>
/// Callers may omit the last three arguments, which then default to zero stock, a null cost price
/// and zero warranty months.
/// </summary>
public sealed record SaveHardwareProductInput(
    string Kind, string Name, string NameBn, string Slug,
    string Description, string DescriptionBn,
    List<string> Images,
    decimal Price, decimal ListPrice,
    string Warranty, string WarrantyBn, string Specs,
    decimal AdvanceAmount,
    bool IsActive, bool IsPublic, int SortOrder,
    int StockOnHand = 0, decimal? CostPrice = null, int WarrantyMonths = 0);

public sealed record AdjustHardwareStockInput(int? OnHand, int? Delta, string? Note = null);

public sealed record ReceiveHardwareStockInput(int Quantity, decimal UnitCost, string Supplier, string Note);
