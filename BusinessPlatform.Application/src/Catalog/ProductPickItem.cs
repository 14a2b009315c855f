using System;
using System.Collections.Generic;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Catalog;

public sealed record ProductPickItem(
    Guid ProductId,
    Guid? VariantId,
    string Name,
    string Sku,
    Guid BaseUnitId,
    decimal SalePrice,
    decimal MrpPrice,
    decimal WholesalePrice,
    decimal? MinSellPrice,
    decimal MinWholesaleQty,
    Guid? TaxCodeId,
    bool IsService,
    string? ImageUrl,
    bool IsCombo,
    // Batch-tracked product — drives the sale-time lot picker. Default false so
    // the other projections that build this record (667/670 shapes) stay a no-op.
    bool IsBatchTracked = false,
    // Whether lots carry an expiry − drives the nearest-expiry-first lot pick.
    // Only meaningful when IsBatchTracked.
    bool TracksExpiry = false,
    // Serial-tracked product — drives the sale-time serial-number picker.
    bool IsSerialTracked = false,
    // Leaf category — lets the aggregator look up the trade discount/margin.
    Guid? CategoryId = null,
    // Optional second sale unit + its conversion against base
    // (1 secondary = factor × base). Drives the dual-unit Qty quick-picker.
    Guid? SecondaryUnitId = null,
    decimal SecondaryUnitFactor = 0m,
    // Purchase prices — power the cost/margin helper on the sale line.
    decimal CostPrice = 0m,
    decimal LastPurchasePrice = 0m,
    // Display copies of the variant name and its catalogue barcodes.
    string? ProductName = null,
    string? VariantName = null,
    IReadOnlyList<string>? Barcodes = null,
    // Per-variant reorder level (default 0 = none). Lets the stock-report UI
    // resolve low-stock against the variant it rendered, not an arbitrary one.
    decimal ReorderLevel = 0m,
    // Returnable-container config — such products are substituted at the pump,
    // never sold directly.
    Guid? ContainerProductId = null,
    decimal ContainerValue = 0m,
    string? ContainerProductName = null,
    // The variant's option combination, keyed by its variant type
    // (e.g. {"Size":"XS","Color":"Red"}). Drives the connected sale-card
    // variant picker on iPad — tapping a size swaps every other attribute
    // to the first option it has with that size. Null when the aggregator
    // doesn't fill it (the UI falls back to a simple flat picker).
    IReadOnlyDictionary<string, string>? Attributes = null,
    // The product's tax rate, resolved from its tax code at projection time.
    // Null when no rate is available (the sale form falls back to a 5% default
    // and re-prices once a picker search returns the row). This is the single
    // tax-rate path the ProductPicker payload (covers every new product).
    decimal? TaxRate = null,
    // Whether this variant carries its own sale-price override
    // (ProductVariantPrice row). The sale form copies SalePrice into the
    // line's SalePrice editor only when this is true — otherwise each
    // variant of a shared product (F800 watch bands) would silently
    // inherit whichever variant was picked first.
    bool HasOwnPrice = false,
    // True when the product is flagged IsContainer (e.g. the returnable LPG
    // cylinder ghost product) — the sale form adds it as a zero-priced,
    // non-substitutable line plus a separate returnable credit line.
    bool IsContainer = false,
    // The variant's second sale price (price selector B) — drives the prices
    // tile's B tab. Null when the variant has no own price row / no
    // configured secondary price; the sale line never fabricates one.
    decimal? SecondaryPrice = null,
    // Brand name for the product-search supplementary line —
    // null when the product has no brand. Optional named argument so the
    // other positional projections that build this record need no change.
    string? BrandName = null,
    // The product's sale unit packs — the nested per-(product,
    // unit) list. An UNTRACKED product's per-variant pack set reads Ctx.Packs
    // (resource-v2); for a TRACKED product Ctx.Packs stays null (not the
    // base/null-variant resource) so EVERY tracked variant — including the
    // null-variant replacement-price row — uses per-variant nested packs
    // (BuildPackMap + NestedPacks overwrite, every variant), and
    // SaleCatalogService's base-first fallback overlays them on Ctx.Packs
    // to complete the pack menu.
    IReadOnlyList<PackUnitDto>? PackUnits = null,
    // Category trade cost at priority CUSTOMER_TYPE > SUPPLIER > generic
    // (wholesale customers price off the supplier's category
    // rate). Key "" holds the generic rate. Null when value-filtered out
    // (below threshold) or unresolvable — the POS client then falls back to
    // its stored CategoryCostPriceJson blob.
    IReadOnlyDictionary<string, decimal>? TradeCostRates = null,
    // Warranty — sale-time only.
    WarrantyUnit WarrantyUnit = WarrantyUnit.None,
    int WarrantyDuration = 0,
    // Warehouse location — supplementary search line. Null when
    // the variant has no location on file.
    string? Location = null,
    // Leaf category NAME — terminal display breadcrumb. The
    // other six ProductPickItem ctor call sites take the default null.
    string? CategoryName = null,
    // Per-variant effective cost-floor — the INCLUSIVE floor
    // (net cost after trade discount × (1+tax) + margin) the POS pump
    // enforces; absent the aggregator recomputes it client-side in a
    // different (net or pre-tax) space. Defaulted/optional named args so
    // all six existing ctor call sites stay untouched.
    decimal PriceFloor = 0m,
    // CONTAINER_CREDIT_PER_LPG setting, only when the container path
    // resolved it (defensive — the POS uses its own loaded copy).
    decimal ContainerFloorCredit = 0m,
    // The product's stamped `Fits` model list. Resolved ONLY for the
    // Auto Parts tenant by SaleCatalogService.FillFitsAsync — null for every
    // other tenant / non-autoparts product, so the global sale-card chip
    // and suggest pickers (which act when a row's Fits is non-empty) are a
    // strict no-op everywhere else. Trimmed, ≤100 chars, null if empty.
    string? Fits = null,
    // Modifier v2a — the product's scale-barcode prefix code. Null
    // falls back to the POS's local 50/90 convention. Defaulted named arg
    // like Fits: the six other ctor call sites stay untouched.
    string? ScaleCode = null,
    // Pack product. IsPack drives POS pack detail + sell-from-pack;
    // the pack's own Session-type redemption quota rides here too —
    // it is NOT a service entitlement.
    bool IsPack = false,
    int? PackSessions = null,
    int? PackValidDays = null,
    // The specific catalogue product this service pack covers (its line
    // component), resolved by PackCatalogService. Drives the B2-taste a navigable
    // "covers" reference. Optional positional arg, default null, end-of-signature
    // — mirrors Fits/ScaleCode/IsPack, so the many untouched call sites stay no-op.
    Guid? PackCoversProductId = null,
    // Canonical-symbol completion — the live symbol S of the base unit (drives
    // the line's qty chip "N × S") and the secondary unit (default PC when
    // no valid secondary, matching the "1 S = f base" construction). Both filled by the
    // aggregator via the same IUnitRepository batch the pack-unit symbols use; default
    // null so the many untouched ctor call sites stay no-op.
    string? BaseUnitSymbol = null,
    string? SecondaryUnitSymbol = null
)
{
}
