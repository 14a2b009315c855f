/*
 * Builds a recipe view from a product's latest non-draft production batch, limited to the caller's
 * branch scope, and returns null when no such batch exists. The batch's lines are summed per
 * product and variant, then labelled with product names, base unit symbols and variant names
 * fetched in separate lookups.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Ürün başına son üretim reçetesi (paket hazırlığı için).</summary>
public sealed partial class ProductionService : IProductionService
{
    public async Task<ProductionRecipeDto?> RecipeAsync(Guid productId, Guid? variantId, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        // A null scope means no branch filter applies, so batches from every branch are
        // candidates.
        var scope = access.FilterBranchId;

        // Son (Taslak hariç) parti; branşa göre filtreli.
        var last = await _db.ProductionBatches.AsNoTracking()
            .Where(b => b.ProductId == productId && b.VariantId == variantId && b.Status != DocumentStatus.Draft
                        && (scope == null || b.BranchId == scope))
            .OrderByDescending(b => b.Date).ThenByDescending(b => b.CreatedAtUtc)
            .Select(b => new { b.Id, b.Number, b.QtyBase })
            .FirstOrDefaultAsync(ct);

        // Without a matching batch there is nothing to describe, so later queries are skipped.
        if (last == null) return null;

        // Only the chosen batch's lines are read; for example, two lines for the same product and
        // variant with 2 and 3 become one line with 5.
        var lines = await _db.ProductionBatchLines.AsNoTracking()
            .Where(l => l.ProductionBatchId == last.Id)
            .Select(l => new { l.ProductId, l.VariantId, l.QtyBase })
            .ToListAsync(ct);

        // Aynı ürün+varyant birden çok satırda olabilir — topla.
        var merged = lines.GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, QtyBase = g.Sum(x => x.QtyBase) })
            .ToList();

        // Etiket için: ürün + birim sembolü, varyant adı.
        var pids = merged.Select(l => l.ProductId).Distinct().ToList();
        // Global query filters are bypassed, so the business restriction is reapplied explicitly
        // through CurrentBusinessId.
        var prods = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && pids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BaseUnitId })
            .ToDictionaryAsync(p => p.Id, ct);
        // Units are keyed by id to their symbol; a missing unit yields a null symbol via
        // GetValueOrDefault.
        var unitIds = prods.Values.Select(p => p.BaseUnitId).Distinct().ToList();
        var units = await _db.Units.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.BusinessId == _db.CurrentBusinessId && unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
        var vnames = await VariantLineNames.LoadAsync(_db, merged.Select(l => l.VariantId), ct);

        return new ProductionRecipeDto(
            productId, variantId, last.QtyBase, last.Number,
            merged.Where(l => prods.ContainsKey(l.ProductId))
                .Select(l =>
                {
                    var p = prods[l.ProductId];
                    return new ProductionRecipeLine(l.ProductId, p.Name, l.VariantId,
                        vnames.GetValueOrDefault(l.VariantId ?? Guid.Empty),
                        units.GetValueOrDefault(p.BaseUnitId), l.QtyBase);
                })
                .ToList());
    }
}
