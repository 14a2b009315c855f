using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Returns held back where a consignment's share can't be put right. A return of goods
/// sold from a consignor's lot would restock goods that were never ours and lose the
/// quantity from the patti.
/// </summary>
internal static class ConsignmentGuards
{
    /// <summary>A return on a bill with consignment lines passes only where the bill's own-stock lines still cover the returned quantity.</summary>
    public static async Task<Error?> RefuseReturnAsync(
        AppDbContext db, Guid invoiceId, IEnumerable<SalesReturnLineInput> lines, CancellationToken ct)
    {
        // A zero-qty line changes nothing and takes no lot, so it's treated as no line -
        // otherwise a pure-zero return on a consignment bill is refused for nothing.
        var quantified = lines.Where(l => l.Qty > 0).ToList();
        if (quantified.Count == 0) return null;

        var touchesConsignment = await db.SalesInvoiceLines.AsNoTracking()
            .AnyAsync(l => l.SalesInvoiceId == invoiceId && l.ConsignmentLotId != null, ct);
        if (!touchesConsignment) return null;

        var soldLines = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == invoiceId && l.QtyBase > 0)
            .Select(l => new
            {
                l.ProductId, l.VariantId, l.UnitId, l.Qty, l.QtyBase, Lot = l.ConsignmentLotId
            })
            .ToListAsync(ct);
        // Lines with no positive base quantity are dropped, so a bill whose only lot lines are
        // zero passes here.
        if (soldLines.All(l => l.Lot == null)) return null;

        var alreadyReturned = await db.SalesReturns.AsNoTracking()
            .Where(h => h.SalesInvoiceId == invoiceId && h.Status != DocumentStatus.Cancelled)
            .Join(db.SalesReturnLines.AsNoTracking(), h => h.Id, l => l.SalesReturnId, (h, l) => new { h, l })
            .Where(x => x.l.QtyBase > 0)
            .Select(x => new { x.l.ProductId, x.l.VariantId, x.l.QtyBase })
            .ToListAsync(ct);

        // Keyed by product and variant only, since returns are compared in base quantity
        // regardless of unit.
        var alreadyCounted = alreadyReturned.GroupBy(x => (x.ProductId, x.VariantId))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyBase));

        foreach (var item in quantified.GroupBy(l => (l.ProductId, l.VariantId)))
        {
            var matches = soldLines.Where(l => l.Lot != null
                && l.ProductId == item.Key.ProductId && l.VariantId == item.Key.VariantId).ToList();
            // A product the bill never sold from a lot moves none of a lot's quantity,
            // so there is nothing to guard here.
            if (matches.Count == 0) continue;

            // The return passes only if the bill's own-stock lines of this product,
            // less what was already returned, still cover it.
            var owned = soldLines.Where(l => l.Lot == null
                && l.ProductId == item.Key.ProductId && l.VariantId == item.Key.VariantId).ToList();

            decimal returningBase = 0;
            var allMatched = true;
            foreach (var w in item)
            {
                var unitLines = soldLines.Where(l => l.ProductId == w.ProductId
                    && l.VariantId == w.VariantId
                    && l.UnitId == w.UnitId
                    && l.Qty > 0).ToList();
                // A unit the bill never sold this product in has no factor, so the quantity can't
                // be converted and the return is refused.
                if (unitLines.Count == 0)
                {
                    allMatched = false;
                    break;
                }
                // The unit's factor is derived from the bill's own lines in that unit: 2 boxes
                // sold as 24 base gives 12 per box, so returning 1 box counts 12 base.
                returningBase += w.Qty * (unitLines.Sum(l => l.QtyBase) / unitLines.Sum(l => l.Qty));
            }

            // Earlier non-cancelled returns are charged against own stock only, whatever they
            // returned, so own stock shrinks with each return of this product.
            var ownedBase = owned.Sum(l => l.QtyBase) - alreadyCounted.GetValueOrDefault(item.Key);

            if (allMatched
                && owned.Count > 0
                && returningBase <= ownedBase + 0.0000005m) continue;

            // The message names the first lot line found; when the lot row is missing it falls to
            // the second wording with an empty lot number.
            var lotId = matches[0].Lot!.Value;
            var lot = await db.ConsignmentLots.AsNoTracking()
                .Where(l => l.Id == lotId)
                .Select(l => new { l.Number, l.Status })
                .FirstOrDefaultAsync(ct);
            return Error.Conflict(lot != null && lot.Status == ConsignmentLotStatus.Settled
                ? $"This item was sold from lot {lot.Number}, whose patti is already issued, so it can't be returned. Cancel the patti first."
                : $"This item was sold for a consignor (lot {lot?.Number}), so it can't be returned here. Cancel the bill, which puts the quantity back on the lot, and bill what was kept.");
        }

        return null;
    }
}
