using System.Linq;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// خدمة التقارير العامة — تشمل تقرير «المخزون حسب الموقع».
///
///  1) التجميع داخل قاعدة البيانات: صفّ واحد لكل تركيبة صنف/تركيبة/محلّ،
///     والرصيد الصفري (الكمية المطلقة ≤ 0.0005) لا يُحمَّل أصلًا.
///  2) نطاق المحلات: من <c>StoreScope</c> عند تحديده.
///  3) المحلات المعروضة: النشطة غير المحذوفة، إضافة إلى كل محلّ يحمل رصيدًا
///     ولو كان محذوفًا أو موقوفًا.
///  4) اسم الفرع يظهر للموقع عند تعدّد الفروع فقط.
///  5) الأصناف والتركيبات المحذوفة تُقرأ أيضًا لتظهر أسماؤها.
/// </summary>
public sealed partial class ReportService : IReportService
{
    public async Task<StockByLocationReport> StockByLocationAsync(
        Guid? warehouseId, CancellationToken ct)
    {
        // Runs before any query so the branch scope applies to the reads below.
        await ScopeBranchAsync(ct);

        var q = _db.StockBalances.AsNoTracking();
        var scope = StoreScope(warehouseId);
        if (scope != null) q = q.Where(s => scope.Contains(s.WarehouseId));

        // التجميع داخل قاعدة البيانات: صنف+تركيبة+موقع.
        var cells = await q
            .GroupBy(s => new { s.ProductId, s.VariantId, s.WarehouseId })
            .Select(g => new
            {
                g.Key.ProductId, g.Key.VariantId, g.Key.WarehouseId,
                Qty = g.Sum(x => x.QtyBase),
                Value = g.Sum(x => x.QtyBase * x.MovingAvgCost),
            })
            .Where(x => x.Qty > 0.0005m || x.Qty < -0.0005m)  // الرصيد الصفري لا يُحمَّل أصلًا
            .ToListAsync(ct);

        // المحلات التي تحمل رصيدًا تظهر حتى لو كانت محذوفة أو موقوفة.
        var heldIds = cells.Select(c => c.WarehouseId).Distinct().ToList();

        // Only the SoftDelete filter is lifted, so other query filters still apply; deleted or
        // inactive locations appear only when they hold a non-zero balance.
        var warehouseQuery = _db.Warehouses.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(w => heldIds.Contains(w.Id) || (!w.IsDeleted && w.IsActive));
        // The warehouse list takes the same scope as the balances, so an out-of-scope location
        // never shows even with stock.
        if (scope != null) warehouseQuery = warehouseQuery.Where(w => scope.Contains(w.Id));
        var warehouses = await warehouseQuery
            .Select(w => new
            {
                w.Id, w.Name, w.BranchId, w.IsDefault,
                Active = w.IsActive && !w.IsDeleted,
            })
            .ToListAsync(ct);

        var branchNames = await _db.Branches.AsNoTracking()
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        // A single branch, or none, suppresses branch names on every location.
        var multiBranch = branchNames.Count > 1;

        // الأصناف مع رمز وحدتها الأساسية (المحذوفة منها تُقرأ أيضًا).
        var productIds = cells.Select(c => c.ProductId).Distinct().ToList();
        // Deleted products are read too so their names still appear; the unit symbol is null when
        // the base unit is not found.
        var products = await _db.Products.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Name, p.Sku,
                Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault(),
            })
            .ToDictionaryAsync(p => p.Id, ct);

        // أسماء التركيبات (المحذوفة منها تُقرأ أيضًا).
        var variantIds = cells.Where(c => c.VariantId.HasValue)
            .Select(c => c.VariantId!.Value).Distinct().ToList();
        // With no variant ids the query is skipped and an empty dictionary is used.
        var variants = variantIds.Count == 0
            ? new Dictionary<Guid, (string? Name, string? Sku)>()
            : (await _db.ProductVariants.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
                .Where(v => variantIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VariantName, v.Sku })
                .ToListAsync(ct))
              .ToDictionary(v => v.Id, v => (Name: v.VariantName, v.Sku));

        // Rows merge every location of a product and variant, so a row's quantity is the sum
        // across its cells, e.g. 5 in one store and 3 in another gives 8.
        var rows = cells
            .GroupBy(c => (c.ProductId, c.VariantId))
            .Select(g =>
            {
                // A product missing from the dictionary still yields a row, with an empty name
                // instead of a lookup failure.
                products.TryGetValue(g.Key.ProductId, out var p);
                // A variant row whose variant is not found gets a null variant name, like a row
                // with no variant.
                var variantName = g.Key.VariantId is { } vid && variants.TryGetValue(vid, out var v)
                    ? v.Name
                    : null;
                var sku = g.Key.VariantId is { } svid && variants.TryGetValue(svid, out var sv) ? sv.Sku ?? p?.Sku : p?.Sku;
                return new StockByLocationRow(g.Key.ProductId, p?.Name ?? "", sku, g.Key.VariantId, variantName, p?.Unit,
                    g.Sum(c => c.Qty), g.Sum(c => c.Value),
                    g.Select(c => new StockLocationCell(c.WarehouseId, c.Qty)).ToList());
            })
            .OrderBy(r => r.Product).ThenBy(r => r.VariantName)
            .ToList();

        // ملخّص بالموقع: مجموع الكمية والقيمة لكل محلّ.
        var locations = warehouses
            .Select(w => new StockLocationTotal(w.Id, w.Name, w.BranchId,
                multiBranch && w.BranchId is { } b && branchNames.TryGetValue(b, out var n) ? n : null,
                w.IsDefault, w.Active,
                cells.Where(c => c.WarehouseId == w.Id).Select(c => (c.ProductId, c.VariantId)).Distinct().Count(),
                cells.Where(c => c.WarehouseId == w.Id).Sum(c => c.Qty),
                cells.Where(c => c.WarehouseId == w.Id).Sum(c => c.Value)))
            // ترتيب مستقر: الفرع ثمّ المحل الافتراضي ثمّ اسم المحل.
            .OrderBy(l => l.Branch ?? "").ThenByDescending(l => l.IsDefault).ThenBy(l => l.Warehouse)
            .ToList();

        // The grand value sums the rows, which hold the same cells as the location totals.
        return new StockByLocationReport(locations, rows, rows.Sum(r => r.Value));
    }
}
