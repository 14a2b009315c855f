/*
 * Reads products for the catalogue in three ways: one product card with its variants, container
 * name and pack units; catalogue-wide counts that include a low-margin count; and a flat pick list
 * with one row per sellable product or variant. Every query uses AsNoTracking, so loaded entities
 * are not change-tracked. The pick list loads variants, barcodes, tax rates, unit symbols and pack
 * units once each and joins them in memory rather than querying per product. Private helpers load
 * non-base pack units by product, expand a category to all its descendants, and find the highest
 * on-hand cost per stock layer.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    public async Task<Result<ProductDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // Variants are included without an IsActive filter, so the card shows inactive variants
        // too, unlike the pick list.
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.Variants)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return Error.NotFound("Product not found.");

        // Variants are ordered by name, and a null Sku or VariantName becomes an empty string in
        // the DTO.
        var variants = p.Variants
            .OrderBy(v => v.VariantName)
            .Select(v => new ProductVariantDto(
                v.Id, v.Sku ?? "", v.VariantName ?? "", v.AttributesJson, v.PriceOverride, v.IsActive,
                v.MrpOverride, v.WholesalePriceOverride, v.CostPriceOverride, v.ReorderLevelOverride,
                v.SecondaryPriceOverride))
            .ToList();
        // The mapped record is copied with its Variants replaced by the list built above.
        var dto = Map(p) with { Variants = variants };

        // The container's own name rides on the card, as on the list.
        if (dto.ContainerProductId is { } containerId)
        {
            // A one-entry id-to-name dictionary lets the card reuse the same ApplyContainerName
            // step as the list; it is empty when no product has that id.
            var names = await _db.Products.AsNoTracking()
                .Where(c => c.Id == containerId)
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
            dto = ApplyContainerName(dto, names);
        }
        // Pack units are fetched for this single id through the same helper the pick list uses.
        return ApplyPacks(dto, await PackUnitsAsync([id], ct));
    }

    /// <summary>
    /// Counts every product in the catalogue, the active ones, and the active goods whose sale
    /// price sits below the floor the business's minimum profit sets on their cost (below cost
    /// when no minimum profit is set). Products without a cost are not counted as low margin.
    /// </summary>
    public async Task<ProductSummaryDto> SummaryAsync(CancellationToken ct)
    {
        var (_, minProfit) = await PriceGuard.ReadSettingsAsync(_db, ct);
        var factor = PriceGuard.Factor(minProfit);
        // Grouping on a constant key puts every row in one group, so all three counts come from
        // one query. An empty table yields no group, so the result is null and the counts fall
        // back to zero below. For example, if Factor returned 1.2, an active good costing 100 and
        // selling at 110 counts as low margin, because 110 < 120.
        var counts = await _db.Products.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Count = g.Count(),
                Active = g.Count(p => p.IsActive),
                LowMargin = g.Count(p => p.IsActive && !p.IsService && p.CostPrice > 0
                                         && p.SalePrice < p.CostPrice * factor),
            })
            .SingleOrDefaultAsync(ct);
        return new ProductSummaryDto(counts?.Count ?? 0, counts?.Active ?? 0, counts?.LowMargin ?? 0);
    }

    /// <summary>
    /// One row per active variant of an active product, and one row (with a null variant id) per
    /// active product without variants. A variant's overrides replace the product's prices and
    /// cost; everything else comes from the product.
    /// </summary>
    public async Task<IReadOnlyList<ProductPickItem>> ListPickItemsAsync(CancellationToken ct)
    {
        // Only active products are loaded, in name order, which sets the order of the returned
        // rows.
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        // Returning early skips loading the variant, barcode, tax and unit tables.
        if (products.Count == 0) return [];

        // All active variants are loaded in one query, then grouped by product and sorted by name
        // in memory.
        var variants = (await _db.ProductVariants.AsNoTracking()
                .Where(v => v.IsActive)
                .ToListAsync(ct))
            .GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderBy(v => v.VariantName).ToList());
        // The key is (product, variant), so product-level barcodes sit under a null variant id; a
        // missing key gives an empty sequence, not an error.
        var barcodes = (await _db.ProductBarcodes.AsNoTracking()
                .Select(b => new { b.ProductId, b.VariantId, b.Barcode })
                .ToListAsync(ct))
            .ToLookup(b => (b.ProductId, b.VariantId), b => b.Barcode);
        var taxRates = await _db.TaxCodes.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Rate, ct);
        var units = await _db.Units.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
        var packs = await PackUnitsAsync(products.Select(p => p.Id).ToList(), ct);
        // Names come only from active products, so a container that is inactive or missing leaves
        // containerName null.
        var names = products.ToDictionary(p => p.Id, p => p.Name);

        var items = new List<ProductPickItem>();
        foreach (var p in products)
        {
            var taxRate = TaxRateOf(taxRates, p.TaxCodeId);
            var productPacks = packs.GetValueOrDefault(p.Id);
            var containerName = p.ContainerProductId is { } cid ? names.GetValueOrDefault(cid) : null;
            // Variants are used only when HasVariants is set; a flagged product with no active
            // variants falls through to a single product row with a null variant id.
            var kids = p.HasVariants ? variants.GetValueOrDefault(p.Id) : null;
            if (kids is null || kids.Count == 0)
            {
                // A product row takes its prices, cost and reorder level straight from the
                // product, with the barcodes that have no variant.
                items.Add(new ProductPickItem(
                    p.Id, null, p.Name, p.Sku ?? "", p.BaseUnitId, p.SalePrice, p.MrpPrice, p.WholesalePrice,
                    p.MinSellPrice, p.MinWholesaleQty, p.TaxCodeId, p.IsService, p.ImageUrl,
                    p.Kind == ProductKind.Combo,
                    IsBatchTracked: p.IsBatchTracked, TracksExpiry: p.TracksExpiry,
                    IsSerialTracked: p.IsSerialTracked, CategoryId: p.CategoryId,
                    SecondaryUnitId: p.SecondaryUnitId, SecondaryUnitFactor: p.SecondaryUnitFactor,
                    CostPrice: p.CostPrice, LastPurchasePrice: p.LastPurchasePrice,
                    ProductName: p.Name, Barcodes: barcodes[(p.Id, null)].ToList(),
                    ReorderLevel: p.ReorderLevel, ContainerProductId: p.ContainerProductId,
                    ContainerValue: p.ContainerValue, ContainerProductName: containerName,
                    TaxRate: taxRate, IsContainer: p.IsContainer, SecondaryPrice: p.SecondarySalePrice,
                    PackUnits: productPacks, WarrantyUnit: p.WarrantyUnit, WarrantyDuration: p.WarrantyDuration,
                    Location: p.Location, Fits: p.Fits, ScaleCode: p.ScaleCode, IsPack: p.IsPack,
                    PackSessions: p.PackSessions, PackValidDays: p.PackValidDays,
                    PackCoversProductId: p.PackCoversProductId,
                    BaseUnitSymbol: units.GetValueOrDefault(p.BaseUnitId),
                    SecondaryUnitSymbol: p.SecondaryUnitId is { } su ? units.GetValueOrDefault(su) : null));
                continue;
            }

            // Each variant row takes the product's values, with each variant override replacing
            // its counterpart when set. The name becomes "Product - Variant" unless the variant
            // name is blank, and HasOwnPrice is true only when PriceOverride is set. Example:
            // product "Shirt" at 500 with variant "Red" and no override gives "Shirt - Red" at
            // 500, HasOwnPrice false.
            foreach (var v in kids)
            {
                items.Add(new ProductPickItem(
                    p.Id, v.Id, string.IsNullOrWhiteSpace(v.VariantName) ? p.Name : $"{p.Name} - {v.VariantName}",
                    v.Sku ?? p.Sku ?? "", p.BaseUnitId, v.PriceOverride ?? p.SalePrice, v.MrpOverride ?? p.MrpPrice,
                    v.WholesalePriceOverride ?? p.WholesalePrice, p.MinSellPrice, p.MinWholesaleQty, p.TaxCodeId,
                    p.IsService, p.ImageUrl, p.Kind == ProductKind.Combo,
                    IsBatchTracked: p.IsBatchTracked, TracksExpiry: p.TracksExpiry,
                    IsSerialTracked: p.IsSerialTracked, CategoryId: p.CategoryId,
                    SecondaryUnitId: p.SecondaryUnitId, SecondaryUnitFactor: p.SecondaryUnitFactor,
                    CostPrice: v.CostPriceOverride ?? p.CostPrice, LastPurchasePrice: p.LastPurchasePrice,
                    ProductName: p.Name, VariantName: v.VariantName, Barcodes: barcodes[(p.Id, v.Id)].ToList(),
                    ReorderLevel: v.ReorderLevelOverride ?? p.ReorderLevel, ContainerProductId: p.ContainerProductId,
                    ContainerValue: p.ContainerValue, ContainerProductName: containerName,
                    Attributes: ParseAttributes(v.AttributesJson), TaxRate: taxRate,
                    HasOwnPrice: v.PriceOverride is not null, IsContainer: p.IsContainer,
                    SecondaryPrice: v.SecondaryPriceOverride ?? p.SecondarySalePrice,
                    PackUnits: productPacks, WarrantyUnit: p.WarrantyUnit, WarrantyDuration: p.WarrantyDuration,
                    Location: p.Location, Fits: p.Fits, ScaleCode: p.ScaleCode, IsPack: p.IsPack,
                    PackSessions: p.PackSessions, PackValidDays: p.PackValidDays,
                    PackCoversProductId: p.PackCoversProductId,
                    BaseUnitSymbol: units.GetValueOrDefault(p.BaseUnitId),
                    SecondaryUnitSymbol: p.SecondaryUnitId is { } su ? units.GetValueOrDefault(su) : null));
            }
        }
        return items;
    }

    /// <summary>The category itself and every category below it, at any depth.</summary>
    private async Task<List<Guid>> ExpandCategoryAsync(Guid categoryId, CancellationToken ct)
    {
        // The whole category tree is loaded once as id/parent pairs and walked in memory.
        var tree = await _db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentId })
            .ToListAsync(ct);
        var children = tree.Where(c => c.ParentId != null).ToLookup(c => c.ParentId!.Value, c => c.Id);
        var result = new List<Guid> { categoryId };
        var seen = new HashSet<Guid> { categoryId };
        // The list grows while it is walked, giving a breadth-first search; the seen set stops
        // duplicates and keeps a cycle in parent links from looping forever. Example: A→B, B→C
        // gives [A, B, C].
        for (var i = 0; i < result.Count; i++)
            foreach (var child in children[result[i]])
                if (seen.Add(child)) result.Add(child);
        return result;
    }

    /// <summary>The non-base sale units of each product, smallest first.</summary>
    private async Task<Dictionary<Guid, IReadOnlyList<PackUnitDto>>> PackUnitsAsync(
        IReadOnlyList<Guid> productIds, CancellationToken ct)
    {
        // The inner join supplies each unit's symbol and drops rows whose unit id has no Units
        // row; base units are excluded.
        var rows = await _db.ProductUnits.AsNoTracking()
            .Where(u => productIds.Contains(u.ProductId) && !u.IsBaseUnit)
            .Join(_db.Units.AsNoTracking(), u => u.UnitId, x => x.Id,
                (u, x) => new { u.ProductId, u.UnitId, x.Symbol, u.ConversionToBase, u.SalePrice })
            .ToListAsync(ct);
        // A product with no pack units gets no key, so callers' GetValueOrDefault yields null for
        // it. Units are sorted by ConversionToBase, smallest first.
        return rows.GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PackUnitDto>)g
                .OrderBy(r => r.ConversionToBase)
                .Select(r => new PackUnitDto(r.UnitId, r.Symbol, r.ConversionToBase, r.SalePrice))
                .ToList());
    }

    /// <summary>
    /// The dearest stock layer still on hand per product, variant and warehouse: the highest
    /// moving-average cost among its balances with a positive quantity.
    /// </summary>
    private async Task<List<(Guid, Guid?, Guid?, decimal)>> DearestLayersAsync(CancellationToken ct)
    {
        // Only balances with positive quantity and cost count; within each product, variant and
        // warehouse group, the highest moving-average cost is kept.
        var rows = await _db.StockBalances.AsNoTracking()
            .Where(b => b.QtyBase > 0 && b.MovingAvgCost > 0)
            .GroupBy(b => new { b.ProductId, b.VariantId, b.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, g.Key.WarehouseId, Cost = g.Max(b => b.MovingAvgCost) })
            .ToListAsync(ct);
        // The warehouse id is cast to nullable so it fits the tuple's Guid? slot.
        return rows.Select(r => (r.ProductId, r.VariantId, (Guid?)r.WarehouseId, r.Cost)).ToList();
    }
}
