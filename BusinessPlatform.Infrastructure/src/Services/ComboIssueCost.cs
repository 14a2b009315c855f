using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The COST VALUE of a combo invoice's component deduction. A combo sale
/// consumes simple-product stock, and each ISSUE movement already snapshots
/// its consumption's real unit cost — so this averages those snapshots per
/// combo component on the invoice.
///
/// ★ Why not <c>avgBaseCost × qty</c>: that collapses to zero exactly when
/// stock is gone on the issuing location, and the component's sale price
/// then over-credits COGS. The per-movement snapshots stay equal to what
/// the combo actually cost.
/// </summary>
internal static class ComboIssueCost
{
    /// <summary>
    /// In-transaction call: the STOCK_ISSUE movements live in the same DB
    /// transaction, so an AsNoTracking query here sees them. Returns the
    /// average issued unit cost per (combo, component product, component variant).
    /// </summary>
    public static async Task<Dictionary<(Guid Combo, Guid ProductId, Guid? VariantId), decimal>>
        ForInvoiceAsync(
            AppDbContext db, Guid invoiceId,
            IReadOnlyCollection<Guid> comboIds, CancellationToken ct)
    {
        // With no combos there is nothing to average, so the query is skipped and an empty map is
        // returned.
        if (comboIds.Count == 0) return [];

        // Issue deltas are negative, so both sums are negated to give positive consumed quantity
        // and value. The grouping key keeps the combo's own product id apart from the component's,
        // so one component feeding two combos averages separately.
        var rows = await db.StockMovements.AsNoTracking()
            .Join(db.SalesInvoiceLines.AsNoTracking(),
                  m => m.SourceLineId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.m.SourceDocumentId == invoiceId
                     && x.m.MovementType == Domain.Enums.StockMovementType.Sale
                     && x.l.SalesInvoiceId == invoiceId
                     && comboIds.Contains(x.l.ProductId))
            .GroupBy(x => new { Combo = x.l.ProductId, x.m.ProductId, x.m.VariantId },
                     x => x.m)
            .Select(g => new
            {
                g.Key.Combo, g.Key.ProductId, g.Key.VariantId,
                Qty   = g.Sum(x => -x.QtyBaseDelta),
                Value = g.Sum(x => -x.QtyBaseDelta * x.UnitCost)
            })
            .ToListAsync(ct);

        // Pairs with Qty <= 0 are dropped rather than divided, so a caller gets no entry for them.
        // Example: issues of 2 units at 10 and 3 at 15 give Value 65 over Qty 5, an average of 13.
        return rows.Where(r => r.Qty > 0)
            .ToDictionary(r => (r.Combo, r.ProductId, r.VariantId),
                          r => r.Value / r.Qty);
    }
}
