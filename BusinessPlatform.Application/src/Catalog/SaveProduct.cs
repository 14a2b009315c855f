/*
 * Carries the input for saving one catalog product as an immutable record: category and brand
 * references, prices, units, opening stock, variants, pack units, warranty, tracking flags and
 * labels. It holds no logic. Every parameter after MinSellPrice has a default, so callers must
 * pass only the first ten.
 */
using System;
using System.Collections.Generic;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// As a positional record it compares by value, but the list and dictionary members compare by
/// reference. Nullable flags such as IsContainer and IsPack default to null rather than false, so
/// an unset value stays distinct from an explicit false.
/// </summary>
public sealed record SaveProduct(
    string Name, string Sku, string Description, Guid CategoryId,
    Guid? BrandId, Guid BaseUnitId, Guid? TaxCodeId,
    decimal MrpPrice, decimal WholesalePrice, decimal? MinSellPrice,
    decimal ReorderLevel = 0, bool IsBatchTracked = false, bool IsActive = true,
    string? ImageUrl = null, decimal SalePrice = 0, decimal CostPrice = 0,
    Guid? SecondaryUnitId = null, decimal SecondaryUnitFactor = 0,
    decimal OpeningStockQty = 0, Guid? OpeningStockWarehouseId = null,
    decimal OpeningUnitCost = 0, bool IsService = false,
    string? Location = null, decimal MinWholesaleQty = 0,
    bool HasVariants = false, IReadOnlyList<SaveProductVariant>? Variants = null,
    bool TracksExpiry = false, bool IsSerialTracked = false,
    string? OpeningBatchNo = null, DateOnly? OpeningExpiry = null,
    WarrantyUnit WarrantyUnit = WarrantyUnit.None, int WarrantyDuration = 0,
    Guid? MedicineId = null, Guid? ContainerProductId = null, decimal ContainerValue = 0,
    bool? IsContainer = null,
    decimal? SecondarySalePrice = null, bool SecondaryPriceIncluded = false,
    IReadOnlyList<PackUnitInput>? PackUnits = null, IReadOnlyDictionary<string, decimal>? TradeCostRates = null,
    string? PackBarcode = null, string? Fits = null, string? ScaleCode = null,
    bool? IsPack = null, int? PackSessions = null, int? PackValidDays = null,
    Guid? PackCoversProductId = null,
    int? FollowUpDays = null, string? FollowUpLabel = null,
    IReadOnlyList<string>? OpeningSerials = null,
    string? SerialLabel = null, string? Serial2Label = null);
