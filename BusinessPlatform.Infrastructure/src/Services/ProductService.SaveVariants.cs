/*
 * Reconciles a product's stored variants with the variant list in a save request, changing only
 * tracked entities in _db and never calling save itself. It loads the current variants and refuses
 * to drop any that still hold stock. If variants are turned off, it deletes them all; otherwise it
 * validates each row, runs the one-price check and assigns SKUs that are unique across variants.
 * It then updates the rows that match stored variants, adds the others, queues their opening stock
 * in the caller's openingStock list, and deletes the variants left unmatched.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    private async Task<Result> SaveVariantsAsync(Product p, SaveProduct input,
        List<(Guid VariantId, decimal Qty, Guid? WarehouseId, decimal UnitCost, DateOnly? Expiry, IReadOnlyList<string>? Serials)> openingStock,
        CancellationToken ct)
    {
        var existing = await _db.ProductVariants.Where(v => v.ProductId == p.Id).ToListAsync(ct);
        IReadOnlyList<SaveProductVariant> incoming = input.HasVariants ? (input.Variants ?? Array.Empty<SaveProductVariant>()) : Array.Empty<SaveProductVariant>();
        if (input.HasVariants && incoming.Count == 0)
            return Result.Failure(Error.Validation("Add at least one variant, or turn variants off. · অন্তত একটি ভ্যারিয়েন্ট দিন, অথবা ভ্যারিয়েন্ট বন্ধ করুন।"));

        // Removing a variant orphans its stock — refuse while anything is still held.
        var incomingIds = incoming.Where(i => i.Id.HasValue).Select(i => i.Id!.Value).ToHashSet();
        var removedIds = existing.Where(v => !incomingIds.Contains(v.Id)).Select(v => v.Id).ToList();
        if (removedIds.Count > 0)
        {
            // Stock rows are summed per variant, so balances across several rows only block
            // removal when the total is non-zero. For example, +5 and -5 sum to 0 and allow the
            // removal.
            var stocked = await _db.StockBalances.AsNoTracking()
                .Where(b => b.ProductId == p.Id && b.VariantId != null && removedIds.Contains(b.VariantId!.Value))
                .GroupBy(b => b.VariantId)
                .Select(g => new { VariantId = g.Key, Qty = g.Sum(b => b.QtyBase) })
                .Where(x => x.Qty != 0)
                .ToListAsync(ct);
            if (stocked.Count > 0)
            {
                // Blocking variants are reported by SKU, not by name.
                var names = existing.Where(v => stocked.Any(s => s.VariantId == v.Id)).Select(v => v.Sku);
                return Result.Failure(Error.Conflict(
                    $"These variants still have stock: {string.Join(", ", names)}. " +
                    "Adjust their stock to zero (or make them inactive) before removing them. · স্টক " +
                    "থাকা ভ্যারিয়েন্ট মোছা যাবে না — আগে স্টক শূন্য করুন বা নিষ্ক্রিয় করুন।"));
            }
        }

        // This is set before the row checks below, so a later validation failure returns with the
        // flag already changed on the tracked product.
        p.HasVariants = input.HasVariants;

        if (!input.HasVariants)
        {
            foreach (var v in existing) _db.ProductVariants.Remove(v);      // back to a single product
            return Result.Success();
        }

        foreach (var row in incoming)
        {
            if (string.IsNullOrWhiteSpace(row.VariantName))
                return Result.Failure(Error.Validation("Each variant needs a name."));
            if (row.PriceOverride < 0 || row.MrpOverride < 0 || row.WholesalePriceOverride < 0
                || row.CostPriceOverride < 0 || row.ReorderLevelOverride < 0 || row.SecondaryPriceOverride < 0)
                return Result.Failure(Error.Validation(
                    $"'{row.VariantName.Trim()}': prices can't be negative. · দাম ঋণাত্মক হতে পারে না।"));
        }

        // A One-price product must keep its whole combination at one price per
        // unit. Checked against the submitted variants, not the saved ones.
        incoming = incoming.Select(v => v with { VariantName = CleanLabel(v.VariantName) }).ToList();
        // Only rows that carry prices feed the check, and a null PriceOverride counts as 0.
        var onePriceRefusal = await ComboParts.OnePriceRefusalAsync(
            _db, p.Id, input.Name,
            incoming.Where(v => v.PricesIncluded).Select(v => v.PriceOverride!.GetValueOrDefault()), ct);
        if (onePriceRefusal is { } refusal) return Result.Failure(refusal);

        var keepIds = incoming.Where(i => i.Id.HasValue).Select(i => i.Id!.Value).ToHashSet();
        // This holds the SKUs of every variant not being kept, across all products, compared
        // case-insensitively. Kept variants are left out so they can keep their own SKU.
        var skuTaken = (await _db.ProductVariants.Where(v => !keepIds.Contains(v.Id)).Select(v => v.Sku).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seenIds = new HashSet<Guid>();

        foreach (var row in incoming)
        {
            // A generated SKU is checked against skuTaken, and the Add on the next line then
            // reserves it for the rest of the loop.
            var sku = string.IsNullOrWhiteSpace(row.Sku) ? GenVariantSku(p.Sku, skuTaken) : row.Sku.Trim();
            // Add returns false for a repeat within the same submission too. For example, "ab-1"
            // and "AB-1" in one request conflict on the second row.
            if (!skuTaken.Add(sku))
                return Result.Failure(Error.Conflict($"Variant SKU '{sku}' already exists."));
            var attrs = string.IsNullOrWhiteSpace(row.AttributesJson) ? "{}" : row.AttributesJson!;
            // An Id that matches no stored variant of this product falls through and is created as
            // a new variant.
            var ev = row.Id is { } vid ? existing.FirstOrDefault(x => x.Id == vid) : null;
            if (ev is not null)
            {
                seenIds.Add(ev.Id);
                ev.Sku = sku;
                ev.VariantName = row.VariantName.Trim();
                ev.AttributesJson = attrs;
                // Where the price fields aren't part of this submission, the
                // stored values stay put rather than being wiped.
                if (row.PricesIncluded)
                {
                    ev.PriceOverride = row.PriceOverride;
                    ev.MrpOverride = row.MrpOverride;
                    ev.WholesalePriceOverride = row.WholesalePriceOverride;
                    ev.CostPriceOverride = row.CostPriceOverride;
                }
                if (row.ReorderIncluded)
                    ev.ReorderLevelOverride = row.ReorderLevelOverride;
                // Without a secondary unit the loose price is cleared. Otherwise it is recomputed
                // from the submitted value when included, or the stored value is kept.
                ev.SecondaryPriceOverride = p.SecondaryUnitId is null ? null
                    : (row.SecondaryPriceIncluded ? LoosePrice(row.SecondaryPriceOverride, p.SecondaryUnitFactor) : ev.SecondaryPriceOverride);
                ev.IsActive = row.IsActive;
            }
            else
            {
                // CostPriceOverride falls back to the opening unit cost only when that cost is
                // positive and differs from the product cost. For example, with a product cost of
                // 100, an opening cost of 120 gives 120, while an opening cost of 100 gives null.
                var added = new ProductVariant
                {
                    ProductId = p.Id, Sku = sku, VariantName = row.VariantName.Trim(),
                    AttributesJson = attrs, PriceOverride = row.PriceOverride,
                    MrpOverride = row.MrpOverride, WholesalePriceOverride = row.WholesalePriceOverride,
                    CostPriceOverride = row.CostPriceOverride ?? (row.OpeningUnitCost > 0 && row.OpeningUnitCost != input.CostPrice ? (decimal?)row.OpeningUnitCost : null),                    ReorderLevelOverride = row.ReorderLevelOverride,
                    SecondaryPriceOverride = p.SecondaryUnitId is null ? null : LoosePrice(row.SecondaryPriceOverride, p.SecondaryUnitFactor),
                    IsActive = row.IsActive
                };
                _db.ProductVariants.Add(added);
                // Services get no opening stock. The unit cost is the row's opening cost if
                // positive, else the variant override, else the product cost.
                if (!input.IsService && row.OpeningStockQty > 0)
                    openingStock.Add((added.Id, row.OpeningStockQty, row.OpeningStockWarehouseId,
                        row.OpeningUnitCost > 0 ? row.OpeningUnitCost : (added.CostPriceOverride ?? input.CostPrice),
                        row.OpeningExpiry, row.OpeningSerials));
            }
        }
        foreach (var gone in existing.Where(v => !seenIds.Contains(v.Id)))
            _db.ProductVariants.Remove(gone);
        return Result.Success();
    }
}
