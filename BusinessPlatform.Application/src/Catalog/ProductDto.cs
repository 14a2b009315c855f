namespace BusinessPlatform.Application.Catalog;

using System;
using System.Collections.Generic;
using BusinessPlatform.Domain.Enums;

/// <param name="WarrantyUnit">Unit family the warranty clock runs on —
/// DAY / MONTH / YEAR / UNDEFINED.</param>
/// <param name="WarrantyDuration">Numeric span in <paramref name="WarrantyUnit"/>;
/// <c>0</c> for UNDEFINED / "no expiry".</param>
public sealed record ProductDto(
    Guid Id,
    string Name,
    string Sku,
    string Description,
    Guid CategoryId,
    Guid? BrandId,
    Guid BaseUnitId,
    Guid? TaxCodeId,
    decimal MrpPrice,
    decimal SalePrice,
    decimal WholesalePrice,
    decimal? MinSellPrice,
    decimal CostPrice,
    Guid? SecondaryUnitId,
    decimal SecondaryUnitFactor,
    decimal ReorderLevel,
    bool IsBatchTracked,
    bool IsActive,
    string? ImageUrl,
    bool IsService,
    string? Location,
    decimal MinWholesaleQty,
    bool HasVariants = false,
    IReadOnlyList<ProductVariantDto>? Variants = null,
    bool TracksExpiry = false,
    // Per-product flag for serial + warranty capture.
    bool IsSerialTracked = false,
    WarrantyUnit WarrantyUnit = WarrantyUnit.None,
    int WarrantyDuration = 0,
    // Medicine layer. MedicineId links a medicine master row.
    // ContainerProductId / ContainerValue model a usable-content unit stamped
    // on the product master ("1 bottle of 1 lt"). ContainerValue is expressed
    // in the product's base unit.
    // IsContainer marks a container ITEM (bottle / vial) purchased whole as
    // stock, as opposed to a content unit stamped on a product
    // (ContainerProductId / ContainerValue).
    Guid? MedicineId = null,
    Guid? ContainerProductId = null,
    decimal ContainerValue = 0,
    bool IsContainer = false,
    // The container product's NAME, for list rendering without a second fetch.
    string? ContainerProductName = null,
    // Gold-piece dual pricing: the secondary-unit sale price. Null when the
    // product has no gold pieces (the normal case).
    decimal? SecondarySalePrice = null,
    // Price range across the product's variants; single-variant and
    // no-variant products carry equal min/max. Derived, never persisted.
    decimal? PriceMin = null,
    decimal? PriceMax = null,
    decimal? MrpMin = null,
    decimal? MrpMax = null,
    // Count of variants with price = 0, so the user knows the range is
    // partial. Display-only annotation; never persisted.
    int UnpricedVariants = 0,
    // Pack tiers: every tier row for THIS product, each a fully-priced pack
    // definition. Null / empty for a non-pack product.
    IReadOnlyList<PackUnitDto>? PackUnits = null,
    // Per-baseunit trade-cost ratios for a gold/metal product:
    // baseunit-name → cost per one unit of that baseunit, e.g.
    // {"GM":6520, "TOLA":76050}. Drives the read-only trade-cost / purity
    // display, not the buy/sell prices. Empty (or null) when the product has
    // no metal mapping.
    IReadOnlyDictionary<string, decimal>? TradeCostRates = null,
    // Medicine "fits / for" label — the disease or use the medicine is for
    // (Diabetic, Eye, Lungs). Display-only string; null when unset.
    string? Fits = null,
    // IsPack flags a prepaid pack TEMPLATE. PackSessions / PackValidDays are
    // the defaults a purchase inherits; PackCoversProductId is the product a
    // draw-down counts as. All null / false on non-pack products.
    bool IsPack = false,
    int? PackSessions = null,
    int? PackValidDays = null,
    Guid? PackCoversProductId = null,
    // Electronic scale integration — the code the weighing machine encodes in
    // its barcode label. Optional.
    string? ScaleCode = null,
    // Medical-product follow-up: days until the next usage/visit, and the
    // label that words it ("Dialysis interval"). Null = no tracking.
    int? FollowUpDays = null,
    string? FollowUpLabel = null,
    // Label for the first serial slot ("IMEI Number"). Null when the product
    // has no first serial label.
    string? SerialLabel = null,
    // Label for the second serial slot ("Mac Number"). Null when the product
    // has no second serial.
    string? Serial2Label = null);
