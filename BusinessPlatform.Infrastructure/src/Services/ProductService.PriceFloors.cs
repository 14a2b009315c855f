using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    /// <summary>PriceFloor v1 — أرضيّة السعر لسطر بيع:
    /// لكل منتج/متغيّر أرضيّة الوحدة من كلفته (CostPriceOverride للمتغيّر إن وُجد)، وأرضيّة مرفوعة لكل طبقة أغلى في سلسلته؛ سعر الحاوية = ContainerValue × Factor.
    /// استعلام واحد للمنتجات + واحد للمتغيّرات — بلا استعلام/متغيّر.</summary>
    public async Task<IReadOnlyList<PriceFloorRow>> ListPriceFloorsAsync(CancellationToken ct)
    {
        var (enabled, factor) = await PriceGuard.ReadSettingsAsync(_db, ct);
        // With the guard off, no floors are produced.
        if (!enabled) return Array.Empty<PriceFloorRow>();
        var f = PriceGuard.Factor(factor);

        var prodList = await _db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsService)
            .Select(p => new { p.Id, p.CostPrice, p.ContainerValue, p.HasVariants })
            .ToListAsync(ct);
        var overrides = await _db.ProductVariants.AsNoTracking()
            .Where(v => v.IsActive && v.CostPriceOverride != null)
            .ToDictionaryAsync(v => v.Id, v => v.CostPriceOverride!.Value, ct);
        // شجرة المتغيّرات — استعلام واحد لكل المنتجات ذات متغيّرات (لا N+1):
        var allVariants = await _db.ProductVariants.AsNoTracking()
            .Where(v => v.IsActive)
            .Select(v => new { v.Id, v.ProductId })
            .ToListAsync(ct);
        var kidsLookup = allVariants
            .GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(v => (Guid?)v.Id).ToList());

        // طبقات السلسلة لكل (منتج، متغيّر): المتغيّر الهدف وكلفته.
        var layers = await DearestLayersAsync(ct);
        var dearest = layers.ToLookup(x => (x.Item1, x.Item2));

        var rows = new List<PriceFloorRow>();
        foreach (var p in prodList)
        {
            decimal containerPrice = p.ContainerValue > 0 ? Math.Round(p.ContainerValue * f, 6, MidpointRounding.AwayFromZero) : 0m;
            // Without variants, or with no active ones found, the product gets one product-level
            // row keyed by a null variant id; a product flagged with variants but lacking active
            // ones still gets that row.
            var ids = p.HasVariants && kidsLookup.TryGetValue(p.Id, out var kids) ? kids : [null];
            foreach (var vid in ids)
            {
                // A variant override replaces the product cost; otherwise the product's CostPrice
                // applies.
                var cost = vid != null && overrides.TryGetValue(vid.Value, out var vc) ? vc : p.CostPrice;
                // A zero or negative cost yields no unit row, though lifted rows may still follow.
                if (cost > 0) rows.Add(new PriceFloorRow(p.Id, vid, null, PriceGuard.UnitFloor(cost, factor), containerPrice));
                // The lookup returns an empty sequence for a missing key, so products and variants
                // without costlier layers add no lifted rows.
                foreach (var l in dearest[(p.Id, vid)]) // vid==null → مفتاح منتج
                {
                    // Taking the larger of own cost and layer cost means a lifted floor is never
                    // derived from a cost below the unit's own.
                    var lifted = PriceGuard.UnitFloor(Math.Max(cost, l.Item4), factor);
                    if (lifted > 0) rows.Add(new PriceFloorRow(p.Id, vid, l.Item3, lifted, containerPrice));
                }
            }
        }
        return rows;
    }
}
