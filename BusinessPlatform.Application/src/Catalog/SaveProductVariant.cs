using System.Text.Json;
using System.Linq;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// One variant row from the product form's Variant matrix. Attributes stay a JSON bag on
/// ProductVariant — the matrix UI edits a list of combinations rather than one variant at a time.
/// Rows with <see cref="Id"/> = null are created; the rest are updated.
/// Opening stock is optional per variant — 0 means "no stock at this variant".
/// </summary>
public sealed record SaveProductVariant(
    Guid? Id,
    string Sku,
    string? VariantName,
    string AttributesJson,
    decimal? PriceOverride = null,
    bool IsActive = true,
    decimal OpeningStockQty = 0,
    Guid? OpeningStockWarehouseId = null,
    decimal OpeningUnitCost = 0,
    // Optional per-variant MRP override. PriceOverride above is the Selling price cell, and this is
    // the matching MRP cell. Null = inherit the product's; the flag below distinguishes
    // "left empty" (inherit) from "editing is off / old client" for updates.
    decimal? MrpOverride = null,
    // The third cell of the Variant matrix's price block — see SaveProduct.WholesalePrice.
    decimal? WholesalePriceOverride = null,
    // The fourth cell of the Variant matrix's price block — see SaveProduct.CostPrice.
    decimal? CostPriceOverride = null,
    bool PricesIncluded = false,
    // The optional per-variant re-order-level cell of the Variant matrix — see SaveProduct.ReorderLevel.
    decimal? ReorderLevelOverride = null,
    bool ReorderIncluded = false,
    // The optional per-variant expiry-date cell of the Variant matrix — see SaveProduct.OpeningExpiry.
    DateOnly? OpeningExpiry = null,
    // The fifth cell of the Variant matrix — see SaveProduct.SecondaryPrice.
    decimal? SecondaryPriceOverride = null,
    bool SecondaryPriceIncluded = false,
    // The serial numbers opened at this variant: one serial per unit of the row's opening stock.
    IReadOnlyList<string>? OpeningSerials = null);
