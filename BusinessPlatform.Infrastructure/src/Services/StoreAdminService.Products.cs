/*
 * Lists active catalog products for store administration one page at a time, and maps order-line
 * products to their secondary unit symbols. The paging method narrows the product query, hands it
 * to SearchFilters for search text and the total count, orders it, then projects each product to a
 * row with a computed price.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    /// <summary>Katalog listelemesi (sayfalı, aramalı).</summary>
    public async Task<PagedResult<StoreProductRow>> ProductsAsync(
        string? search, bool onlyListed, int page, int pageSize, CancellationToken ct)
    {
        // Page is at least 1 and pageSize is kept within 10 to 100, so a requested size of 500
        // becomes 100 and 0 becomes 10.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 100);

        var query = _db.Products.AsNoTracking().Where(p => p.IsActive);
        if (onlyListed)
            query = query.Where(p => p.ShowInStore);
        int total; bool fuzzy;
        (query, total, fuzzy) = await SearchFilters.ProductsAsync(query, _db, search, ct);
        var ordered = !string.IsNullOrWhiteSpace(search)
            ? SearchFilters.ByRelevance(query, search)
            : query.OrderByDescending(p => p.ShowInStore).ThenBy(p => p.Name);
        // For example, page 3 with pageSize 20 skips 40 rows and takes 20.
        var page_ = ordered.Skip((page - 1) * pageSize).Take(pageSize);

        // Inside the price subquery, casting to decimal? makes Min over no active variants return
        // null, which then falls back to SalePrice.
        var rows = await page_.Select(p => new StoreProductRow(
                p.Id, p.Name,
                // Varyantlı üründe fiyatı en ucuz aktif varyant verir.
                p.HasVariants
                    ? (_db.ProductVariants.Where(v => v.ProductId == p.Id && v.IsActive)
                              .Min(v => (decimal?)(v.PriceOverride ?? p.SalePrice)) ?? p.SalePrice)
                    : p.SalePrice,
                p.ImageUrl, p.ShowInStore, p.IsActive, p.HasVariants,
                p.Kind == ProductKind.Combo))
            .ToListAsync(ct);

        return new PagedResult<StoreProductRow>(rows, total, page, pageSize);
    }

    /// <summary>
    /// Sipariş satırlarındaki ürünlerin ikincil birim sembolleri (ürün Id → sembol).
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string>> ResolveUnitsAsync(StorefrontOrder o, CancellationToken ct)
    {
        var ids = o.Lines.Select(l => l.ProductId).Distinct().ToList();
        // With no lines, the method returns an empty map without querying.
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        // The inner join drops products without a secondary unit, so a missing key means that
        // product has no secondary unit.
        return await _db.Products.AsNoTracking()
            .Join(_db.Units.AsNoTracking(), p => p.SecondaryUnitId, u => (Guid?)u.Id,
                  (p, u) => new { p, u })
            .Where(x => ids.Contains(x.p.Id))
            .Select(x => new { x.p.Id, x.u.Symbol })
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, ct);
    }
}
