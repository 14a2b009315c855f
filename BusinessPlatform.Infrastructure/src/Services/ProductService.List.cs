/*
 * Returns one page of product DTOs, leaving out container products and optionally narrowing to a
 * category plus the ids `ExpandCategoryAsync` returns. Search filtering also yields the total
 * count, taken before sorting and paging. Follow-up queries then fill in container names, variant
 * price ranges and pack units, and each touches only the product ids already on the page. Every
 * enrichment replaces `items` with `with` copies instead of mutating the DTOs.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    public async Task<PagedResult<ProductDto>> ListAsync(
        PageRequest page, Guid? categoryId, CancellationToken ct)
    {
        // AsNoTracking: read-only listing — the change tracker adds work for
        // nothing, since these rows are projected to DTOs and discarded.
        var q = _db.Products.AsNoTracking().Where(p => !p.IsContainer);                    // exclude Container merchandise
        if (categoryId.HasValue)
        {
            var ids = await ExpandCategoryAsync(categoryId.Value, ct);                                 // selected + all descendants
            // A single expanded id uses a plain equality on the selected category, and several ids
            // use a `Contains` filter.
            q = ids.Count == 1
                ? q.Where(p => p.CategoryId == categoryId.Value)
                : q.Where(p => ids.Contains(p.CategoryId));
        }

        (q, var total, _) = await SearchFilters.ProductsAsync(q, _db, page.Search, ct);

        // If `Apply` returns null for `page.Sort`, ordering falls back to search relevance.
        var ordered = SortMap.For<Product>(q)
            .Add("name", p => p.Name)
            .Add("price", p => p.SalePrice)
            .Apply(q, page.Sort)
                    ?? SearchFilters.ByRelevance(q, page.Search);

        // Ordering by `Id` last breaks ties so `Skip`/`Take` pages stay stable when several
        // products share a name, price or relevance.
        var items = await ordered.ThenBy(p => p.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(p => Map(p))
            .ToListAsync(ct);

        // The container's name is looked up by the item's ContainerProductId.
        var containerIds = items.Where(i => i.ContainerProductId != null).Select(i => i.ContainerProductId!.Value).Distinct().ToList();
        if (containerIds.Count > 0)
        {
            var names = await _db.Products.AsNoTracking()
                .Where(c => containerIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
            items = [.. items.Select(i => ApplyContainerName(i, names))];
        }

        var variantIds = items.Where(i => i.HasVariants).Select(i => i.Id).ToList();
        if (variantIds.Count > 0)
        {
            // Each variant's effective price is its override or else the product's price, and zero
            // or negative prices become null so `Min`/`Max` skip them and `Unpriced` counts them.
            // For example, overrides 0, 120 and none with a product price of 100 give Min 100, Max
            // 120 and Unpriced 1.
            var ranges = await _db.ProductVariants.AsNoTracking()
                .Where(v => v.IsActive && variantIds.Contains(v.ProductId))
                .GroupBy(v => v.ProductId)
                .Select(g => new
                {
                    Id = g.Key,
                    Min = g.Min(v => (v.PriceOverride ?? v.Product.SalePrice) > 0 ? (decimal?)(v.PriceOverride ?? v.Product.SalePrice) : null),
                    Max = g.Max(v => (v.PriceOverride ?? v.Product.SalePrice) > 0 ? (decimal?)(v.PriceOverride ?? v.Product.SalePrice) : null),
                    MrpMin = g.Min(v => (v.MrpOverride ?? v.Product.MrpPrice) > 0 ? (decimal?)(v.MrpOverride ?? v.Product.MrpPrice) : null),
                    MrpMax = g.Max(v => (v.MrpOverride ?? v.Product.MrpPrice) > 0 ? (decimal?)(v.MrpOverride ?? v.Product.MrpPrice) : null),
                    Unpriced = g.Count(v => (v.PriceOverride ?? v.Product.SalePrice) <= 0),
                })
                .ToDictionaryAsync(x => x.Id, ct);
            // Products with no active variants get no entry in `ranges` and keep their mapped
            // values.
            items = [.. items.Select(i => ranges.TryGetValue(i.Id, out var r)
                ? i with { PriceMin = r.Min, PriceMax = r.Max,
                           MrpMin = r.MrpMin, MrpMax = r.MrpMax, UnpricedVariants = r.Unpriced }
                : i)];
        }

        if (items.Count > 0)
        {
            // Pack units are fetched for every product on the page, and products missing from the
            // result keep their mapped `PackUnits`.
            var packs = await PackUnitsAsync(items.Select(i => i.Id).ToList(), ct);
            if (packs.Count > 0)
                items = [.. items.Select(i => packs.TryGetValue(i.Id, out var ps) ? i with { PackUnits = ps } : i)];
        }

        return new PagedResult<ProductDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }
}
