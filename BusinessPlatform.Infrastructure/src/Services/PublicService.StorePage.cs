using System.Security.Cryptography;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Notifications;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using BusinessPlatform.Sms;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PublicService : IPublicService
{
    // Hard cap so a hand-edited ?page=999999 can't force an unbounded query;
    // a shopper who has gone past the last page simply gets an empty products
    // list with `Total` intact.

    public async Task<Result<PublicStorePage>> StoreAsync(
        string slug, string? search, Guid? categoryId, int page, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, default, "online_store", ct);
        // A shop with its store turned off gets the same not_found as a missing slug, so the
        // response does not show which case applied.
        if (shop is null || !shop.Dto.Store) return Error.NotFound("not_found");

        // Out-of-range pages are pulled back into 1..500, so page 0 or a negative page becomes 1,
        // and the Skip below never goes negative.
        page = Math.Clamp(page, 1, 500);
        // Every query below runs scoped to this shop's tenant until the override is disposed at
        // the end of the method.
        using var tenantOverride = TenantOverride.Begin(shop.Id);
        var q = _db.Products.AsNoTracking().Where(p => p.ShowInStore && p.IsActive);
        // ShowInStore is the per-product "on the website" switch.
        var cats = await q
            .Join(_db.Categories.AsNoTracking(), p => p.CategoryId, c => c.Id, (p, c) => new { p, c })
            .GroupBy(x => new { x.c.Id, x.c.Name }, x => x.p)
            .OrderBy(g => g.Key.Name)
            .Select(g => new PublicStoreCategory(g.Key.Id, g.Key.Name, g.Count()))
            .ToListAsync(ct);
        // The category filter is applied only after the category list is built, so the counts
        // always cover the whole store, not just the selected category.
        if (categoryId is { } cid) q = q.Where(p => p.CategoryId == cid);
        var s = search?.Trim();
        // A blank search, or one over 60 characters after trimming, is treated as no search and
        // falls back to the plain name-ordered listing.
        bool searching = !string.IsNullOrEmpty(s) && s.Length <= 60;
        int total;
        if (searching)
        {
            // Rank only when a search is active, so plain listing keeps its
            // name order and its cheap COUNT(1).
            var (ranked, n, _) = await SearchFilters.ProductsAsync(q, _db, s!, ct);
            // The ranked query replaces q, so paging works on the search matches and total is the
            // count SearchFilters returns, not a fresh COUNT.
            q = ranked;
            total = n;
        }
        else total = await q.CountAsync(ct);
        // Relevance first — a bare name order buries close matches under every
        // product that merely starts with the letters typed so far.
        var rows = await (searching ? SearchFilters.ByRelevance(q, s!) : q.OrderBy(p => p.Name))
            .Skip((page - 1) * StorePageSize).Take(StorePageSize)
            .Select(p => new
            {
                p.Id, p.Name, p.Description, p.SalePrice, p.MrpPrice,
                p.ImageUrl, p.CategoryId, p.IsService, p.Kind, p.HasVariants,
                p.SecondaryUnitId, p.SecondaryUnitFactor, p.SecondarySalePrice,
                Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault(),
                SecondaryUnit = p.SecondaryUnitId == null ? null : _db.Units
                    .Where(u => u.Id == p.SecondaryUnitId!.Value).Select(u => u.Symbol).FirstOrDefault()
            })
            .ToListAsync(ct);
        var ids = rows.Select(i => i.Id).ToList();
        // An empty page, such as one past the last page, skips the stock and reservation queries
        // entirely.
        var stock = ids.Count == 0
            ? new List<(Guid, Guid?, decimal)>()
            : await _db.StockBalances.AsNoTracking()
                .Where(sb => ids.Contains(sb.ProductId))
                .GroupBy(sb => new { sb.ProductId, sb.VariantId })
                .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
                .Select(x => new ValueTuple<Guid, Guid?, decimal>(x.ProductId, x.VariantId, x.Qty))
                .ToListAsync(ct);
        var held = ids.Count == 0
            ? new Dictionary<(Guid, Guid?), decimal>()
            : await StorefrontStock.HeldAsync(_db, ct: ct);
        // Keys are (product, variant), and a null variant means stock held against the product
        // itself; for example, rows (P, null, 3) and (P, null, 2) merge into onHand[(P, null)] =
        // 5.
        var onHand = stock.GroupBy(b => (b.Item1, b.Item2))
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Item3));
        var variantProducts = rows.Where(i => i.HasVariants).Select(i => i.Id).ToList();
        var variants = variantProducts.Count == 0
            ? new List<ProductVariant>()
            : await _db.ProductVariants.AsNoTracking()
                .Where(v => variantProducts.Contains(v.ProductId) && v.IsActive)
                .OrderBy(v => v.VariantName)
                .ToListAsync(ct);
        var variantsByProduct = variants.GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var comboIds = rows.Where(i => i.Kind == ProductKind.Combo).Select(i => i.Id).ToList();
        var components = comboIds.Count == 0
            ? new List<ComboComponent>()
            : await _db.ComboComponents.AsNoTracking()
                .Where(c => comboIds.Contains(c.ComboProductId))
                .ToListAsync(ct);
        var compIds = components.Select(c => c.ComponentProductId).Distinct().ToList();
        // Variant components count against the variant's own on-hand bucket,
        // not the any-variant pool plus all variants.
        Dictionary<(Guid P, Guid? V), decimal> compStock = compIds.Count == 0
            ? new Dictionary<(Guid P, Guid? V), decimal>()
            : ComboParts.WithAnyVariant((await _db.StockBalances.AsNoTracking()
                .Where(sb => compIds.Contains(sb.ProductId))
                .GroupBy(sb => new { sb.ProductId, sb.VariantId })
                .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
                .ToListAsync(ct))
                .GroupBy(x => (x.ProductId, x.VariantId))
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty)));
        // Reserved quantities are subtracted only from per-variant component buckets; keys with a
        // null variant keep their full on-hand quantity here.
        foreach (var k in compStock.Keys.Where(k => k.V != null).ToList())
            compStock[k] -= held.GetValueOrDefault(k);

        // Free stock is what is on hand less what open web orders already hold, never below zero.
        // A combo without variants holds no stock of its own: it has as many as its scarcest component makes.
        decimal Free(Guid productId, Guid? variantId) => variantId is null && comboIds.Contains(productId)
            ? components.Where(c => c.ComboProductId == productId && c.Qty > 0)
                .Select(c => Math.Max(0m, Math.Floor(compStock.GetValueOrDefault((c.ComponentProductId, c.ComponentVariantId)) / c.Qty)))
                .DefaultIfEmpty(0m).Min()
            : Math.Max(0m, onHand.GetValueOrDefault((productId, variantId)) - held.GetValueOrDefault((productId, variantId)));
        var products = rows.Select(p =>
        {
            if (!p.HasVariants)
            {
                // A service keeps no stock, so it is always available and shows no count.
                var qty = p.IsService ? 0m : Free(p.Id, null);
                return new PublicStoreProduct(p.Id, p.Name, p.Description ?? "", p.SalePrice, p.MrpPrice > 0 ? p.MrpPrice : null,
                    p.ImageUrl ?? "", p.Unit ?? "", p.IsService || qty > 0, p.CategoryId, qty,
                    p.Kind == ProductKind.Combo, p.HasVariants, null,
                    p.SecondaryUnit ?? "", p.SecondaryUnitFactor, p.SecondarySalePrice);
            }
            // Variant rows hold the cart's Add to cart and stock badge; the
            // parent's on-hand/held totals span all of them, so reading the parent
            // badges each card with the product's summed stock.
            var vs = variantsByProduct.GetValueOrDefault(p.Id) ?? [];
            // A combo flagged as a service still gets its variant stock computed from real
            // quantities; only a non-combo service variant counts as always available.
            var svcP = p.IsService && p.Kind != ProductKind.Combo;
            // For a variant product, the parent's own stock is the sum of its variants; each variant carries its
            // own availability, computed as on-hand minus held for that (product, variant) key.
            var variantRows = vs.Select(v =>
            {
                var q = svcP ? 0m : Free(p.Id, v.Id);
                return new PublicStoreVariant(v.Id, v.VariantName ?? "", v.PriceOverride ?? p.SalePrice,
                    v.MrpOverride ?? (p.MrpPrice > 0 ? p.MrpPrice : null), svcP || q > 0, q,
                    v.SecondaryPriceOverride ?? p.SecondarySalePrice);
            }).ToList();
            return new PublicStoreProduct(p.Id, p.Name, p.Description ?? "", p.SalePrice, p.MrpPrice > 0 ? p.MrpPrice : null,
                p.ImageUrl ?? "", p.Unit ?? "", variantRows.Any(v => v.InStock), p.CategoryId, variantRows.Sum(v => v.StockQty),
                p.Kind == ProductKind.Combo, p.HasVariants, variantRows,
                p.SecondaryUnit ?? "", p.SecondaryUnitFactor, p.SecondarySalePrice);
        }).ToList();
        // The page returned is the clamped value, so the client sees which page was actually
        // served.
        return Result.Success(new PublicStorePage(shop.Dto, cats, products, total, page, StorePageSize));
    }

}
